/*
 * Sums records of table tvat over an inclusive YYMM range and shows them in a nine-row grid: for
 * mgu 21 and then mgu 11, a total followed by electronic, regular and card subtotals, and a final
 * difference row. Enter in a period box or the query button runs QueryAsync, which checks the
 * range, calls FetchAsync and replaces the grid source. FetchAsync runs one Agg query per row and
 * derives the difference itself. SumRow holds one grid line.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Alvolio.ERP.Views.Dialogs;

public partial class SetgSumWindow : Window
{
    public SetgSumWindow()
    {
        InitializeComponent();
        InitDefaults();
    }

    /// <summary>
    /// Covers the current year from its first month to the current month: with yy 26 and MM 07,
    /// From becomes 2601 and To becomes 2607.
    /// </summary>
    private void InitDefaults()
    {
        var year = DateTime.Today.ToString("yy");
        TxtFrom.Text = $"{year}01";
        TxtTo.Text = year + DateTime.Today.ToString("MM");
        BuildEmptyRows();
    }

    /// <summary>
    /// Zero-valued rows in the same label order as FetchAsync builds, so the grid shows its layout
    /// before the first query; the two lists must stay in step.
    /// </summary>
    private void BuildEmptyRows()
    {
        SumGrid.ItemsSource = new List<SumRow>
        {
            new() { Label = "  매출 합계", IsBold = true },
            new() { Label = "   ├ 전자",   IsBold = false },
            new() { Label = "   ├ 일반",   IsBold = false },
            new() { Label = "   └ 카드",   IsBold = false, IsCard = true },
            new() { Label = "  매입 합계", IsBold = true },
            new() { Label = "   ├ 전자",   IsBold = false },
            new() { Label = "   ├ 일반",   IsBold = false },
            new() { Label = "   └ 카드",   IsBold = false, IsCard = true },
            new() { Label = "  차 액 (매출-매입)", IsBold = false, IsDiff = true },
        };
    }

    // ================================================================
    // 이벤트
    // ================================================================
    private void Period_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            _ = QueryAsync();
    }

    private void Query_Click(object sender, RoutedEventArgs e) => _ = QueryAsync();

    private async Task QueryAsync()
    {
        var from = (TxtFrom.Text ?? "").Trim();
        var to   = (TxtTo.Text   ?? "").Trim();

        if (from.Length != 4 || to.Length != 4)
        {
            StatusTxt.Text = "기간을 YYMM 4자리로 입력하세요 (예: 2601~2612)";
            return;
        }
        // Four-character period strings compare ordinally in period order, so 2612 to 2601 is
        // rejected while 2601 to 2601 passes as a single month.
        if (string.Compare(from, to, StringComparison.Ordinal) > 0)
        {
            StatusTxt.Text = "시작 기간이 종료 기간보다 큽니다.";
            return;
        }

        StatusTxt.Text = "조회 중...";
        // Disabling the whole window blocks edits and repeat queries while the fetch runs; finally
        // re-enables it even after an error, which the catch reports in the status line.
        IsEnabled = false;
        try
        {
            var rows = await FetchAsync(from, to);
            SumGrid.ItemsSource = rows;
            StatusTxt.Text = $"기간 {from} ~ {to} 합산 완료";
        }
        catch (Exception ex)
        {
            StatusTxt.Text = $"오류: {ex.Message}";
        }
        finally
        {
            IsEnabled = true;
        }
    }

    // ================================================================
    // SQL 합산 쿼리
    // ================================================================
    private static async Task<List<SumRow>> FetchAsync(string from, string to)
    {
        var s21 = await Agg(21, from, to, "all");
        var s21e = await Agg(21, from, to, "elec");
        var s21n = await Agg(21, from, to, "normal");
        var s21c = await Agg(21, from, to, "card");

        var s11 = await Agg(11, from, to, "all");
        var s11e = await Agg(11, from, to, "elec");
        var s11n = await Agg(11, from, to, "normal");
        var s11c = await Agg(11, from, to, "card");

        // Each column is mgu 21 minus mgu 11, and Total follows: 1000/100 against 400/40 gives
        // 600, 60 and a total of 660. Any value may go negative.
        var diffGem = s21.gem - s11.gem;
        var diffVat = s21.vat - s11.vat;
        var diffCnt = s21.cnt - s11.cnt;

        return new List<SumRow>
        {
            new() { Label = "  매출 합계", Cnt=s21.cnt, Gem=s21.gem, Vat=s21.vat, IsBold=true  },
            new() { Label = "   ├ 전자",   Cnt=s21e.cnt,Gem=s21e.gem,Vat=s21e.vat, IsBold=false },
            new() { Label = "   ├ 일반",   Cnt=s21n.cnt,Gem=s21n.gem,Vat=s21n.vat, IsBold=false },
            new() { Label = "   └ 카드",   Cnt=s21c.cnt,Gem=s21c.gem,Vat=s21c.vat, IsBold=false, IsCard=true },
            new() { Label = "  매입 합계", Cnt=s11.cnt, Gem=s11.gem, Vat=s11.vat, IsBold=true  },
            new() { Label = "   ├ 전자",   Cnt=s11e.cnt,Gem=s11e.gem,Vat=s11e.vat, IsBold=false },
            new() { Label = "   ├ 일반",   Cnt=s11n.cnt,Gem=s11n.gem,Vat=s11n.vat, IsBold=false },
            new() { Label = "   └ 카드",   Cnt=s11c.cnt,Gem=s11c.gem,Vat=s11c.vat, IsBold=false, IsCard=true },
            new() { Label = "  차 액 (매출-매입)", Cnt=diffCnt, Gem=diffGem, Vat=diffVat, IsBold=false, IsDiff=true },
        };
    }

    // mgu=21 매출, 11 매입 / mode: all | elec | normal | card
    private static async Task<(int cnt, decimal gem, decimal vat)> Agg(
        int mgu, string from, string to, string mode)
    {
        // For non-null tbgu and gu the three filters never overlap: gu 3 is card whatever tbgu is,
        // and the rest is elec when tbgu is 9 and normal otherwise, so the subtotals add up to the
        // all row.
        var modeWhere = mode switch
        {
            "elec"   => "AND V.tbgu=9  AND V.gu<>3",
            "normal" => "AND V.tbgu<>9 AND V.gu<>3",
            "card"   => "AND V.gu=3",
            _        => "",
        };
        // The bounds are passed as parameters and act as inclusive kno limits; when nothing
        // matches, COUNT gives 0 and COALESCE turns the NULL sums into 0.
        var dt = await CalrirenDB.DtAsync($"""
            SELECT
                COUNT(*) AS cnt,
                COALESCE(SUM(gem),0) AS gem,
                COALESCE(SUM(vat),0) AS vat
            FROM tvat V
            WHERE V.mgu={mgu} AND V.kno>=@kfrom AND V.kno<=@kto {modeWhere}
            """, ("@kfrom", from), ("@kto", to));
        if (dt.Rows.Count == 0) return (0, 0, 0);
        var first = dt.Rows[0];
        return (Calriren.CalrirenInt(first["cnt"]), Calriren.CalrirenDec(first["gem"]), Calriren.CalrirenDec(first["vat"]));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

public class SumRow
{
    public string Label { get; set; } = "";
    public int     Cnt  { get; set; }
    public decimal Gem  { get; set; }
    public decimal Vat  { get; set; }
    /// <summary>
    /// Computed on every read, so the total column always equals supply plus tax, the difference
    /// row included.
    /// </summary>
    public decimal Total => Gem + Vat;
    public bool IsBold  { get; set; }
    public bool IsCard  { get; set; }
    public bool IsDiff  { get; set; }
}
