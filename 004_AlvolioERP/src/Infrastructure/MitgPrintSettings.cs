/*
 * Holds the printer and option choices for the statement print screen and keeps them as indented
 * JSON in a PrintSettings folder under the application's base directory. Load is static and always
 * returns an instance, and Save writes the current values over the previous file. The property
 * initializers are the values used on first run.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Alvolio.ERP.Infrastructure
{
    /// <summary>
    /// 명세서(인쇄) 출력 설정 — 실행 폴더의 PrintSettings/CalrirenPrt_mitg.json 에 저장.
    /// JSON 직렬화 방식.
    /// </summary>
    public class MitgPrintSettings
    {
        // ── 기본 프린터 ─────────────────────────────────────
        public string PrinterName { get; set; } = "";

        // ── 출력 옵션 셀렉트 ─────────────────────────────────
        /// <summary>거래명세서 양식 선택</summary>
        public int FormIndex { get; set; } = 0;

        /// <summary>거래명세서 제목 선택</summary>
        public int TitleIndex { get; set; } = 1;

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

        // ── 파일 경로 ─────────────────────────────────────
        private static string FilePath => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_mitg.json");

        // ── 로드/저장 ─────────────────────────────────────

        public static MitgPrintSettings Load()
        {
            // A missing file, an unreadable file, malformed JSON and a file holding JSON null all
            // yield a fresh default instance. Properties absent from the JSON keep their
            // initializer values, because System.Text.Json builds the object with the
            // parameterless constructor and sets only what it finds.
            try
            {
                if (!File.Exists(FilePath)) return new MitgPrintSettings();
                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<MitgPrintSettings>(json) ?? new MitgPrintSettings();
            }
            catch { return new MitgPrintSettings(); }
        }

        public void Save()
        {
            // The folder is created first so that the first save works on a fresh install. Every
            // exception is swallowed, so the caller gets no sign that the settings were not
            // written.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(this, opts);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
