/*
 * Stores the choices of one print dialog in Pgemi.json under roaming AppData: a purchase flag,
 * include-all, a code-range filter, sort, orientation and three show flags. Load never throws and
 * Save never reports failure, so a caller cannot tell a saved file from a lost one.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 출력 설정 (Pgemi.json) 저장/로드
/// </summary>
public class GemiPrintSettings
{
    public bool   IsPurchase       { get; set; } = false;
    public bool   IncludeAll       { get; set; } = false;    // 전체포함
    public bool   UseGubunFilter   { get; set; } = false;    // 구분 필터 사용
    /// <summary>
    /// Both ends of the range are strings that default to empty. This class never compares or
    /// orders them.
    /// </summary>
    public string GubunFromCode    { get; set; } = "";       // 구분 시작
    public string GubunToCode      { get; set; } = "";       // 구분 종료
    /// <summary>
    /// Sort and Orientation have no initializer, so a fresh or fallback instance holds 0.
    /// </summary>
    public int    Sort             { get; set; }             // 순서
    public int    Orientation      { get; set; }             // 용지 방향
    public bool   ShowHtelInPhone  { get; set; } = false;
    public bool   ShowHtelInBigo   { get; set; } = false;
    public bool   ShowGereBigoInBigo { get; set; } = false;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Alvolio", "Settings", "Pgemi.json");

    public static GemiPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<GemiPrintSettings>(File.ReadAllText(FilePath))
                       ?? new GemiPrintSettings();
        }
        catch { }
        return new GemiPrintSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
