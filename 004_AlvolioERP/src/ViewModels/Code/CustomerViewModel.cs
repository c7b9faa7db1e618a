/*
 * Customer list (gere) for the customer tab: LoadAsync checks the view permission and loads; the
 * search text matches a code exactly when it is a number, else the start of the name or phone
 * ("*" in front matches anywhere).
 */
using System.Collections.ObjectModel;
using System.Data;
using Alvolio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Code;

public partial class CustomerViewModel : ObservableObject
{
    /// <summary>
    /// Optional. When it is null, LoadAsync treats the view right as granted through ?? true.
    /// </summary>
    private readonly Services.PermissionService? _perm;

    public ObservableCollection<CustomerRow> Rows { get; } = new();
    [ObservableProperty] private CustomerRow? _selectedRow;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusText = "준비";
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private bool _isBusy;

    public CustomerViewModel(Services.PermissionService? permissionService = null)
    {
        _perm = permissionService;
    }

    public async Task LoadAsync()
    {
        // On denial only the status text changes, and Rows keep their previous contents.
        if (!(_perm?.Has("고객.조회") ?? true)) { StatusText = "고객 조회 권한 없음"; return; }
        try
        {
            // RefreshAsync has no catch of its own, only a finally that resets IsBusy, so its
            // errors become this status message.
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
            string filter = "";
            var args = Array.Empty<(string, object?)>();
            string kw = SearchText.Trim();
            // Numeric text wins: "1200" becomes an exact code = 1200 match. Other non-empty text
            // goes to LIKE, and empty text loads every customer.
            if (long.TryParse(kw, out long code))
            {
                filter = " WHERE code = @code";
                args = [("@code", code)];
            }
            else if (kw != "")
            {
                filter = " WHERE name LIKE @pat OR tel LIKE @pat OR htel LIKE @pat";
                // Example: "kim" becomes "kim%", matching the start of name, tel or htel; "*kim"
                // becomes "%kim%", matching anywhere. The single parameter serves all three
                // columns.
                args = [("@pat", kw.StartsWith('*') ? "%" + kw[1..] + "%" : kw + "%")];
            }

            DataTable dt = await CalrirenDB.DtAsync(
                "SELECT code, gcode, sg, name, bname, tel, htel, fax, juso, zip, bsaup, bdepo, but, buj, bjuso, " +
                "bigo, bvx, tb_bus, tb_name, tb_tel, tb_email FROM gere" + filter + " ORDER BY code", args);
            // Rows are cleared only after the query has returned, so a failing query leaves the
            // old list visible.
            Rows.Clear();
            foreach (DataRow r in dt.Rows)
                Rows.Add(new CustomerRow
                {
                    Code = Calriren.CalrirenInt(r["code"]), Gcode = Calriren.CalrirenInt(r["gcode"]), Sg = Calriren.CalrirenInt(r["sg"]),
                    Name = Calriren.CalrirenNull(r["name"]), Bname = Calriren.CalrirenNull(r["bname"]),
                    Tel = Calriren.CalrirenNull(r["tel"]), Htel = Calriren.CalrirenNull(r["htel"]), Fax = Calriren.CalrirenNull(r["fax"]),
                    Juso = Calriren.CalrirenNull(r["juso"]), Zip = Calriren.CalrirenNull(r["zip"]),
                    Bsaup = Calriren.CalrirenNull(r["bsaup"]), Daepyo = Calriren.CalrirenNull(r["bdepo"]),
                    But = Calriren.CalrirenNull(r["but"]), Buj = Calriren.CalrirenNull(r["buj"]), Bjuso = Calriren.CalrirenNull(r["bjuso"]),
                    Bigo = Calriren.CalrirenNull(r["bigo"]), Bvx = Calriren.CalrirenInt(r["bvx"]),
                    TbBus = Calriren.CalrirenNull(r["tb_bus"]), TbName = Calriren.CalrirenNull(r["tb_name"]),
                    TbTel = Calriren.CalrirenNull(r["tb_tel"]), TbEmail = Calriren.CalrirenNull(r["tb_email"]),
                });
            // LoadAsync reads this count for its status text.
            RecordCount = Rows.Count;
        }
        finally { IsBusy = false; }
    }
}
