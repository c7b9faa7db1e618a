/*
 * Reads the img_sang image rows of a product and the next free image sequence (gu 'm001', 'm002'…).
 */
using Alvolio;
using Alvolio.ERP.Models;

namespace Alvolio.ERP.Data;

public sealed class ImgSangRepository : IImgSangRepository
{
    public async Task<List<ImgSang>> GetByScodeAsync(int scode, CancellationToken ct = default)
    {
        // Rows are sorted by gu as text. This matches sequence order only while every gu has the
        // same width, such as 'm001' to 'm999'.
        var dt = await CalrirenDB.DtAsync("SELECT scode,gu,fname,fsz FROM img_sang WHERE scode=@s ORDER BY gu", ct, ("@s", scode));
        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new ImgSang
        {
            Scode = (int)Calriren.CalrirenInt(r["scode"]),
            Gu = r["gu"]?.ToString() ?? "",
            Fname = r["fname"]?.ToString() ?? "",
            Fsz = (int)Calriren.CalrirenInt(r["fsz"]),
        }).ToList();
    }

    public async Task<int> GetNextSequenceAsync(int scode, CancellationToken ct = default)
    {
        var dt = await CalrirenDB.DtAsync("SELECT gu FROM img_sang WHERE scode=@s AND gu LIKE 'm%'", ct, ("@s", scode));
        int max = 0;
        foreach (System.Data.DataRow r in dt.Rows)
            if (int.TryParse(r["gu"]?.ToString()?[1..], out int n) && n > max) max = n;
        return max + 1;
    }
}
