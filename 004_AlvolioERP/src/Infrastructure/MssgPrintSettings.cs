/*
 * Stores the printer name, two display switches and left/top margin offsets for the quick order
 * print. They are kept as indented JSON in a file of their own beside the executable's base
 * directory. Load always returns an instance, and Save overwrites the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 간편수주서(mssg) 인쇄 설정 — 실행 폴더의 PrintSettings/CalrirenPrt_mssg.json 에 저장.
    /// MsccPrintSettings 와 같은 JSON 직렬화 방식.
    /// </summary>
    public class MssgPrintSettings
    {
        // ── 기본 프린터 ─────────────────────────────────────
        public string PrinterName { get; set; } = "";

        // ── 출력 옵션 체크박스 ───────────────────────────────
        /// <summary>단가 표시</summary>
        public bool ShowPrice { get; set; } = true;

        /// <summary>날짜 출력 여부</summary>
        public bool ShowDate { get; set; } = true;

        // ── 미세조정 ───────────────────────────────────────
        public double MarginLeft { get; set; } = 0;
        public double MarginTop { get; set; } = 0;

        // ── 파일 경로 ─────────────────────────────────────
        private static string FilePath => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_mssg.json");

        // ── 로드/저장 ─────────────────────────────────────

        public static MssgPrintSettings Load()
        {
            try
            {
                // Defaults come back whenever the file is absent, unreadable or not valid JSON.
                // Properties missing from the JSON keep their initializer values.
                if (!File.Exists(FilePath)) return new MssgPrintSettings();
                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<MssgPrintSettings>(json) ?? new MssgPrintSettings();
            }
            catch { return new MssgPrintSettings(); }
        }

        public void Save()
        {
            try
            {
                // The folder must exist before WriteAllText, so it is created first. Exceptions
                // are discarded silently, so a failed save looks the same as a successful one.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(this, opts);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
