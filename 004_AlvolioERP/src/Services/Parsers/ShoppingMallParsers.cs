/*
 * Turns a marketplace order export into a list of OrderRow records. ShoppingMallParserFactory
 * picks a parser for a ShoppingMall value, and every parser first calls
 * ParserCommon.ReadFirstSheet to load the first sheet as a headerless DataTable. It then walks the
 * rows from a fixed start index and copies cells, addressed by spreadsheet column letters, through
 * Cell, CellDecimal and UnitPrice. CafeParser keeps one record per row with keys taken from the
 * file, while GroupedParserBase numbers consecutive rows sharing an order number and leaves field
 * copying to each subclass's MapRow. A protected file that fails to open surfaces as
 * ExcelPasswordRequiredException, which records whether a password was supplied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;
using Alvolio.ERP.Models;

namespace Alvolio.ERP.Services.Parsers;

/// <summary>
/// Static lookups keyed by ShoppingMall; each switch has a fallback arm, so an unlisted value
/// yields a default instead of throwing.
/// </summary>
public static class ShoppingMallInfo
{
    /// <summary>
    /// Both ShoppingMall.AuctionGmarket members share one code, and any value without an arm
    /// returns 0.
    /// </summary>
    public static int GereCode(ShoppingMall m) => m switch
    {
        ShoppingMall.Cafe24 => 31,
        ShoppingMall.Coupang => 32,
        ShoppingMall.Naver => 33,
        ShoppingMall.Eleven => 34,
        ShoppingMall.AuctionGmarketNew or ShoppingMall.AuctionGmarketShip => 35,
        _ => 0
    };

    public static string DisplayName(ShoppingMall m) => m switch
    {
        ShoppingMall.Cafe24 => "CAFE24",
        ShoppingMall.Coupang => "쿠팡",
        ShoppingMall.Naver => "네이버 스마트스토어",
        ShoppingMall.Eleven => "11번가",
        ShoppingMall.AuctionGmarketNew => "옥션·지마켓 _신규주문",
        ShoppingMall.AuctionGmarketShip => "옥션·지마켓 _발송처리",
        _ => "?"
    };

    /// <summary>
    /// The discard arm covers both AuctionGmarket members as well as any value not listed, so all
    /// of them get the same file name.
    /// </summary>
    public static string DefaultFileName(ShoppingMall m) => m switch
    {
        ShoppingMall.Cafe24 => "CAFE24.csv",
        ShoppingMall.Coupang => "쿠팡엑셀.xlsx",
        ShoppingMall.Naver => "스마트스토어.xlsx",
        ShoppingMall.Eleven => "11번가.xls",
        _ => "옥션지마켓.xls"
    };
}

/// <summary>
/// 파일이 비밀번호로 보호되어 있을 때 던지는 예외.
/// </summary>
public class ExcelPasswordRequiredException : Exception
{
    /// <summary>비밀번호 없이 시도했으면 false, 틀린 비밀번호로 시도했으면 true</summary>
    public bool WasAttempted { get; }
    /// <summary>
    /// The flag picks the message: false means no password was given, and true means the given one
    /// was rejected.
    /// </summary>
    public ExcelPasswordRequiredException(bool wasAttempted)
        : base(wasAttempted ? "비밀번호가 일치하지 않습니다." : "비밀번호가 필요합니다.")
    {
        WasAttempted = wasAttempted;
    }
}

/// <summary>
/// Shared helpers used by every parser; row and column arguments are 0-based indexes into the table
/// that ReadFirstSheet returns.
/// </summary>
internal static class ParserCommon
{
    /// <summary>첫 번째 시트를 DataTable로 읽기 (CSV/XLS/XLSX 공통, 헤더 없이).
    /// password가 주어지면 보호 파일(xls/xlsx)을 해독한다(메모리상).</summary>
    public static DataTable ReadFirstSheet(string filePath, string? password = null)
    {
        // Registering the code-pages provider makes legacy encodings such as EUC-KR available to
        // Encoding.GetEncoding and to ExcelDataReader; it runs on every call, before any reader is
        // created.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // FileShare.ReadWrite: Excel에서 파일이 열려 있어도(변환 시 미리보기 등) 읽을 수 있게 공유 읽기 허용
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        IExcelDataReader reader;
        // Only the extension decides the reader, compared case-insensitively; any extension other
        // than .csv goes to CreateReader, which detects xls or xlsx itself.
        if (Path.GetExtension(filePath).ToLowerInvariant() == ".csv")
        {
            // EUC-KR is the fallback encoding for CSV text, and the separator is picked from the
            // four listed characters.
            var cfg = new ExcelReaderConfiguration
            {
                FallbackEncoding = System.Text.Encoding.GetEncoding("EUC-KR"),
                AutodetectSeparators = new[] { ',', ';', '\t', '|' },
                LeaveOpen = false
            };
            reader = ExcelReaderFactory.CreateCsvReader(stream, cfg);
        }
        else
        {
            // An empty password is turned into null, so an empty string is treated the same as no
            // password.
            var cfg = new ExcelReaderConfiguration
            {
                Password = string.IsNullOrEmpty(password) ? null : password,
            };
            try
            {
                reader = ExcelReaderFactory.CreateReader(stream, cfg);
            }
            catch (ExcelDataReader.Exceptions.InvalidPasswordException)
            {
                // Only the library's invalid-password exception is translated; other open failures
                // propagate unchanged.
                throw new ExcelPasswordRequiredException(wasAttempted: !string.IsNullOrEmpty(password));
            }
        }
        using (reader)
        {
            // UseHeaderRow is false, so row 0 holds the header text as ordinary data; this is why
            // every parser starts at index 1 or 2.
            var ds = reader.AsDataSet(new ExcelDataSetConfiguration
            {
                ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = false }
            });
            // A file with no sheets gives an empty table, so every parse loop runs zero times and
            // returns an empty list.
            return ds.Tables.Count == 0 ? new DataTable() : ds.Tables[0];
        }
    }

    /// <summary>셀 값을 문자열로 (null → "")</summary>
    public static string Cell(DataTable dt, int row, int col)
    {
        // Out-of-range rows or columns read as an empty string rather than throwing, so a short
        // row simply yields blank fields.
        if (row >= dt.Rows.Count || col >= dt.Columns.Count) return "";
        var v = dt.Rows[row][col];
        if (v == null || v == DBNull.Value) return "";
        // Date cells are formatted as "yyyy-MM-dd HH:mm", so the first four characters are the
        // year, which AuctionGmarketNewParser relies on.
        if (v is DateTime dtv) return dtv.ToString("yyyy-MM-dd HH:mm");
        return v.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// The numeric value is whatever Calriren.CalrirenVal returns for the trimmed cell text.
    /// </summary>
    public static decimal CellDecimal(DataTable dt, int row, int col) => Calriren.CalrirenVal(Cell(dt, row, col));

    /// <summary>단가 = 합계 ÷ 수량 (0이면 0)</summary>
    public static decimal UnitPrice(DataTable dt, int row, int totalCol, int qtyCol)
    {
        decimal q = CellDecimal(dt, row, qtyCol);
        // A zero quantity returns 0 instead of dividing by zero.
        if (q == 0) return 0;
        // The result is rounded to whole units with Math.Round's default banker's rounding: a
        // total of 25000 over 3 gives 8333.33, which becomes 8333, and 5 over 2 gives 2.5, which
        // becomes 2.
        return Math.Round(CellDecimal(dt, row, totalCol) / q, 0);
    }

    /// <summary>엑셀 열 문자 → 0기반 인덱스</summary>
    public static int ColIndex(string col)
    {
        col = col.ToUpperInvariant();
        int n = 0;
        // Letters accumulate in base 26 with A=1, and the loop stops at the first non-letter. For
        // "AB", A gives 1 and then 1*26+2 gives 28, so the method returns 27. "C" returns 2.
        foreach (var ch in col) { if (ch < 'A' || ch > 'Z') break; n = n * 26 + (ch - 'A' + 1); }
        // An empty string returns -1.
        return n - 1;
    }
}

/// <summary>카페24 — CSV, 행당 1건</summary>
public class CafeParser : IShoppingMallParser
{
    public ShoppingMall Mall => ShoppingMall.Cafe24;

    /// <summary>
    /// Row 0 is the header row. Column D decides whether a row is data, and Okey is copied from
    /// column B rather than generated.
    /// </summary>
    public List<OrderRow> Parse(string filePath, string? password = null)
    {
        var dt = ParserCommon.ReadFirstSheet(filePath, password);
        var list = new List<OrderRow>();
        // emptyRows counts consecutive blank rows and seq numbers only the rows that are kept.
        int emptyRows = 0, seq = 0;

        for (int n = 1; n < dt.Rows.Count; n++)
        {
            // A blank D cell skips the row without ending the scan.
            if (string.IsNullOrWhiteSpace(ParserCommon.Cell(dt, n, ParserCommon.ColIndex("D"))))
            {
                // The sixth consecutive blank D row ends the scan, so gaps of up to five blank
                // rows are tolerated.
                if (++emptyRows > 5) break;
                continue;
            }
            emptyRows = 0;
            seq++;

            var r = new OrderRow
            {
                No = seq,
                Selected = true,
                Xkey = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("A")),
                Okey = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("B")),
                OrderState = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("C")),
                Jname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("I")),
                Su = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("R")),
                Tg = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("S")),
                OrderProductName = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("J")),
                OrderProductSpec = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("M")),
                Jdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("D")),
                Kdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("E")),
                PayKind = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("F")),
                PayMethod = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("G")),
                PayCompany = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("H")),
                Jtel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("K")),
                MallCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Q")),
                ShipInfo = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("T")),
                ShipFee = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("U")),
                BuyAmt = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("W")),
                TotalAmt = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("X")),
                ShipKind = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Y")),
                Bname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Z")),
                Bjuso = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AB")),
                Btel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AC")),
                Bmsg = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AD")),
                Bno = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AE")),
            };
            // SelfCode: O열 없으면 N열 사용
            string oCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("O"));
            // SelfCode takes column N when column O's numeric value is zero, and otherwise keeps
            // O's text exactly as shown.
            r.SelfCode = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("O")) == 0
                ? ParserCommon.Cell(dt, n, ParserCommon.ColIndex("N")) : oCode;

            // Bzip: AA 숫자면 5자리 패딩
            decimal zipVal = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("AA"));
            // A positive numeric zip is zero-padded to five digits, so 4524 becomes "04524".
            // Otherwise the raw text of AA is kept.
            r.Bzip = zipVal > 0 ? zipVal.ToString("00000") : ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AA"));

            list.Add(r);
        }
        return list;
    }
}

/// <summary>
/// 동일주문번호 그룹핑 파서 기본 (쿠팡/네이버/11번가/옥션/지마켓).
/// 새 플랫폼은 이 클래스를 상속해 MapRow만 구현하면 파서 완성.
/// </summary>
internal abstract class GroupedParserBase : IShoppingMallParser
{
    public abstract ShoppingMall Mall { get; }

    /// <summary>주문번호 열 문자 (예: "C")</summary>
    protected abstract string XkeyColumn { get; }

    /// <summary>1행씩 OrderRow 필드를 채운다. xkey로 그룹핑.</summary>
    protected abstract void MapRow(DataTable dt, int n, OrderRow r);

    /// <summary>데이터 시작 행 (기본 1=2행, 네이버·11번가는 2)</summary>
    protected virtual int StartRowIndex => 1;

    /// <summary>
    /// The first blank order-number cell ends the scan. Okey is the order number plus a two-digit
    /// counter for its line within that order.
    /// </summary>
    public virtual List<OrderRow> Parse(string filePath, string? password = null)
    {
        var dt = ParserCommon.ReadFirstSheet(filePath, password);
        var list = new List<OrderRow>();
        string curXkey = "";
        int grpCount = 0, seq = 0;
        // The column letter is resolved once, before the loop.
        int xkeyCol = ParserCommon.ColIndex(XkeyColumn);

        for (int n = StartRowIndex; n < dt.Rows.Count; n++)
        {
            string xkey = ParserCommon.Cell(dt, n, xkeyCol);
            if (string.IsNullOrWhiteSpace(xkey)) break;

            // The counter only continues across adjacent rows. For keys 1001, 1001, 1002 the Okeys
            // are 1001-01, 1001-02 and 1002-01, and a key that reappears after a different key
            // starts again at 01.
            if (xkey == curXkey) grpCount++;
            else { curXkey = xkey; grpCount = 1; }
            seq++;

            var r = new OrderRow
            {
                No = seq,
                Selected = true,
                Xkey = curXkey,
                Okey = $"{curXkey}-{grpCount:00}",
            };
            // MapRow runs after Xkey and Okey are set, so a subclass could overwrite them.
            MapRow(dt, n, r);
            list.Add(r);
        }
        return list;
    }
}

/// <summary>쿠팡</summary>
internal class CoupangParser : GroupedParserBase
{
    public override ShoppingMall Mall => ShoppingMall.Coupang;
    protected override string XkeyColumn => "C";

    /// <summary>
    /// Tg is copied straight from column X instead of being derived through UnitPrice, and column O
    /// fills both MallCode and Ogu3.
    /// </summary>
    protected override void MapRow(DataTable dt, int n, OrderRow r)
    {
        r.Jname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Y"));
        r.Su = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("W"));
        r.Tg = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("X"));
        r.OrderProductName = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("K"));
        r.OrderProductSpec = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("L"));
        r.Jdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("J"));
        r.Jtel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Z"));
        r.SelfCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Q"));
        r.MallCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("O"));
        r.Bname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AA"));
        r.Bzip = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AC"));
        r.Bjuso = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AD"));
        r.Btel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AB"));
        r.Bmsg = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AE"));
        r.Bno = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("E"));
        r.Ogu1 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("B"));
        r.Ogu2 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("F"));
        r.Ogu3 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("O"));
        // The shipping fee is the sum of columns U and V.
        r.ShipFee = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("U"))
                  + ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("V"));
    }
}

/// <summary>네이버 스마트스토어</summary>
internal class NaverParser : GroupedParserBase
{
    public override ShoppingMall Mall => ShoppingMall.Naver;
    protected override string XkeyColumn => "M";
    /// <summary>
    /// Rows 0 and 1 are both skipped.
    /// </summary>
    protected override int StartRowIndex => 2;  // 2행 헤더 → 3행(인덱스2)부터

    protected override void MapRow(DataTable dt, int n, OrderRow r)
    {
        r.OrderState = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("T"));
        r.Jname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("C"));
        r.Su = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("F"));
        // Unit price is the column AE total divided by the column F quantity.
        r.Tg = ParserCommon.UnitPrice(dt, n, ParserCommon.ColIndex("AE"), ParserCommon.ColIndex("F"));
        r.OrderProductName = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("D"));
        r.OrderProductSpec = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("E"));
        r.Jdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("A"));
        r.Kdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("W"));
        r.PayMethod = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AY"));
        r.Jtel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AR"));
        string aiCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AM"));
        // SelfCode takes column Z when column AM's numeric value is zero, and otherwise keeps AM's
        // text.
        r.SelfCode = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("AM")) == 0
                   ? ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Z")) : aiCode;
        r.MallCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("X"));
        r.ShipInfo = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("G"));
        r.ShipFee = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("J"));
        // Column T fills both OrderState and ShipKind.
        r.ShipKind = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("T"));
        r.Bname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("B"));
        r.Bzip = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AS"));
        r.Bjuso = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AT"));
        r.Btel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AP"));
        r.Bmsg = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AW"));
        r.Bno = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("L"));
        r.Ogu1 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Q"));
    }
}

/// <summary>11번가</summary>
internal class ElevenParser : GroupedParserBase
{
    public override ShoppingMall Mall => ShoppingMall.Eleven;
    protected override string XkeyColumn => "C";
    protected override int StartRowIndex => 2;  // 2행 헤더 → 3행(인덱스2)부터

    protected override void MapRow(DataTable dt, int n, OrderRow r)
    {
        r.OrderState = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("B"));
        r.Jname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AJ"));
        r.Su = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("K"));
        r.Tg = ParserCommon.UnitPrice(dt, n, ParserCommon.ColIndex("L"), ParserCommon.ColIndex("K"));
        r.OrderProductName = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("G"));
        r.OrderProductSpec = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("H"));
        r.Jdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AW"));
        r.Kdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("E"));
        // Column AC fills both Jtel and Btel.
        r.Jtel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AC"));
        string aiCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AN"));
        // SelfCode takes column BX when column AN's numeric value is zero.
        r.SelfCode = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("AN")) == 0
                   ? ParserCommon.Cell(dt, n, ParserCommon.ColIndex("BX")) : aiCode;
        r.MallCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AM"));
        r.Bname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("M"));
        r.Bzip = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AE"));
        r.Bjuso = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AF"));
        r.Btel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AC"));
        r.Bmsg = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AG"));
        r.Bno = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("P"));
        r.Ogu1 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("F"));
    }
}

/// <summary>옥션·지마켓 신규주문</summary>
internal class AuctionGmarketNewParser : GroupedParserBase
{
    public override ShoppingMall Mall => ShoppingMall.AuctionGmarketNew;
    protected override string XkeyColumn => "C";

    /// <summary>
    /// Replaces the grouping loop. Each row becomes its own record, Okey is the raw order number
    /// from column C, and Xkey is a year-prefixed key.
    /// </summary>
    public override List<OrderRow> Parse(string filePath, string? password = null)
    {
        var dt = ParserCommon.ReadFirstSheet(filePath, password);
        var list = new List<OrderRow>();
        int seq = 0;
        int cCol = ParserCommon.ColIndex("C");
        int bCol = ParserCommon.ColIndex("B");
        int tsCol = ParserCommon.ColIndex("AS");

        for (int n = StartRowIndex; n < dt.Rows.Count; n++)
        {
            string xkeyRaw = ParserCommon.Cell(dt, n, cCol);
            if (string.IsNullOrWhiteSpace(xkeyRaw)) break;

            string bDate = ParserCommon.Cell(dt, n, bCol);
            // The year is the first four characters of column B; if that cell is shorter than four
            // characters, the current year is used.
            string year = bDate.Length >= 4 ? bDate[..4] : DateTime.Today.Year.ToString();
            string ts = ParserCommon.Cell(dt, n, tsCol);
            // When column AS is non-empty it supplies the key, otherwise column C does; either way
            // the year and a hyphen are prefixed.
            string xkey = !string.IsNullOrEmpty(ts) ? year + "-" + ts : year + "-" + xkeyRaw;

            // 옥션·지마켓은 okey 그룹 개념 단순화 — 행마다 독립
            seq++;
            var r = new OrderRow
            {
                No = seq,
                Selected = true,
                Xkey = xkey,
                Okey = xkeyRaw,
            };
            MapRow(dt, n, r);
            list.Add(r);
        }
        return list;
    }

    /// <summary>
    /// Unit price is the column Z total over the column R quantity, and SelfCode takes column AB
    /// when AA's numeric value is zero.
    /// </summary>
    protected override void MapRow(DataTable dt, int n, OrderRow r)
    {
        r.Jname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("D"));
        r.Su = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("R"));
        r.Tg = ParserCommon.UnitPrice(dt, n, ParserCommon.ColIndex("Z"), ParserCommon.ColIndex("R"));
        r.OrderProductName = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("G"));
        r.OrderProductSpec = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("S"));
        r.Jdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("B"));
        r.Kdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AT"));
        r.Jtel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AC"));
        string aiCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AA"));
        r.SelfCode = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("AA")) == 0
                   ? ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AB")) : aiCode;
        r.MallCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("F"));
        r.Bname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("H"));
        r.Bzip = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AI"));
        r.Bjuso = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AJ"));
        r.Btel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AE"));
        r.Ogu3 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("A"));
    }
}

/// <summary>옥션·지마켓 발송처리</summary>
internal class AuctionGmarketShipParser : GroupedParserBase
{
    public override ShoppingMall Mall => ShoppingMall.AuctionGmarketShip;
    /// <summary>
    /// Uses the base grouping loop with order numbers from column B, starting at row index 1.
    /// </summary>
    protected override string XkeyColumn => "B";

    /// <summary>
    /// Unit price is the column Y total over the column Q quantity, and SelfCode takes column Z
    /// when AA's numeric value is zero.
    /// </summary>
    protected override void MapRow(DataTable dt, int n, OrderRow r)
    {
        r.Jname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("L"));
        r.Su = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("Q"));
        r.Tg = ParserCommon.UnitPrice(dt, n, ParserCommon.ColIndex("Y"), ParserCommon.ColIndex("Q"));
        r.OrderProductName = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("E"));
        r.OrderProductSpec = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("R"));
        r.Jdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AU"));
        r.Kdate = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AT"));
        r.Jtel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AO"));
        string aiCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AA"));
        r.SelfCode = ParserCommon.CellDecimal(dt, n, ParserCommon.ColIndex("AA")) == 0
                   ? ParserCommon.Cell(dt, n, ParserCommon.ColIndex("Z")) : aiCode;
        r.MallCode = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("D"));
        r.Bname = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("K"));
        r.Bzip = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AE"));
        r.Bjuso = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AF"));
        r.Btel = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AB"));
        r.Bmsg = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("AG"));
        r.Ogu3 = ParserCommon.Cell(dt, n, ParserCommon.ColIndex("A"));
    }
}

/// <summary>
/// 몰별 파서 팩토리.
/// </summary>
public static class ShoppingMallParserFactory
{
    /// <summary>
    /// Returns a new parser instance on every call; a value without an arm throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static IShoppingMallParser Create(ShoppingMall mall) => mall switch
    {
        ShoppingMall.Cafe24 => new CafeParser(),
        ShoppingMall.Coupang => new CoupangParser(),
        ShoppingMall.Naver => new NaverParser(),
        ShoppingMall.Eleven => new ElevenParser(),
        ShoppingMall.AuctionGmarketNew => new AuctionGmarketNewParser(),
        ShoppingMall.AuctionGmarketShip => new AuctionGmarketShipParser(),
        _ => throw new ArgumentOutOfRangeException(nameof(mall))
    };
}
