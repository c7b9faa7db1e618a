/*
 * Keeps program-wide settings in static properties and fills them from the pgset table, where each
 * row pairs a key in pgn with a packed text value in setx. LoadAsync first resets every property
 * to its default, then reads every row and decodes each known key by fixed character offsets or
 * separators through SafeChar and SafeMid, ignoring keys it does not know. Two sentinel defaults,
 * KeyName "X.X" and No -99, show that no row supplied those values, and LoadAsync then writes
 * replacements back through SetAddAsync. SetAddAsync inserts a missing key or updates a changed
 * one and is the path for saving any setting.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Alvolio {
    /// <summary>
    /// DB
    ///   Primary Key(pgn) 유일한 첫레코드
    /// 각 프로그램의 상태
    /// 프로그램 setup시의 입력값 기억
    /// </summary>
    public static class CalrirenPgSet {

        /// <summary>전역 설정값 로드</summary>
        public static async Task LoadAsync() {
            // Resetting first means a key with no row, or the whole set when the query fails, ends
            // with the defaults rather than values left over from an earlier load.
            ResetDefaults();
            DataTable dt;
            try {
                // Rows are applied in the order returned, so if a pgn occurs twice the later row
                // overwrites the earlier one.
                dt = await CalrirenDB.DtAsync("SELECT pgn, setx FROM pgset");
            }
            catch {
                // On a failed query the defaults stay in place and the sentinel write-backs at the
                // end are skipped.
                return;
            }
            foreach (DataRow row in dt.Rows) {
                var key = Calriren.CalrirenNull(row["pgn"]);
                var v = Calriren.CalrirenNull(row["setx"]);
                switch (key) {
                    case "상품": {
                            // SafeChar returns '\0' past the end, so an empty value leaves
                            // SnameHangul true and the two flags below false; for "ehh 2" it gives
                            // false, true, true and SearchMode from "2".
                            SnameHangul = SafeChar(v, 0) != 'e';
                            KugHangul = SafeChar(v, 1) == 'h';
                            UnitHangul = SafeChar(v, 2) == 'h';
                            // The fourth character is never read; SearchMode stays 1 when the
                            // value is shorter than five characters or the fifth is a space.
                            SearchMode = v.Length < 5 || v[4] == ' ' ? 1 : (int)Calriren.CalrirenVal(v[4].ToString());
                            break;
                        }
                    case "할증":
                        Hck = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "세금계산":
                        // The layout is one digit, a separator, one digit: "3 1" gives Kvat 3 and
                        // Ksan 1, while a blank or missing position keeps 9 or 0.
                        Kvat = v.Length < 1 || v[0] == ' ' ? 9 : (int)Calriren.CalrirenVal(v[0].ToString());
                        Ksan = v.Length < 3 || v[2] == ' ' ? 0 : (int)Calriren.CalrirenVal(v[2].ToString());
                        break;
                    case "현금출납":
                        Hgu = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        // The date is the ten characters from offset 2, after a one-character flag
                        // and a separator; a value of two characters or fewer yields "" and so the
                        // fixed fallback below.
                        Hday = SafeMid(v, 2, 10);
                        if (string.IsNullOrEmpty(Hday)) Hday = "1900-01-01";
                        break;
                    case "판매마진":
                        Mx = (int)Calriren.CalrirenVal(v);
                        break;
                    case "포스설정":
                        Bal = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        // Bal2 is always zeroed here whatever the stored text holds; Bpath takes
                        // everything from offset 2.
                        Bal2 = 0;
                        Bpath = SafeMid(v, 2);
                        break;
                    case "상품할인":
                        Gck = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        // Three characters from offset 2, with "000" when the value ends before
                        // that offset.
                        Gcode = SafeMid(v, 2, 3);
                        if (string.IsNullOrEmpty(Gcode)) Gcode = "000";
                        break;
                    case "라이선키":
                        Key = v;
                        break;
                    case "전표번호":
                        // The first three characters hold the number and offset 4 onward the day,
                        // which matches the "000/day" text that the write-back at the end of
                        // LoadAsync produces.
                        No = (int)Calriren.CalrirenVal(SafeMid(v, 0, 3));
                        XDay = SafeMid(v, 4);
                        if (string.IsNullOrEmpty(XDay)) XDay = DateTime.Today.ToString("yyyy-MM-dd");
                        break;
                    case "D415":
                        D415Ck = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        D415Code = SafeMid(v, 2);
                        break;
                    case "상품찾기":
                        Sck = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "상품단위":
                        Jck = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "인쇄체크":
                        PrtCk = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "작업설명":
                        BgCk = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "입금관리": {
                            // Splits on the two-character "||"; a value without it puts the whole
                            // text in TjCk and leaves TjNo empty.
                            var arr = v.Split(new[] { "||" }, StringSplitOptions.None);
                            TjCk = arr.Length > 0 ? arr[0] : "";
                            TjNo = arr.Length > 1 ? arr[1] : "";
                            break;
                        }
                    case "재고조사":
                        Cho = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "GVAT":
                        GVat = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "상품타이틀": {
                            // Lab is replaced only by non-empty text, and its length follows the
                            // number of '|'-separated parts, which need not be five.
                            if (!string.IsNullOrEmpty(v)) Lab = v.Split('|');
                            break;
                        }
                    case "사업자번호":
                        Ddd = v;
                        break;
                    case "문자메시지":
                        SmsCk = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        // Layout is one flag character, a separator, a three-character code at
                        // offset 2, a separator, then the phone text from offset 6.
                        SmsCode = (int)Calriren.CalrirenVal(SafeMid(v, 2, 3));
                        SmsTel = SafeMid(v, 6);
                        break;
                    case "친환경체크":
                        IdnoCk = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "LOTNO":
                        LotNo = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "업체명":
                        KeyName = v;
                        break;
                    case "할인율":
                        Dck = (int)Calriren.CalrirenVal(SafeMid(v, 0, 1));
                        break;
                    case "전자세금계산서": {
                            // "{tbck}//{tbid}//{tbpwd}//{tbsc}//{tbmoa}"
                            var parts = v.Split(new[] { "//" }, StringSplitOptions.None);
                            // Parts are positional; any missing trailing part falls back to 0 or
                            // "", so a bare "1" sets only TbCk.
                            TbCk = parts.Length > 0 ? (int)Calriren.CalrirenVal(parts[0]) : 0;
                            TbId = parts.Length > 1 ? parts[1] : "";
                            TbPwd = parts.Length > 2 ? parts[2] : "";
                            TbSc = parts.Length > 3 ? parts[3] : "";
                            TbCalriren = parts.Length > 4 ? (int)Calriren.CalrirenVal(parts[4]) : 0;
                            break;
                        }
                }
            }

            // KeyName is still "X.X" only when no row changed it, so replacing it and saving means
            // the next load finds a row.
            if (KeyName == "X.X") { KeyName = "X"; await SetAddAsync("업체명", KeyName); }
            // -99 remains only when no "전표번호" row was decoded; the number is saved zero-padded, so
            // 90 becomes "090/" followed by today's date.
            if (No == -99) { No = 90; XDay = DateTime.Today.ToString("yyyy-MM-dd"); await SetAddAsync("전표번호", $"{No:000}/{XDay}"); }
        }

        /// <summary>
        /// Reads the current value first, inserts when the key has no row and updates only when the
        /// stored text differs, so an unchanged value causes no write; any exception is swallowed
        /// and the caller cannot tell whether the value was saved.
        /// </summary>
        public static async Task SetAddAsync(string pgn, string setx) {
            try {
                var dt = await CalrirenDB.DtAsync("SELECT setx FROM pgset WHERE pgn=@pgn", ("@pgn", pgn));
                if (dt.Rows.Count == 0) await CalrirenDB.ExecuteAsync("INSERT INTO pgset (pgn, setx) VALUES (@pgn, @setx)", ("@pgn", pgn), ("@setx", setx));
                else if (Calriren.CalrirenNull(dt.Rows[0]["setx"]) != setx) await CalrirenDB.ExecuteAsync("UPDATE pgset SET setx=@setx WHERE pgn=@pgn", ("@setx", setx), ("@pgn", pgn));
            }
            catch {
                // 전역 설정 저장 실패는 조용히 무시
            }
        }

        /// <summary>
        /// Repeats the property initializers so that a reload starts from the same state as first
        /// use; KenfFormName and JumuFormName are not set here and keep whatever they hold.
        /// </summary>
        private static void ResetDefaults() {
            SnameHangul = true;
            KugHangul = false;
            UnitHangul = false;
            SearchMode = 1;
            Kvat = 9;
            Ksan = 0;
            Lab = new[] { "납품처명 :", "상품명칭 :", "품  종 :", "규    격 :", "상품코드 :" };
            Ddd = "061";
            Hgu = 1;
            Hday = "1900-01-01";
            Mx = 300;
            Bal = 0;
            Bal2 = 0;
            Bpath = "";
            Gck = 0;
            Gcode = "000";
            Key = "9007-000";
            KeyName = "X.X";
            No = -99;
            XDay = DateTime.Today.ToString("yyyy-MM-dd");
            SmsCk = 0;
            SmsCode = 0;
            SmsTel = "";
            D415Ck = 0;
            D415Code = "";
            Sck = 0;
            Jck = 1;
            Dck = 0;
            Hck = 0;
            PrtCk = 0;
            IdnoCk = 0;
            BgCk = 0;
            TjCk = "";
            TjNo = "";
            Cho = 0;
            LotNo = 0;
            GVat = 0;
            TbCk = 0;
            TbId = "";
            TbPwd = "";
            TbSc = "";
            TbCalriren = 0;
        }

        /// <summary>
        /// Returns '\0' for an index past the end, which no stored flag character matches.
        /// </summary>
        private static char SafeChar(string s, int index) {
            return index < s.Length ? s[index] : '\0';
        }

        /// <summary>
        /// start0 is zero-based and a negative len means to the end; the length is clipped, so
        /// SafeMid("1 abc", 2, 10) returns "abc" and any start at or past the end returns "".
        /// </summary>
        private static string SafeMid(string s, int start0, int len = -1) {
            if (start0 >= s.Length) return "";
            if (len < 0) return s.Substring(start0);
            return s.Substring(start0, Math.Min(len, s.Length - start0));
        }

        // ----- 편의 프로퍼티 -----
        public static bool SnameHangul { get; set; } = true;
        public static bool KugHangul { get; set; } = false;
        public static bool UnitHangul { get; set; } = false;
        public static int SearchMode { get; set; } = 1;
        public static int Kvat { get; set; } = 9;
        public static int Ksan { get; set; } = 0;
        /// <summary>
        /// Five labels by default; a stored "상품타이틀" row may leave a different count.
        /// </summary>
        public static string[] Lab { get; set; } = new[] { "납품처명 :", "상품명칭 :", "품  종 :", "규    격 :", "상품코드 :" };
        public static string Ddd { get; set; } = "061";
        public static int Hgu { get; set; } = 1;
        public static string Hday { get; set; } = "1900-01-01";
        public static int Mx { get; set; } = 300;
        public static int Bal { get; set; } = 0;
        /// <summary>
        /// LoadAsync never reads Bal2 from the table and always leaves it at 0.
        /// </summary>
        public static int Bal2 { get; set; } = 0;
        public static string Bpath { get; set; } = "";
        public static int Gck { get; set; } = 0;
        public static string Gcode { get; set; } = "000";
        public static string Key { get; set; } = "9007-000";
        /// <summary>
        /// "X.X" is the marker LoadAsync uses to detect that no "업체명" row was found.
        /// </summary>
        public static string KeyName { get; set; } = "X.X";
        /// <summary>
        /// -99 is the marker LoadAsync uses to detect that no "전표번호" row was found.
        /// </summary>
        public static int No { get; set; } = -99;
        /// <summary>
        /// Evaluated when the class is first initialized, so the date stays fixed until
        /// ResetDefaults or LoadAsync sets it again.
        /// </summary>
        public static string XDay { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
        public static int SmsCk { get; set; } = 0;
        public static int SmsCode { get; set; } = 0;
        public static string SmsTel { get; set; } = "";
        public static int D415Ck { get; set; } = 0;
        public static string D415Code { get; set; } = "";
        public static int Sck { get; set; } = 0;
        public static int Jck { get; set; } = 1;
        public static int Dck { get; set; } = 0;
        public static int Hck { get; set; } = 0;
        public static int PrtCk { get; set; } = 0;
        public static int IdnoCk { get; set; } = 0;
        public static int BgCk { get; set; } = 0;
        public static string TjCk { get; set; } = "";
        public static string TjNo { get; set; } = "";
        public static int Cho { get; set; } = 0;
        public static int LotNo { get; set; } = 0;
        public static int GVat { get; set; } = 0;
        // 견적서/주문서 인쇄양식명
        public static string KenfFormName { get; set; } = "";
        public static string JumuFormName { get; set; } = "";
        // 전자세금계산서 설정 — pgset "전자세금계산서"
        public static int TbCk { get; set; } = 0;
        public static string TbId { get; set; } = "";
        public static string TbPwd { get; set; } = "";
        public static string TbSc { get; set; } = "";
        public static int TbCalriren { get; set; } = 0;
    }
}
