/*
 * Builds a CustomerHeader either from one row of the gere table, read asynchronously by code, or
 * directly from values passed in. Both paths set Tcode to "".
 */
using System;
using System.Threading.Tasks;

namespace Alvolio.Windows.WPF.Print;

/// <summary>gere 테이블에서 거래처 정보를 로드합니다.</summary>
public static class GereCustomerProvider
{
    public static async Task<CustomerHeader?> LoadAsync(long code)
    {
        // Non-positive codes return null without running a query.
        if (code <= 0) return null;
        // The code is passed as the @c parameter rather than built into the SQL text.
        var dt = await CalrirenDB.DtAsync(
            "SELECT code, name, bsaup, bname, tel, fax, bjuso, but, buj, bdepo, htel FROM gere WHERE code=@c",
            ("@c", (object)code));
        // A missing customer gives null, and only the first matching row is read.
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        // Column names differ from the property names: bname maps to Boss, bsaup to Bno, bjuso to
        // Juso, but and buj to Bigo and Bigo2, and bdepo to Tname.
        return new CustomerHeader
        {
            Code = Calriren.CalrirenInt(r["code"]),
            Cname = Calriren.CalrirenNull(r["name"]),
            Boss = Calriren.CalrirenNull(r["bname"]),
            Bno = Calriren.CalrirenNull(r["bsaup"]),
            Tel = Calriren.CalrirenNull(r["tel"]),
            Fax = Calriren.CalrirenNull(r["fax"]),
            Juso = Calriren.CalrirenNull(r["bjuso"]),
            Bigo = Calriren.CalrirenNull(r["but"]),
            Bigo2 = Calriren.CalrirenNull(r["buj"]),
            Tname = Calriren.CalrirenNull(r["bdepo"]),
            Email = "",
            Tcode = "",
        };
    }

    /// <summary>
    /// Does not touch the database and takes Tname and Email as given, with both defaulting to "".
    /// </summary>
    public static CustomerHeader FromRaw(
        int code, string cname, string boss, string bno, string tel, string fax,
        string juso, string bigo, string bigo2, string tname = "", string email = "")
        => new()
        {
            Code = code, Cname = cname, Boss = boss, Bno = bno, Tel = tel, Fax = fax,
            Juso = juso, Bigo = bigo, Bigo2 = bigo2, Tname = tname, Email = email, Tcode = "",
        };
}
