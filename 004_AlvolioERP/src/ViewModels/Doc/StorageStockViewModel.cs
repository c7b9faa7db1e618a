/*
 * Fills a per-warehouse stock popup for one product. It loads the product's name, spec and unit
 * labels, then lists its rows from sangc with warehouse names from scc. The cjg values are summed
 * into TotalCjg.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 창고별 잔량 popup ViewModel — 합산 + 창고별 행.
/// </summary>
public partial class StorageStockViewModel : ObservableObject
{
    [ObservableProperty] private decimal _totalCjg;
    [ObservableProperty] private string _snameLabel = "";
    [ObservableProperty] private string _skugLabel  = "";
    [ObservableProperty] private string _sdanLabel  = "";

    public ObservableCollection<Models.StorageStockRow> Rows { get; } = new();

    /// <summary>합계 표시 — "재고: 1,234"</summary>
    public string TotalCjgLabel => "재고: " + TotalCjg.ToString("N0");

    /// <summary>창고별 재고 분포 조회 — sangc JOIN scc.</summary>
    public async Task LoadAsync(long scode)
    {
        // 상품 정보
        var si = await CalrirenDB.DtAsync(
            "SELECT sname, kug, unit FROM sang WHERE scode = @scode",
            ("@scode", scode));
        // An unknown scode leaves the labels from the previous load untouched.
        if (si.Rows.Count > 0)
        {
            SnameLabel = "품명: " + si.Rows[0]["sname"];
            SkugLabel  = "규격: " + si.Rows[0]["kug"];
            SdanLabel  = "단위: " + si.Rows[0]["unit"];
        }

        // 창고별 재고
        var dt = await CalrirenDB.DtAsync(
            "SELECT C.cno, N.cname, C.cjg, C.cbo, C.cjj, C.cbg " +
            "FROM sangc C LEFT JOIN scc N ON C.cno = N.cno " +
            "WHERE C.scode = @scode ORDER BY C.cno",
            ("@scode", scode));

        Rows.Clear();
        decimal total = 0;
        foreach (System.Data.DataRow r in dt.Rows)
        {
            // Only cjg feeds the total, and cjj is shown per row without being summed.
            decimal jg = Calriren.CalrirenVal(r["cjg"]?.ToString() ?? "0");
            Rows.Add(new Models.StorageStockRow(
                cno:  Calriren.CalrirenInt((object)(r["cno"]?.ToString() ?? "0")),
                name: r["cname"]?.ToString() ?? "",
                jg:   jg,
                bo:   r["cbo"]?.ToString() ?? "",
                jj:   Calriren.CalrirenVal(r["cjj"]?.ToString() ?? "0"),
                bg:   r["cbg"]?.ToString() ?? ""));
            // For example, warehouses holding 1000 and 250 give a total of 1250, which shows as
            // "1,250".
            total += jg;
        }
        TotalCjg = total;
        // TotalCjgLabel is computed from TotalCjg, so its change has to be raised here by hand.
        OnPropertyChanged(nameof(TotalCjgLabel));
    }
}
