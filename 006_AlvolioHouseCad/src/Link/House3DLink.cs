using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Alvolio.House.Cad.Link;

/// <summary>
/// 0003 앱 → CAD 하우스 3D CLI(<c>--params</c>) 요청.
/// 필드는 CAD 쪽 <c>HouseCliParams</c> 의 명칭을 그대로, 값의 의미만 0003 의 것을 건다
/// (Code=하우스코드, Width=폭, Hg1=측면높이, Hg2=아치높이).
/// </summary>
/// <param name="Code">하우스 코드(양의 정수).</param>
/// <param name="Width">전폭(mm).</param>
/// <param name="Length">동 길이(mm).</param>
/// <param name="Hg1">측면 높이(mm).</param>
/// <param name="Hg2">아치 높이(mm).</param>
/// <param name="ResultPath">결과 JSON 파일 절대경로(CAD 가 원자적으로 갱신).</param>
public sealed record House3DRequest(
    int Code, decimal Width, decimal Length, decimal Hg1, decimal Hg2, string ResultPath);

/// <summary>CAD → 0003 앱 결과.</summary>
public sealed record House3DResult(
    int Version, string Action, int Code, decimal Width, decimal Length, decimal Hg1, decimal Hg2);

/// <summary>
/// 하우스 3D 연계 프로토콜 v1 — 0003 앱 ↔ CAD.Link ↔ CAD 기동(<c>--params</c>).
/// 인자열 조립·해석과 결과 JSON 파일 읽기/쓰기를 담당한다.
/// </summary>
public static class House3DLink
{
    /// <summary>CAD 가 서명하고 앱이 검증하는 계약 버전.</summary>
    public const int Version = 1;

    /// <summary>
    /// <see cref="House3DRequest"/> → <c>--params</c> 인자열. 각 토큰을 개별 인자로
    /// CommandLineToArgvW 규칙으로 이스케이프한다.
    /// 숫자는 문화권 무관 <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    public static string BuildArguments(House3DRequest r)
    {
        var sb = new StringBuilder();
        // Invariant culture keeps the decimal point as '.', which TryParseArguments reads back
        // with the same culture.
        AppendArg(sb, "--code", r.Code.ToString(CultureInfo.InvariantCulture));
        AppendArg(sb, "--width", r.Width.ToString(CultureInfo.InvariantCulture));
        AppendArg(sb, "--length", r.Length.ToString(CultureInfo.InvariantCulture));
        AppendArg(sb, "--hg1", r.Hg1.ToString(CultureInfo.InvariantCulture));
        AppendArg(sb, "--hg2", r.Hg2.ToString(CultureInfo.InvariantCulture));
        AppendArg(sb, "--result", r.ResultPath);
        return sb.ToString();
    }

    /// <summary>
    /// 인자 배열(argv) → <see cref="House3DRequest"/>.
    /// 하나라도 빠지거나 숫자 파싱에 실패하면 false.
    /// </summary>
    public static bool TryParseArguments(string[] args, out House3DRequest r)
    {
        r = null!;
        string? code = null, width = null, length = null, hg1 = null, hg2 = null, result = null;
        // Stops one before the end so that args[++i] always has a value; a flag given as the last
        // token is ignored.
        for (var i = 0; i < args.Length - 1; i++)
        {
            // Unknown tokens are skipped, and a repeated flag keeps its last value.
            switch (args[i])
            {
                case "--code": code = args[++i]; break;
                case "--width": width = args[++i]; break;
                case "--length": length = args[++i]; break;
                case "--hg1": hg1 = args[++i]; break;
                case "--hg2": hg2 = args[++i]; break;
                case "--result": result = args[++i]; break;
            }
        }

        if (code is null || width is null || length is null || hg1 is null || hg2 is null
            || result is null)
        {
            return false;
        }

        // Every value must parse or the whole request is rejected, leaving r null.
        if (!int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c))
        {
            return false;
        }
        // NumberStyles.Number allows a sign, a '.' decimal point and thousands separators, but no
        // exponent.
        if (!decimal.TryParse(width, NumberStyles.Number, CultureInfo.InvariantCulture, out var w))
        {
            return false;
        }
        if (!decimal.TryParse(length, NumberStyles.Number, CultureInfo.InvariantCulture, out var l))
        {
            return false;
        }
        if (!decimal.TryParse(hg1, NumberStyles.Number, CultureInfo.InvariantCulture, out var a))
        {
            return false;
        }
        if (!decimal.TryParse(hg2, NumberStyles.Number, CultureInfo.InvariantCulture, out var b))
        {
            return false;
        }

