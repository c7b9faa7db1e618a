/*
 * Keeps key=value settings under [section] headers in calriren.ini beside the executable, read and
 * written with Calriren.EucKr. Get returns the first matching key in the section, or the default. Set
 * rewrites the whole file to replace, insert or append one line. CreateDefault builds the first
 * file by calling Set repeatedly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Data.OleDb;
using System.Security.Cryptography;
using MySqlConnector;

namespace Alvolio
{
    // ── 설정 파일 (.ini) ──
    //
    // exe 폴더의 `calriren.ini` 를 사용. 없으면 CreateDefault() 로 기본 템플릿을 만든다.
    //
    //   [TCP-SERVER]
    //   [DATABASE]
    //   [CALRIREN-SERVER]
    //
    // 섹션마다 키 셋이 달라 `Get/Set(section, key)` 형태로 받는다.
    public static class CalrirenIni
    {
        /// <summary>
        /// Rebuilt on every access from the application base directory.
        /// </summary>
        private static string IniPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calriren.ini");

        /// <summary>[section] key=value 조회. 없으면 defaultValue</summary>
        public static string Get(string section, string key, string defaultValue = "")
        {
            if (!File.Exists(IniPath)) return defaultValue;
            bool inSection = false;
            foreach (string line in File.ReadAllLines(IniPath, Calriren.EucKr))
            {
                string l = line.Trim();
                // Headers match by case-insensitive prefix, so "[DATABASE] x" also counts.
                if (l.StartsWith("[" + section + "]", StringComparison.OrdinalIgnoreCase)) { inSection = true; continue; }
                if (inSection)
                {
                    // A header for another section ends the search, and the default is returned.
                    if (l.StartsWith('[')) break;
                    // eq > 0 skips lines without '=' or with an empty key; both sides are trimmed,
                    // so " PORT = 55501 " yields "55501".
                    int eq = l.IndexOf('=');
                    if (eq > 0 && l.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        return l.Substring(eq + 1).Trim();
                }
            }
            return defaultValue;
        }

        /// <summary>[section] key=value 저장 (파일 없으면 자동 생성)</summary>
        public static void Set(string section, string key, string value)
        {
            // A missing file starts as an empty list and is created by the final write.
            var lines = File.Exists(IniPath) ? File.ReadAllLines(IniPath, Calriren.EucKr).ToList() : new List<string>();
            int secIdx = -1, targetIdx = -1, nextSecIdx = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                if (l.StartsWith("[" + section + "]", StringComparison.OrdinalIgnoreCase)) { secIdx = i; continue; }
                if (secIdx >= 0 && nextSecIdx < 0)
                {
                    if (l.StartsWith('[')) { nextSecIdx = i; break; }
                    int eq = l.IndexOf('=');
                    if (eq > 0 && l.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    { targetIdx = i; break; }
                }
            }
            // The key line is replaced where it stands, inserted before the next header or at the
            // end, or added with a new header. For example, DATABASE/DB in a file holding only
            // [TCP-SERVER] appends "[DATABASE]" then "DB=...".
            if (targetIdx >= 0) lines[targetIdx] = key + "=" + value;
            else if (secIdx >= 0) lines.Insert(nextSecIdx < 0 ? lines.Count : nextSecIdx, key + "=" + value);
            else { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
            File.WriteAllLines(IniPath, lines, Calriren.EucKr);
        }

        /// <summary>calriren.ini 없을 때 기본 템플릿 생성.</summary>
        public static void CreateDefault()
        {
            // An existing file is left untouched, so saved settings are never reset.
            if (File.Exists(IniPath)) return;
            Set("TCP-SERVER", "PORT",  "55501");
            Set("TCP-SERVER", "TIME",  "23:00");
            Set("TCP-SERVER", "BAKT",  "23:30");
            Set("TCP-SERVER", "BKZIP", "*");
            Set("DATABASE",   "DB",    "51,localhost,erp");
            Set("CALRIREN-SERVER", "IP",    "relay.example");
            Set("CALRIREN-SERVER", "PORT",  "55591");
            Set("CALRIREN-SERVER", "ID",    "900");
            Set("CALRIREN-SERVER", "NAME",  "사용자");
        }
    }
}
