/*
 * Product list (sang, with the logged-in storage's sangc stock and prices) for the product lookup
 * tab: LoadAsync checks the view permission and loads; the search text matches a code exactly when
 * it is a number, else the start of the name or barcode ("*" in front matches anywhere).
 */
using System.Collections.ObjectModel;
using System.Data;
using Alvolio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Code;

public partial class ProductViewModel : ObservableObject
{
    /// <summary>
    /// StorageNo from here limits the joined sangc row to the logged-in storage.
    /// </summary>
    private readonly Services.AppState _appState;
    private readonly Services.PermissionService? _perm;

    public ObservableCollection<ProductRow> Rows { get; } = new();
    [ObservableProperty] private ProductRow? _selectedRow;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusText = "준비";
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private bool _isBusy;

    public ProductViewModel(Services.AppState appState, Services.PermissionService? permissionService = null)
    {
        _appState = appState;
        _perm = permissionService;
    }

    public async Task LoadAsync()
    {
        // On denial only the status text changes, and Rows keep their previous contents.
        if (!(_perm?.Has("상품.조회") ?? true)) { StatusText = "상품 조회 권한 없음"; return; }
        try
        {
            await RefreshAsync();
            StatusText = $"로드 완료 — {RecordCount}건";
        }
        catch (Exception ex) { StatusText = "❌ 로드 실패: " + ex.Message; }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // @cno is always bound, even without a search filter, because the join condition uses
            // it.
            var args = new List<(string, object?)> { ("@cno", Calriren.CalrirenInt(_appState.StorageNo)) };
            string filter = "";
            string kw = SearchText.Trim();
            // Numeric text wins as an exact scode match; other non-empty text goes to LIKE, and
            // empty text loads every product.
            if (long.TryParse(kw, out long code))
            {
                filter = " WHERE s.scode = @code";
                args.Add(("@code", code));
            }
            else if (kw != "")
            {
                filter = " WHERE s.sname LIKE @pat OR s.bar LIKE @pat";
                // Example: "abc" becomes "abc%", matching the start of sname or bar; "*abc"
                // becomes "%abc%", matching anywhere.
                args.Add(("@pat", kw.StartsWith('*') ? "%" + kw[1..] + "%" : kw + "%"));
            }

            // The LEFT JOIN keeps products without a sangc row for this storage; their c.* columns
            // come back as DBNull.
            DataTable dt = await CalrirenDB.DtAsync(
                "SELECT s.scode, s.gcode, s.sname, s.kug, s.unit, s.jum, s.bar, s.ig, s.tg, s.bigo, " +
                "c.cjj, c.cjg, c.cgem, c.cbo FROM sang s LEFT JOIN sangc c ON c.scode = s.scode AND c.cno = @cno" +
                filter + " ORDER BY s.scode", args.ToArray());
            // Rows are cleared only after the query has returned, so a failing query leaves the
            // old list in place, and LoadAsync reports the error.
            Rows.Clear();
            foreach (DataRow r in dt.Rows)
                Rows.Add(new ProductRow
                {
                    Code = Calriren.CalrirenInt(r["scode"]), Gcode = Calriren.CalrirenInt(r["gcode"]),
                    Sname = Calriren.CalrirenNull(r["sname"]), Kug = Calriren.CalrirenNull(r["kug"]),
                    Unit = Calriren.CalrirenNull(r["unit"]), Jum = Calriren.CalrirenNull(r["jum"]), Bar = Calriren.CalrirenNull(r["bar"]),
                    Ig = Calriren.CalrirenDec(r["ig"]), Tg = Calriren.CalrirenDec(r["tg"]),
                    Cjj = Calriren.CalrirenDec(r["cjj"]), Cjg = Calriren.CalrirenDec(r["cjg"]), Cgem = Calriren.CalrirenDec(r["cgem"]),
                    Cbo = Calriren.CalrirenNull(r["cbo"]), Bigo = Calriren.CalrirenNull(r["bigo"]),
                });
            RecordCount = Rows.Count;
        }
        finally { IsBusy = false; }
    }
}
