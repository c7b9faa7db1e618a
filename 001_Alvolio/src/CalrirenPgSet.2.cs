/*
 * Holds program-wide settings as static properties and fills them from the key/value table pgset.
 * In that table each row's pgn names a setting group, and its setx packs the values as
 * fixed-position characters or delimited fields. LoadAsync first restores the defaults through
 * ResetDefaults, then walks every row and decodes each known key, so a group absent from the table
 * keeps its default and unknown keys are ignored. It then reads the company name from prtset and,
 * if the load succeeded and sentinel values survived, writes starter rows back through
 * SetAddAsync. Errors are swallowed throughout, so a failed load leaves defaults or a partial mix
 * in place.
 */
using System;
using System.Data;
using System.Threading.Tasks;

namespace Alvolio;

/// <summary>
/// 프로그램설정 (pgset 테이블 로드/저장) — ADO → MySQL 버전
/// </summary>
public static class CalrirenPgSet
{
    // ─── 프로퍼티 ───────────────────────────────────────────────────────
    public static bool   SnameHangul   { get; set; } = true;
    public static bool   KugHangul     { get; set; } = false;
    public static bool   UnitHangul    { get; set; } = false;
    public static int    SearchMode    { get; set; } = 1;
    public static int    Kvat          { get; set; } = 9;
    public static int    Ksan          { get; set; } = 0;
    /// <summary>
    /// Five caption strings by default; a 상품타이틀 row replaces the array with however many
    /// '|'-separated pieces it holds.
    /// </summary>
    public static string[] Lab        { get; set; } = ["납품처명 :", "상품명칭 :", "품  종 :", "규    격 :", "상품코드 :"];
    public static string Ddd           { get; set; } = "061";
    public static int    Hgu           { get; set; } = 1;
    public static string Hday          { get; set; } = "1900-01-01";
    public static int    Mx            { get; set; } = 300;
    public static int    Bal           { get; set; } = 0;
    public static int    Bal2          { get; set; } = 0;
    public static string Bpath         { get; set; } = "";
    public static int    Gck           { get; set; } = 0;
    public static string Gcode         { get; set; } = "000";
    public static string Key           { get; set; } = "9007-000";
    /// <summary>
    /// X.X is a sentinel: if it is still present after a successful load, LoadAsync replaces it
    /// with X and saves that row.
    /// </summary>
    public static string KeyName       { get; set; } = "X.X";
    /// <summary>
    /// -99 is a sentinel meaning the load never set a slip number; LoadAsync then seeds 90 and
    /// saves it.
    /// </summary>
    public static int    No            { get; set; } = -99;
    /// <summary>
    /// Evaluated once when the type initializes; ResetDefaults recomputes it from the current day
    /// on every load.
    /// </summary>
    public static string XDay          { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
    public static int    SmsCk         { get; set; } = 0;
    public static int    SmsCode       { get; set; } = 0;
    public static string SmsTel        { get; set; } = "";
    public static int    D415Ck        { get; set; } = 0;
    public static string D415Code      { get; set; } = "";
    public static int    Sck           { get; set; } = 0;
    public static int    Jck           { get; set; } = 1;
    public static int    Dck           { get; set; } = 0;
    public static int    Hck           { get; set; } = 0;
    public static int    PrtCk         { get; set; } = 0;
    public static int    IdnoCk        { get; set; } = 0;
    public static int    BgCk          { get; set; } = 0;
    public static string TjCk          { get; set; } = "";
    public static string TjNo          { get; set; } = "";
    public static int    Cho           { get; set; } = 0;
    public static int    LotNo         { get; set; } = 0;
    public static int    GVat          { get; set; } = 0;
    /// <summary>
    /// Neither ResetDefaults nor LoadAsync touches these two, so they keep whatever other code
    /// assigns.
    /// </summary>
    public static string KenfFormName  { get; set; } = "";
    public static string JumuFormName  { get; set; } = "";
    public static int    TbCk          { get; set; } = 0;
    public static string TbId          { get; set; } = "";
    public static string TbPwd         { get; set; } = "";
    public static string TbSc          { get; set; } = "";
    public static int    TbCalriren         { get; set; } = 0;
    public static int    TbTrus        { get; set; } = 0;
    public static string CompanyName   { get; set; } = "";
    // 이메일 설정
    public static string EmailHost { get; set; } = "smtp.daum.net";
    public static int    EmailPort { get; set; } = 465;
    public static string EmailFrom { get; set; } = "";   // 보내는사람 메일
    public static string EmailUser { get; set; } = "";   // SMTP 로그인 ID
    public static string EmailPwd  { get; set; } = "";   // DB에는 암호문, 메모리엔 평문
    public static int    EmailSsl  { get; set; } = 1;    // 1=암묵TLS, 2=STARTTLS

    // ─── 로드 ────────────────────────────────────────────────────────────

    public static async Task LoadAsync()
    {
        // 기본값
        ResetDefaults();
        // loaded turns true only if the whole pgset read and decode finishes without an exception;
        // it gates the sentinel write-backs below, so a failed read never seeds rows.
        bool loaded = false;

        try
        {
            // Rows are applied in the order returned, so if a pgn appears twice the later row
            // wins.
            DataTable dt = await CalrirenDB.DtAsync("SELECT pgn, setx FROM pgset");
            foreach (DataRow dr in dt.Rows)
            {
                string pgn  = Calriren.CalrirenNull(dr["pgn"]);
                string setx = Calriren.CalrirenNull(dr["setx"]);

                // Positions below are zero-based indexes into setx; a one-digit flag sits at index
                // 0, and most layouts leave index 1 as a separator before the next field.
                switch (pgn)
                {
                    case "상품":
                        // SafeChar returns '\0' past the end, so a short setx leaves SnameHangul
                        // true and the other two flags false. Example: setx "hhh 3" gives true,
                        // true, true and SearchMode 3; index 3 is never read.
                        SnameHangul = SafeChar(setx, 0) != 'e';
                        KugHangul   = SafeChar(setx, 1) == 'h';
                        UnitHangul  = SafeChar(setx, 2) == 'h';
                        // Index 4 missing or blank falls back to 1.
                        SearchMode  = setx.Length < 5 || setx[4] == ' ' ? 1
                                      : (int)Calriren.CalrirenVal(setx[4].ToString());
                        break;
                    case "할증":
                        Hck = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "세금계산":
                        // Kvat comes from index 0 and Ksan from index 2; a blank or missing
                        // character keeps the defaults 9 and 0.
                        Kvat = setx.Length < 1 || setx[0] == ' ' ? 9 : (int)Calriren.CalrirenVal(setx[0].ToString());
                        Ksan = setx.Length < 3 || setx[2] == ' ' ? 0 : (int)Calriren.CalrirenVal(setx[2].ToString());
                        break;
                    case "현금출납":
                        Hgu  = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        // Hday is the ten characters starting at index 2, clamped by SafeMid if
                        // setx is shorter; an empty slice restores 1900-01-01.
                        Hday = SafeMid(setx, 2, 10); if (string.IsNullOrEmpty(Hday)) Hday = "1900-01-01";
                        break;
                    case "판매마진":
                        // The whole setx is parsed as one number, unlike the single-character
                        // flags elsewhere.
                        Mx = (int)Calriren.CalrirenVal(setx);
                        break;
                    case "포스설정":
                        Bal  = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        // Bal2 is forced to 0 rather than read from setx; Bpath is everything from
                        // index 2 onward.
                        Bal2 = 0;
                        Bpath = SafeMid(setx, 2);
                        break;
                    case "상품할인":
                        Gck  = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        // Gcode is the three characters at indexes 2–4, e.g. setx "1 025" gives
                        // Gck 1 and Gcode "025"; an empty slice restores "000".
                        Gcode = SafeMid(setx, 2, 3); if (string.IsNullOrEmpty(Gcode)) Gcode = "000";
                        break;
                    case "라이선키":
                        Key  = setx;
                        break;
                    case "전표번호":
                        // The layout matches what LoadAsync writes below: three digits, a
                        // separator at index 3, then the day from index 4. Example: "090/"
                        // followed by a day gives No 90. Only three characters are read, so the
                        // counter field holds 0 to 999.
                        No   = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 3));
                        XDay = SafeMid(setx, 4); if (string.IsNullOrEmpty(XDay)) XDay = DateTime.Today.ToString("yyyy-MM-dd");
                        break;
                    case "D415":
                        D415Ck   = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        D415Code = SafeMid(setx, 2);
                        break;
                    case "상품찾기":
                        Sck   = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "상품단위":
                        Jck   = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "인쇄체크":
                        PrtCk = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "작업설명":
                        BgCk  = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "입금관리":
                        // Split always returns at least one piece; pieces after the second are
                        // ignored, and both values stay as text.
                        var tjArr   = setx.Split(new[] { "||" }, StringSplitOptions.None);
                        TjCk = tjArr.Length > 0 ? tjArr[0]    : "";
                        TjNo = tjArr.Length > 1 ? tjArr[1]    : "";
                        break;
                    case "재고조사":
                        Cho   = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "GVAT":
                        GVat  = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "상품타이틀":
                        // An empty setx keeps the default captions.
                        if (!string.IsNullOrEmpty(setx)) Lab = setx.Split('|');
                        break;
                    case "사업자번호":
                        // Ddd takes the whole setx unchanged.
                        Ddd   = setx;
                        break;
                    case "문자메시지":
                        SmsCk   = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        // SmsCode is indexes 2–4 and SmsTel runs from index 6 to the end, so index
                        // 5 acts as a separator.
                        SmsCode = (int)Calriren.CalrirenVal(SafeMid(setx, 2, 3));
                        SmsTel  = SafeMid(setx, 6);
                        break;
                    case "친환경체크":
                        IdnoCk  = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "LOTNO":
                        LotNo = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "이메일PW":
                        // An empty stored value stays empty, and any exception from Decrypt blanks
                        // the password instead of aborting the whole load.
                        try { EmailPwd = string.IsNullOrEmpty(setx) ? "" : Calriren.Decrypt(setx); }
                        catch { EmailPwd = ""; }
                        break;

                    case "업체명":
                        KeyName = setx;
                        break;
                    case "할인율":
                        Dck = (int)Calriren.CalrirenVal(SafeMid(setx, 0, 1));
                        break;
                    case "이메일":
                        // Fields are separated by "//" in the order host, port, from, user, ssl.
                        // Example: "h//587//f//u//2" gives port 587 and EmailSsl 2. A blank host
                        // falls back to the default host, and missing trailing fields take their
                        // defaults.
                        var mailArr = setx.Split(new[] { "//" }, StringSplitOptions.None);
                        EmailHost = mailArr.Length > 0 && mailArr[0].Trim() != "" ? mailArr[0].Trim() : "smtp.daum.net";
                        EmailPort = mailArr.Length > 1 ? (int)Calriren.CalrirenVal(mailArr[1]) : 465;
                        EmailFrom = mailArr.Length > 2 ? mailArr[2].Trim() : "";
                        EmailUser = mailArr.Length > 3 ? mailArr[3].Trim() : "";
                        EmailSsl  = mailArr.Length > 4 ? (int)Calriren.CalrirenVal(mailArr[4]) : 1;
                        break;
                    case "전자세금계산서":
                        // Six "//"-separated fields in order: flag, id, password, TbSc, TbCalriren
                        // and TbTrus; missing trailing fields become 0 or empty, and unlike the
                        // 이메일 group the text fields are not trimmed.
                        var tbArr = setx.Split(new[] { "//" }, StringSplitOptions.None);
                        TbCk   = tbArr.Length > 0 ? (int)Calriren.CalrirenVal(tbArr[0]) : 0;
                        TbId   = tbArr.Length > 1 ? tbArr[1] : "";
                        TbPwd  = tbArr.Length > 2 ? tbArr[2] : "";
                        TbSc   = tbArr.Length > 3 ? tbArr[3] : "";
                        TbCalriren  = tbArr.Length > 4 ? (int)Calriren.CalrirenVal(tbArr[4]) : 0;
                        TbTrus = tbArr.Length > 5 ? (int)Calriren.CalrirenVal(tbArr[5]) : 0;
                        break;
                }
            }
            loaded = true;
        }
        catch { }

