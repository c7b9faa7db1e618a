/*
 * Holds the supplier details in static properties shared across the app, filled from
 * PrtSetService's 공급자 settings of the set ResolveEffectiveComAsync picks for the company (its
 * own rows, else the shared com 0). LoadAsync fills the single-supplier fields from key 0.
 * LoadPrtSetSupplierAsync turns every key above 0 into an ordered item list. The two loads fetch
 * the same data independently, and either can run alone.
 */
using Alvolio.ERP.Models;

namespace Alvolio.ERP.Services;

/// <summary>
/// 공급자 정보 캐시. 로그인 시 tbCalrirenSetup No=0 공급자에서 로드.
/// 명세서·QR·출력기본정보 등에서 참조.
/// </summary>
public static class SupplierCache
{
    /// <summary>공급자 정보가 로드되었는지.</summary>
    public static bool IsLoaded { get; private set; }

    /// <summary>사업자번호.</summary>
    public static string Regno { get; private set; } = "";

    /// <summary>상호.</summary>
    public static string Name { get; private set; } = "";

    /// <summary>대표자.</summary>
    public static string Ceo { get; private set; } = "";

    /// <summary>주소.</summary>
    public static string Addr { get; private set; } = "";

    /// <summary>업태.</summary>
    public static string Uptae { get; private set; } = "";

    /// <summary>업종.</summary>
    public static string Upjong { get; private set; } = "";

    /// <summary>전화.</summary>
    public static string Tel { get; private set; } = "";

    /// <summary>X방향 여백(mm, 문자열).</summary>
    public static string MarginX { get; private set; } = "";

    /// <summary>Y방향 여백(mm, 문자열).</summary>
    public static string MarginY { get; private set; } = "";

    /// <summary>팩스.</summary>
    public static string Fax { get; private set; } = "";

    /// <summary>세무서명(서울지방세무서 등).</summary>
    public static string TaxOfc { get; private set; } = "";

    /// <summary>출력환경에서 가져온 사업자 설정 목록 (No&gt;0).</summary>
    public static List<PrtSetSupplierItem> PrtSetSupplierItems { get; private set; } = new();

    /// <summary>
    /// tbCalrirenSetup에서 공급자 정보 로드.
    /// 로그인 direct mode / DB NOSAVE 모두 미리 저장된 '공급자' 행(No=0)을 읽는다.
    /// </summary>
    public static async Task LoadAsync(int companyNo = 0)
    {
        // Cleared first so a failed reload reports not loaded. The string fields are not reset in
        // that case and keep their previous values.
        IsLoaded = false;
        try
        {
            var dict = await PrtSetService.LoadAsync("공급자", await PrtSetService.ResolveEffectiveComAsync("공급자", companyNo));
            // A missing key 0 gives SplitSetx an empty string. The eleven indexes below rely on it
            // returning at least 11 parts, and any exception ends the load with IsLoaded false.
            var setx = dict.TryGetValue(0, out var s) ? s : "";
            var parts = PrtSetService.SplitSetx(setx, 11);
            Regno     = parts[0];
            Name      = parts[1];
            Ceo       = parts[2];
            Addr      = parts[3];
            Uptae     = parts[4];
            Upjong    = parts[5];
            Tel       = parts[6];
            MarginX   = parts[7];
            MarginY   = parts[8];
            Fax       = parts[9];
            TaxOfc    = parts[10];
            IsLoaded  = true;
        }
        catch { }
    }

    /// <summary>
    /// 출력환경 탭 '사업자' 섹션(No>0)을 tbCalrirenSetup에서 로드 → PrtSetSupplierItems.
    /// LoadAsync(No=0)와 독립적으로 동작.
    /// </summary>
    public static async Task LoadPrtSetSupplierAsync(int companyNo = 0)
    {
        try
        {
            var dict = await PrtSetService.LoadAsync("공급자", await PrtSetService.ResolveEffectiveComAsync("공급자", companyNo));
            // Keeps keys above 0 in ascending order, so keys 0, 3 and 1 give items for 1 and then
            // 3.
            PrtSetSupplierItems = dict
                .Where(kv => kv.Key > 0)
                .OrderBy(kv => kv.Key)
                .Select(kv => PrtSetSupplierItem.ParseSetx(kv.Value))
                .ToList();
        }
        catch
        {
            // Unlike LoadAsync, a failure here clears the list instead of leaving the old entries.
            PrtSetSupplierItems = new();
        }
    }
}
