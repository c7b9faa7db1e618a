/*
 * Builds a new CompanyHeader from SupplierCache on every read of Current. Email, URL, bank and
 * stamp are always empty. Check IsReady before use, because Current reads SupplierCache whether or
 * not it is loaded.
 */
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Services.Print;

/// <summary>
/// SupplierCache(전역 공급사 정보)를 인쇄용 CompanyHeader로 변환.
/// </summary>
public static class CompanyHeaderProvider
{
    public static CompanyHeader Current => new()
    {
        Cname = SupplierCache.Name,
        Boss  = SupplierCache.Ceo,
        Bno   = SupplierCache.Regno,
        Tel   = SupplierCache.Tel,
        Fax   = SupplierCache.Fax,
        Juso  = SupplierCache.Addr,
        Bigo  = SupplierCache.Uptae,
        Bigo2 = SupplierCache.Upjong,
        // email·url·bank·stamp는 빈값.
        Email = "",
        Url   = "",
        Bank  = "",
        StampImagePath = "",
    };

    /// <summary>SupplierCache 로드 여부.</summary>
    public static bool IsReady => SupplierCache.IsLoaded;
}