        r = new House3DRequest(c, w, l, a, b, result);
        return true;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// 결과를 임시파일에 쓴 뒤 <c>File.Move(overwrite:true)</c>로 교체한다(원자적 갱신).
    /// 임시파일은 대상 파일과 같은 디렉터리에 둔다. 폴더가 없으면 쓰기가 실패하므로 호출자가 먼저 보장한다.
    /// </summary>
    public static void WriteResult(string path, House3DResult result)
    {
        var dir = Path.GetDirectoryName(path);
        string tmp;
        if (!string.IsNullOrEmpty(dir))
        {
            // The temp file sits next to the target so that the Move stays on one volume and
            // replaces the file in a single step.
            tmp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
        }
        else
        {
            // A bare file name has no directory part, so the temp name is derived from the path
            // itself, which puts it in the current directory.
            tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(result, JsonOpts);
        File.WriteAllBytes(tmp, bytes);
        // Readers see either the old file or the complete new one, never a partly written file.
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// 결과 파일을 읽는다. 파일이 없거나 파싱 실패, 또는 Version이 이 계약과 다른 경우는 false.
    /// </summary>
    public static bool TryReadResult(string path, out House3DResult result)
    {
        result = null!;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var bytes = File.ReadAllBytes(path);
            var r = JsonSerializer.Deserialize<House3DResult>(bytes, JsonOpts);
            // A result from another contract version is treated the same as a missing one.
            if (r is null || r.Version != Version)
            {
                return false;
            }

            result = r;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void AppendArg(StringBuilder sb, string flag, string value)
    {
        if (sb.Length > 0)
        {
            sb.Append(' ');
        }

        sb.Append(flag).Append(' ');
        AppendQuoted(sb, value);
    }

    /// <summary>Windows CommandLineToArgvW 가 argv 로 되살릴 인자 하나.</summary>
    private static void AppendQuoted(StringBuilder sb, string argument)
    {
        // An empty argument must be quoted, otherwise it would vanish from argv.
        var needsQuote = argument.Length == 0
            || argument.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0;
        if (!needsQuote)
        {
            sb.Append(argument);
            return;
        }

        sb.Append('"');
        var i = 0;
        while (i < argument.Length)
        {
            var c = argument[i++];
            if (c == '\\')
            {
                // 뒤따르는 백슬래시 묶음: 따옴표 직전일 때만 두 배(그 밖에는 그대로).
                var backslashes = 1;
                while (i < argument.Length && argument[i] == '\\')
                {
                    backslashes++;
                    i++;
                }

                // A trailing run before the closing quote is doubled, e.g. C:\dir\ becomes
                // "C:\dir\\".
                if (i == argument.Length)
                {
                    // 문자열 끝의 백슬래시 묶음 — 닫는 따옴표 바로 앞이므로 두 배
                    sb.Append('\\', backslashes * 2);
                }
                else if (argument[i] == '"')
                {
                    // 이어서 따옴표 — 백슬래시는 따옴표가 본문임을 알리는 역슬래시
                    sb.Append('\\', backslashes * 2 + 1).Append('"');
                    i++;
                }
                else
                {
                    // Backslashes not followed by a quote are literal under these rules, so they
                    // are copied unchanged.
                    sb.Append('\\', backslashes);
                }

                continue;
            }

            if (c == '"')
            {
                sb.Append('\\').Append('"');
                continue;
            }

            sb.Append(c);
        }

        sb.Append('"');
    }
}
