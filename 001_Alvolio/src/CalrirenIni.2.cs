/*
 * Reads and writes KEY=VALUE entries grouped under [SECTION] headers in calriren.ini beside the
 * executable, using the Calriren.EucKr encoding. Get scans the file line by line and returns the
 * first matching key's value in the section, or the default. Set rewrites the whole file after
 * replacing, inserting or appending the entry. CreateDefault seeds values through repeated Set
 * calls only when no file exists yet.
 */
namespace Alvolio;

/// <summary>
/// calriren.ini 파일 읽기/쓰기 유틸리티.
/// </summary>
public static class CalrirenIni
{
    static string IniPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calriren.ini");

    // [SECTION] 안 KEY=VALUE
    public static string Get(string section, string key, string defaultValue = "")
    {
        if (!File.Exists(IniPath))
            return defaultValue;

        bool inSection = false;
        foreach (var raw in File.ReadAllLines(IniPath, Calriren.EucKr))
        {
            var line = raw.Trim();
            // Headers match by case-insensitive prefix, so "[tcp-server]" matches section
            // "TCP-SERVER".
            if (line.StartsWith("[" + section + "]", StringComparison.OrdinalIgnoreCase))
            {
                inSection = true;
                continue;
            }
            if (inSection)
            {
                // The next header ends the whole scan, so keys under any later repeat of the same
                // header are never found.
                if (line.StartsWith('['))
                    break;
                var eq = line.IndexOf('=');
                // eq > 0 skips lines with no '=' or a leading '='; for "Port = 55501" both sides
                // are trimmed and "55501" is returned.
                if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line[(eq + 1)..].Trim();
            }
        }
        return defaultValue;
    }

    // 키가 없으면 섹션 끝에 추가, 섹션도 없으면 새 섹션 생성
    public static void Set(string section, string key, string value)
    {
        var lines = File.Exists(IniPath)
            ? File.ReadAllLines(IniPath, Calriren.EucKr).ToList()
            : [];

        int sectionIdx = -1, keyIdx = -1, sectionEnd = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("[" + section + "]", StringComparison.OrdinalIgnoreCase))
                sectionIdx = i;
            else if (sectionIdx >= 0 && sectionEnd < 0)
            {
                if (line.StartsWith('['))
                {
                    sectionEnd = i;
                    break;
                }
                else
                {
                    var eq = line.IndexOf('=');
                    if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        keyIdx = i;
                        break;
                    }
                }
            }
        }

        if (keyIdx >= 0)
            lines[keyIdx] = key + "=" + value;
        else if (sectionIdx >= 0)
            lines.Insert(sectionEnd < 0 ? lines.Count : sectionEnd, key + "=" + value);
        else
        {
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
        }

        // The whole list is written back, replacing the file's previous contents.
        File.WriteAllLines(IniPath, lines, Calriren.EucKr);
    }

    // 파일 없으면 기본값 생성
    public static void CreateDefault()
    {
        // The first Set creates the file and each later Set reads it back, so the defaults
        // accumulate in that file.
        if (File.Exists(IniPath)) return;

        Set("TCP-SERVER", "PORT", "55501");
        Set("TCP-SERVER", "TIME", "23:00");
        Set("TCP-SERVER", "BAKT", "23:30");
        Set("TCP-SERVER", "BKZIP", "*");
        Set("DATABASE", "DB", "51,localhost,erp");
        Set("CALRIREN-SERVER", "IP", "central.example");
        Set("CALRIREN-SERVER", "PORT", "55591");
        Set("CALRIREN-SERVER", "ID", "900");
        Set("CALRIREN-SERVER", "NAME", "사용자");
    }
}
