/*
 * Holds the printer, layout choices, display switches and the template pf_code for the statement
 * grid print. They are stored as indented JSON in their own file in a PrintSettings folder under
 * the application's base directory. Load is static and always returns an instance, and Save writes
 * the current values back. Every user of the same install therefore shares one set of settings.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 명세서(grid) 인쇄 설정 — 실행 폴더의 PrintSettings/CalrirenPrt_mtig.json 에 저장.
    /// JSON 직렬화 방식.
    /// </summary>
    public class MtigPrintSettings
    {
        // ── 기본 프린터 ─────────────────────────────────────
        public string PrinterName { get; set; } = "";

        // ── 출력 옵션 셀렉트 ─────────────────────────────────
        /// <summary>양식 선택</summary>
        public int FormIndex { get; set; } = 0;

        /// <summary>제목 선택</summary>
        public int TitleIndex { get; set; } = 0;

        // ── 출력 옵션 체크박스 ───────────────────────────────
        /// <summary>전 잔금 표시</summary>
        public bool ShowPrevBalance { get; set; } = true;

        /// <summary>도장 표시 여부</summary>
        public bool ShowStamp { get; set; } = true;

        /// <summary>상호명 인쇄</summary>
        public bool ShowSupplierName { get; set; } = true;

        /// <summary>일자 인쇄</summary>
        public bool ShowDate { get; set; } = true;

        /// <summary>단가 표시</summary>
        public bool ShowPrice { get; set; } = true;

        /// <summary>전화번호 표시</summary>
        public bool ShowTel { get; set; } = true;

        /// <summary>2줄 품목 표시</summary>
        public bool Show2LineItem { get; set; } = false;

        /// <summary>가이드 표시</summary>
        public bool ShowGuide { get; set; } = false;

        /// <summary>NCR / TWT 테스트 바코드 표시</summary>
        public bool ShowBarcode { get; set; } = false;

        /// <summary>엑셀 폼 pf_code</summary>
        public int PfCode { get; set; } = 5;  // 기본값 pf_code=5

        // ── 파일 경로 ─────────────────────────────────────
        private static string FilePath => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_mtig.json");

        // ── 로드/저장 ─────────────────────────────────────

        public static MtigPrintSettings Load()
        {
            try
            {
                // A missing, unreadable or malformed file, or JSON null, gives a default instance
                // with PfCode 5 and TitleIndex 0. Keys absent from the JSON keep their initializer
                // values.
                if (!File.Exists(FilePath)) return new MtigPrintSettings();
                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<MtigPrintSettings>(json) ?? new MtigPrintSettings();
            }
            catch { return new MtigPrintSettings(); }
        }

        public void Save()
        {
            try
            {
                // Creates the folder before writing so the first save succeeds. Any exception is
                // swallowed, so the caller cannot tell whether the file was written.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(this, opts);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
