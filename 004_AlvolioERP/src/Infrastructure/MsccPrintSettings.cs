/*
 * Stores the printer name, two display switches and left/top margin offsets for the quick estimate
 * print. They are kept as indented JSON in their own file under the application's base directory.
 * Load always returns an instance, and Save overwrites the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 간편견적서(mscc) 인쇄 설정 — 실행 폴더의 PrintSettings/CalrirenPrt_mscc.json 에 저장.
    /// MssgPrintSettings 와 같은 JSON 직렬화 방식.
    /// </summary>
    public class MsccPrintSettings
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
            AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_mscc.json");

        // ── 로드/저장 ─────────────────────────────────────

        public static MsccPrintSettings Load()
        {
            try
            {
                // No file, bad JSON or a read error gives the defaults: no printer, both switches
                // on and zero margins. Keys missing from the file keep those defaults.
                if (!File.Exists(FilePath)) return new MsccPrintSettings();
                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<MsccPrintSettings>(json) ?? new MsccPrintSettings();
            }
            catch { return new MsccPrintSettings(); }
        }

        public void Save()
        {
            try
            {
                // Creates the PrintSettings folder when it is absent. Any failure while writing is
                // ignored, and the caller is not told.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(this, opts);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
