namespace Alvolio;

/// <summary>
/// 단일 PC 경로: 프로그램 폴더(Base)와 그 아래 LOG 폴더.
/// calriren.ini, license.key, LOG, BAK 등이 모두 이 폴더에 놓인다.
/// </summary>
public static class CalrirenPath
{
    /// <summary>프로그램(exe) 폴더.</summary>
    public static string Base => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>로그 폴더 (Base/LOG).</summary>
    public static string Log => Path.Combine(Base, "LOG");

    /// <summary>단일 PC 경로 초기화: LOG 폴더를 만든다.</summary>
    public static void Init()
    {
        try { Directory.CreateDirectory(Log); }
        catch { }
    }
}
