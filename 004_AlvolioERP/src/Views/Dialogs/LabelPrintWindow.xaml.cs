/*
 * Collects a date, an optional customer-group range, a sort order and a T-type print form, then
 * queries that day's tsan lines joined with product, mtig header, idno and customer data, renders
 * them through the chosen form and shows a modal preview. LoadAsync fills _gegu and _forms on
 * Loaded; the combos show projections of these lists, so a combo index is used directly as a list
 * index. Printing always goes through BtnPrint_Click, whose disabled-button guard keeps F9 and
 * clicks from starting overlapping runs. Every step that fails shows a message box and stops
 * before the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Dialogs;

/// <summary>
/// 라벨전표 — 날짜·거래처구간·정렬·양식 선택 후 인쇄 양식(T 타입)으로 미리보기/인쇄
/// 단축키: F9=인쇄 / F12=닫기
/// </summary>
public partial class LabelPrintWindow : Window
{
    /// <summary>
    /// Customer groups as (Name, Code) in gcode order; both range combos list the names in the same
    /// order, so their SelectedIndex indexes this list.
    /// </summary>
    private readonly List<(string Name, string Code)> _gegu = new();
    /// <summary>
    /// Forms in CboForm order; DoPrintAsync parses Value as the numeric pf_code.
    /// </summary>
    private readonly List<FormItem> _forms = new();

    public LabelPrintWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
        // F9=인쇄 / F12=닫기
        PreviewKeyDown += (_, e) =>
        {
            // Goes through the button handler so the same re-entry guard applies to the shortcut.
            if (e.Key == Key.F9) { if (TxtDate.IsKeyboardFocusWithin) TxtDate_LostFocus(TxtDate, new RoutedEventArgs()); BtnPrint_Click(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.Key == Key.F12) { Close(); e.Handled = true; }
        };
    }

    private async Task LoadAsync()
    {
        // Starts in the eight-digit form that TxtDate_LostFocus also produces.
        TxtDate.Text = DateTime.Today.ToString("yyyyMMdd");

        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM gegu ORDER BY gcode");
            foreach (System.Data.DataRow r in dt.Rows)
                _gegu.Add((Calriren.CalrirenNull(r["gname"]), Calriren.CalrirenNull(r["gcode"])));
            CboGubunFrom.ItemsSource = _gegu.Select(g => g.Name).ToList();
            CboGubunTo.ItemsSource = _gegu.Select(g => g.Name).ToList();
            // The default range spans the first to the last group, i.e. all groups; with no groups
            // or a failed query the range checkbox is disabled.
            if (_gegu.Count > 0)
            {
                CboGubunFrom.SelectedIndex = 0;
                CboGubunTo.SelectedIndex = _gegu.Count - 1;
            }
            else ChkGubun.IsEnabled = false;
        }
        catch { ChkGubun.IsEnabled = false; }

        try
        {
            // Forms with the highest pf_df come first, so that form is preselected; on failure the
            // list stays empty and DoPrintAsync stops at the form check.
            var dt = await CalrirenDB.DtAsync("SELECT pf_code, pf_name FROM printform WHERE pf_type='T' ORDER BY pf_df DESC, pf_code");
            foreach (System.Data.DataRow r in dt.Rows)
                _forms.Add(new FormItem(Calriren.CalrirenNull(r["pf_name"]), Calriren.CalrirenNull(r["pf_code"])));
            CboForm.ItemsSource = _forms;
            if (_forms.Count > 0) CboForm.SelectedIndex = 0;
        }
        catch { }
    }

    private async void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second run while one is in progress; finally re-enables the button even if
        // DoPrintAsync throws.
        if (!BtnPrint.IsEnabled) return;
        BtnPrint.IsEnabled = false;
        try
        {
            await DoPrintAsync();
        }
        finally
        {
            BtnPrint.IsEnabled = true;
        }
    }

    private async Task DoPrintAsync()
    {
        var mday = TxtDate.Text.Trim();
        if (string.IsNullOrEmpty(mday))
        {
            MessageBox.Show("날짜를 입력하세요.", "라벨전표",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtDate.Focus();
            return;
        }
        // Also catches an empty form list left by a failed load.
        if (CboForm.SelectedIndex < 0 || CboForm.SelectedIndex >= _forms.Count)
        {
            MessageBox.Show("인쇄 양식을 선택하세요.", "라벨전표",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            CboForm.Focus();
            return;
        }

        // 정렬 — OptSort1=상품코드순 / OptSort2=날짜순 / 그 외=품명·규격순
        string sort1 = OptSort1.IsChecked == true ? "T.scode, T.no1, T.no2"
                     : OptSort2.IsChecked == true ? "T.mday, T.no1, T.no2"
                                                  : "Sn, Sk, T.no1, T.no2";

        string gubunSql = "";
        // BETWEEN is inclusive and compares group codes, not names; if the From code is greater
        // than the To code nothing matches and the "no data" message appears.
        if (ChkGubun.IsChecked == true && CboGubunFrom.SelectedIndex >= 0 && CboGubunTo.SelectedIndex >= 0)
        {
            var from = _gegu[CboGubunFrom.SelectedIndex].Code;
            var to = _gegu[CboGubunTo.SelectedIndex].Code;
            gubunSql = " AND G.gcode BETWEEN " + Calriren.CalrirenStr(from) + " AND " + Calriren.CalrirenStr(to);
        }

        // Customer data comes through the mtig header (M.code), so lines with no matching header
        // have a null G.gcode and drop out whenever the group range is on; the default sort uses
        // the Sn and Sk aliases defined here.
        var sql = "SELECT T.*, S.sname AS Sn, S.kug AS Sk, S.Unit AS Sit, S.bigo, " +
                  "       M.code, G.name, G.bname, i.* " +
                  "FROM (((tsan T " +
                  "        LEFT JOIN sang S ON T.scode = S.scode) " +
                  "        LEFT JOIN mtig M ON T.mgu = M.mgu AND T.mday = M.mday AND T.no1 = M.no1) " +
                  "        LEFT JOIN idno i ON T.idno = i.idno) " +
                  "  LEFT JOIN gere G ON M.code = G.code " +
                  "WHERE T.mday = " + Calriren.CalrirenStr(mday) + gubunSql +
                  " ORDER BY " + sort1;

        System.Data.DataTable dt;
        try
        {
            dt = await CalrirenDB.DtAsync(sql);
        }
        catch (Exception ex)
        {
            MessageBox.Show("자료 조회 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Stops before the form is loaded, so an empty day never renders a document.
        if (dt.Rows.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "라벨전표",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // pf_code is kept as text in FormItem, so a non-numeric code stops here.
        if (!int.TryParse(_forms[CboForm.SelectedIndex].Value, out var pfCode))
        {
            MessageBox.Show("양식 코드가 잘못되었습니다.", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        Alvolio.Windows.WPF.Print.PrintForm? form;
        try
        {
            form = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("T", pfCode);
        }
        catch (Exception ex)
        {
            MessageBox.Show("양식 로드 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // A null result means no T form with that code.
        if (form is null)
        {
            MessageBox.Show("선택한 양식을 찾을 수 없습니다.", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var ds = new Alvolio.ERP.Services.Print.LabelDataSource(dt, mday);
        // PfOx 2 selects A4 landscape; any other value gives portrait.
        var paper = form.PfOx == 2
            ? Alvolio.Windows.WPF.Print.PrintMm.A4Landscape
            : Alvolio.Windows.WPF.Print.PrintMm.A4Portrait;

        System.Windows.Documents.FixedDocument doc;
        try
        {
            doc = Alvolio.Windows.WPF.Print.PrintFormRenderer.Render(form, ds, paper);
        }
        catch (Exception ex)
        {
            MessageBox.Show("렌더링 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // ShowDialog blocks until the preview closes, so the print button stays disabled for that
        // time.
        var prev = new PrintPreviewWindow(doc, "라벨전표 미리보기") { Owner = this };
        prev.ShowDialog();
    }

    private void BtnCal_Click(object sender, RoutedEventArgs e)
    {
        // 날짜 입력칸으로 포커스 후 전체 선택
        TxtDate.Focus();
        // Only focuses and selects the date text; no date picker is opened.
        TxtDate.SelectAll();
    }

    private void ChkGubun_Changed(object sender, RoutedEventArgs e)
    {
        // 체크 여부에 따라 거래처구간 콤보 Enabled
        var on = ChkGubun.IsChecked == true;
        // The range filter also checks ChkGubun itself, so these combos only affect usability.
        CboGubunFrom.IsEnabled = on;
        CboGubunTo.IsEnabled = on;
    }

    private void TxtDate_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    // 구분자(-/.) 제거 후 8자리가 아니면 오늘 날짜로 폴백
    private void TxtDate_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Removes '-', '/' and '.', so yyyy-MM-dd becomes yyyyMMdd; any result that is not
            // eight characters long, e.g. a six-digit yyMMdd, is replaced with today.
            var d = tb.Text.Trim().Replace("-", "").Replace("/", "").Replace(".", "");
            tb.Text = (d.Length == 8) ? d : DateTime.Today.ToString("yyyyMMdd");  // 폴백=오늘
        }
    }

    // TxtDate Enter = 일자 확정 → 인쇄 버튼으로 포커스
    private void TxtDate_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            // Moving focus fires TxtDate_LostFocus, so the date is normalized before printing
            // starts.
            BtnPrint.Focus();
        }
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Display is shown through DisplayMemberPath; Value holds pf_code as text.
    /// </summary>
    private record FormItem(string Display, string Value);
}