        // 자신의 상호명
        try
        {
            // Looks up the supplier row with com=0 and nn=0, splits its setx on "||" and takes the
            // trimmed second piece as the company name; a missing row, a single piece or any
            // exception leaves CompanyName empty.
            var dtElec = await CalrirenDB.DtAsync(
                "SELECT setx FROM prtset WHERE pgn='전자세금공급자' AND com=0 AND nn=0");
            if (dtElec.Rows.Count > 0)
            {
                var p = Calriren.CalrirenNull(dtElec.Rows[0]["setx"]).Split(new[] { "||" }, StringSplitOptions.None);
                CompanyName = p.Length > 1 ? p[1].Trim() : "";
            }
            else CompanyName = "";
        }
        catch { CompanyName = ""; }

        // 기본값 저장
        if (loaded && KeyName == "X.X")
        {
            // The value written here differs from the sentinel, so later loads skip this branch.
            KeyName = "X";
            await SetAddAsync("업체명", KeyName);
        }
        if (loaded && No == -99)
        {
            // Seeds the counter with 90 and today, saved as "090/" plus the yyyy-MM-dd day, the
            // same layout the 전표번호 case parses.
            No = 90;
            XDay = DateTime.Today.ToString("yyyy-MM-dd");
            await SetAddAsync("전표번호", $"{No:000}/{XDay}");
        }
    }

    /// <summary>pgset 행 UPSERT (없으면 INSERT, 다르면 UPDATE)</summary>
    public static async Task SetAddAsync(string pgn, string setx)
    {
        // Reads the current value first so an unchanged setting causes no write; any exception is
        // swallowed, so callers get no signal that the save failed.
        try
        {
            DataTable dt = await CalrirenDB.DtAsync(
                "SELECT setx FROM pgset WHERE pgn=@pgn", ("@pgn", pgn));
            // No row yet: insert and stop.
            if (dt.Rows.Count == 0)
            {
                await CalrirenDB.ExecuteAsync(
                    "INSERT INTO pgset (pgn, setx) VALUES (@pgn, @setx)", ("@pgn", pgn), ("@setx", setx));
                return;
            }
            string cur = Calriren.CalrirenNull(dt.Rows[0]["setx"]);
            // Only the first matching row is compared, but the UPDATE rewrites every row with this
            // pgn.
            if (cur != setx)
                await CalrirenDB.ExecuteAsync(
                    "UPDATE pgset SET setx=@setx WHERE pgn=@pgn", ("@setx", setx), ("@pgn", pgn));
        }
        catch { }
    }

    // ─── 헬퍼 ──────────────────────────────────────────────────────────

    private static void ResetDefaults()
    {
        // Mirrors the property initializers so each reload starts from the same state; a default
        // changed in one place has to be changed in the other.
        SnameHangul  = true;
        KugHangul    = false;
        UnitHangul   = false;
        SearchMode   = 1;
        Kvat         = 9;
        Ksan         = 0;
        Lab          = ["납품처명 :", "상품명칭 :", "품  종 :", "규    격 :", "상품코드 :"];
        Ddd          = "061";
        Hgu          = 1;
        Hday         = "1900-01-01";
        Mx           = 300;
        Bal          = 0;
        Bal2         = 0;
        Bpath        = "";
        Gck          = 0;
        Gcode        = "000";
        Key          = "9007-000";
        KeyName      = "X.X";
        No           = -99;
        XDay         = DateTime.Today.ToString("yyyy-MM-dd");
        SmsCk        = 0;
        SmsCode      = 0;
        SmsTel       = "";
        D415Ck       = 0;
        D415Code     = "";
        Sck          = 0;
        Jck          = 1;
        Dck          = 0;
        Hck          = 0;
        PrtCk        = 0;
        IdnoCk       = 0;
        BgCk         = 0;
        TjCk         = "";
        TjNo         = "";
        Cho          = 0;
        LotNo        = 0;
        GVat         = 0;
        TbCk         = 0;
        TbId         = "";
        TbPwd        = "";
        TbSc         = "";
        TbCalriren        = 0;
        TbTrus       = 0;
        EmailHost    = "smtp.daum.net";
        EmailPort    = 465;
        EmailFrom    = "";
        EmailUser    = "";
        EmailPwd     = "";
        EmailSsl     = 1;
        CompanyName  = "";
    }

    /// <summary>
    /// Returns '\0' for an index past the end, which never equals the letters the callers test for.
    /// </summary>
    private static char SafeChar(string s, int index)
        => index < s.Length ? s[index] : '\0';

    /// <summary>
    /// Substring that tolerates short input: a start past the end gives "", a negative len takes
    /// the rest, and otherwise the length is clamped. Example: SafeMid("1 ab", 2, 3) returns "ab".
    /// </summary>
    private static string SafeMid(string s, int start0, int len = -1)
    {
        if (start0 >= s.Length) return "";
        return len < 0 ? s[start0..] : s.Substring(start0, Math.Min(len, s.Length - start0));
    }
}
