using System.Text;

namespace Alvolio;

/// <summary>
/// 일자별 로그 파일 (CalrirenPath.Base/LOG/yyyyMMdd.log, UTF-8).
/// 여러 스레드에서 호출되므로 잠금으로 한 줄씩 추가하고, 로그 실패는 호출자에게 던지지 않는다.
/// </summary>
public static class CalrirenLog
{
    private static readonly object _lock = new();

    /// <summary>오늘 날짜의 로그 파일 경로.</summary>
    private static string FilePath => Path.Combine(CalrirenPath.Log, $"{DateTime.Now:yyyyMMdd}.log");

    public static void Write(string msg)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(CalrirenPath.Log);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {msg}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }

    public static void WriteError(string msg) => Write($"@Error {msg}");

    public static void Err(string tag, Exception ex)
        => Write($"@Error [{tag}] {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
}
