/*
 * Switches the colour theme by swapping one merged resource dictionary, loaded from the packaged
 * Styles/ErpTheme.<name>.xaml, and remembers the name under USER.SKIN in the ini. ApplyFromIni
 * reads the stored name, treats a blank value as Green, and passes it to Apply.
 */
using System.Windows;

namespace Alvolio.ERP.Services;

/// <summary>
/// 테마 변경 서비스.
/// Styles/ErpTheme.*.xaml 리소스 딕셔너리를 교체하는 방식으로 동작.
/// ini의 USER.SKIN 값으로 선택된 테마를 저장/복원.
/// </summary>
public static class ThemeService
{
    /// <summary>기본 테마 이름.</summary>
    public const string Default = "Green";

    /// <summary>ini에서 테마를 읽어 적용한다. 앱 시작 시 호출.</summary>
    public static void ApplyFromIni()
    {
        try
        {
            var name = CalrirenIni.Get("USER", "SKIN", Default);
            if (string.IsNullOrWhiteSpace(name)) name = Default;
            Apply(name);
        }
        catch { /* 테마 로드 실패는 앱 실행을 막지 않는다 */ }
    }

    /// <summary>지정한 테마를 적용하고 ini에 저장한다.</summary>
    public static void Apply(string name)
    {
        var app = Application.Current;
        if (app == null) return;

        var uri = BuildUri(name);

        // 기존 테마 리소스 찾기 ("/Styles/ErpTheme." 경로 포함 항목)
        var existing = app.Resources.MergedDictionaries
            .OfType<ResourceDictionary>()
            .FirstOrDefault(d => d.Source != null
                && d.Source.OriginalString.Contains("/Styles/ErpTheme.", StringComparison.OrdinalIgnoreCase));

        // 새 테마 로드
        ResourceDictionary newDict;
        try
        {
            // Setting Source loads the dictionary at once, so a missing theme throws here. The
            // fallback to the default theme still saves the requested name to the ini, and a
            // failing default load propagates to the caller.
            newDict = new ResourceDictionary { Source = uri };
        }
        catch
        {
            // 지정한 테마가 없으면 기본 테마로 폴백
            if (!name.Equals(Default, StringComparison.OrdinalIgnoreCase))
                newDict = new ResourceDictionary { Source = BuildUri(Default) };
            else
                return;
        }

        if (existing != null)
        {
            // 교체 (인덱스 유지)
            int idx = app.Resources.MergedDictionaries.IndexOf(existing);
            app.Resources.MergedDictionaries[idx] = newDict;
        }
        else
        {
            app.Resources.MergedDictionaries.Add(newDict);
        }

        // ini 저장
        try { CalrirenIni.Set("USER", "SKIN", name); } catch { }
    }

    private static Uri BuildUri(string name)
        => new($"pack://application:,,,/Styles/ErpTheme.{name}.xaml", UriKind.Absolute);
}
