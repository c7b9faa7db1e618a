/*
 * Turns one order key into A4 fixed pages. It loads the order header, then the item lines sorted
 * according to the print form, then one shipping-cost table per product group. It flattens these
 * into a list of logical rows (group header, item, shipping line) that PrintPaginator splits into
 * pages. Each page is drawn on a single Canvas in millimetre coordinates through the PrintDraw
 * helpers: the header block, a ruled item table, the rows and the bottom remarks box. RenderAsync
 * builds a new document, while AppendToDocAsync adds pages to a document the caller already holds.
 * The class keeps no state between calls.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.Windows.WPF.Print;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>주문관리 증빙서류 렌더러.</summary>
public static class OrderManagePrintRenderer
{
    // 열 폭 (mm)
    private static readonly double[] ColWidths = { 12, 36, 36, 10, 15, 24, 24, 33 };
    // 열 머리글
    private static readonly string[] ColHeaders = { "순서","품명","규격","단위","수량","단가","금액","비고" };

    private static readonly double[] StrokeW = { 3, 1, 1 };   // 선 굵기
    private const string FamG = "굴림, Gulim, 맑은 고딕, Malgun Gothic";

    /// <summary>
    /// Every table row is 5 mm. Row li's text sits at Yn + 5 + li*5 + 0.5, so on the first page row
    /// 0 lands at 71 + 5 + 0 + 0.5 = 76.5 mm.
    /// </summary>
    private const double RowH = 5.0;     // mm 한 행 높이

    // 페이지당 표 행 수
    private const int NcGap = 37;   // 첫 페이지
    /// <summary>
    /// The first page gets fewer rows because the order details block takes the space above its
    /// table.
    /// </summary>
    private const int NcEul = 45;   // 나머지 페이지

    // 표 시작 y (mm)
    private const double YnGap = 71.0;   // 첫 페이지
    /// <summary>
    /// The first-page table starts at 71 mm, one millimetre below the 35–70 mm order box. Later
    /// pages start right under the title and page number.
    /// </summary>
    private const double YnEul = 35.0;   // 나머지 페이지

    /// <summary>
    /// Any index outside 0–4, negative values included, falls to the default title.
    /// </summary>
    private static string GetTit(int idx) => idx switch
    {
        0 => "배송 지시서",
        1 => "납    품    서",
        2 => "견    적    서",
        3 => "청    구    서",
        4 => "내    역    서",
        _ => "거 래 명 세 서",
    };

    // ----- 공개 API -----

    public static async Task<FixedDocument> RenderAsync(
        OrderManageViewModel vm,
        int    printForm       = 2,
        int    printTitleIndex = 0,
        double offsetX         = 0,
        double offsetY         = 0)
    {
        var doc = new FixedDocument();
        // Only RenderAsync sets the page size; AppendToDocAsync leaves the size of the caller's
        // document as it is.
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        await RenderCoreAsync(doc, vm.Xkey, printForm, printTitleIndex, offsetX, offsetY);

        return doc;
    }

    /// <summary>
    /// Adds this order's pages after any pages already in doc, so several orders can be printed as
    /// one document.
    /// </summary>
    public static Task AppendToDocAsync(
        FixedDocument doc,
        string xkey,
        int    printForm       = 2,
        int    printTitleIndex = 0,
        double offsetX         = 0,
        double offsetY         = 0)
    {
        return RenderCoreAsync(doc, xkey, printForm, printTitleIndex, offsetX, offsetY);
    }

    // ----- 코어 -----

    private static async Task RenderCoreAsync(
        FixedDocument doc,
        string        xkey,
        int           printForm       = 2,
        int           printTitleIndex = 0,
        double        offsetX         = 0,
        double        offsetY         = 0)
    {
        var tit = GetTit(printTitleIndex);
        var pageSize = PrintMm.A4Portrait;

        // The site name comes from the joined gere row; when no row matches, the LEFT JOIN leaves
        // it null.
        var rs1 = await CalrirenDB.DtAsync(
            "SELECT A.*, G.name FROM ord A " +
            "LEFT JOIN gere G ON A.code=G.code WHERE A.xkey=@xkey", ("@xkey", xkey));

        // An unknown key still yields exactly one page carrying a notice, so the caller always
        // gets at least one page for that key.
        if (rs1.Rows.Count == 0)
        {
            var notFoundPage = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
            var notFoundCanvas = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
            PrintDraw.DrawText(notFoundCanvas, 20, 80, "※ 주문 데이터를 찾을 수 없습니다.", 11, "L");
            notFoundPage.Children.Add(notFoundCanvas);
            var notFoundContent = new PageContent();
            ((System.Windows.Markup.IAddChild)notFoundContent).AddChild(notFoundPage);
            doc.Pages.Add(notFoundContent);
            return;
        }
        // Only the first matching order row is used, and its fields feed the header and remarks
        // box on every page.
        var r1 = rs1.Rows[0];

        // The sort order decides grouping. Form 0 keeps each product group contiguous, while the
        // other forms sort by cno first, so a group can reappear under a later cno. Any value
        // other than 0 or 1 takes the last ordering, but DrawDataRow reads cbo only when printForm
        // is exactly 2.
        var orderBy = printForm switch
        {
            0 => "T.sg1, T.okey",
            1 => "T.cno, T.sg1, T.okey",
            _ => "T.cno, T.sg1, C.cbo, T.okey",
        };
        // The LEFT JOINs keep item lines whose product, group or sangc record is missing; those
        // columns come back null, and DrawDataRow then falls back to osna for the name.
        var rs2 = await CalrirenDB.DtAsync(
            "SELECT T.okey, T.sg1, T.cno, T.osna, T.osku, T.osu, T.otg, T.otgem, T.bigo, " +
            "       S.sname, S.kug, S.unit, G.gname, C.cbo " +
            "FROM osan T " +
            "LEFT JOIN sang S ON T.scode = S.scode " +
            "LEFT JOIN sag1 G ON T.sg1   = G.gcode " +
            "LEFT JOIN sangc C ON T.scode = C.scode AND T.cno = C.cno " +
            "WHERE T.xkey = @xkey ORDER BY " + orderBy, ("@xkey", xkey));

        // 3) ordbg 조회 — 그룹별 1회 캐시.
        var groupKeys = new List<string>();
        // Collects the distinct sg1 values in first-seen order, skipping duplicates.
        foreach (DataRow dr in rs2.Rows)
        {
            var g = Calriren.CalrirenNull(dr["sg1"]);
            if (!groupKeys.Contains(g)) groupKeys.Add(g);
        }
        // Ordinal comparison matches the keys exactly as read, so matching is case-sensitive.
        var rs3Cache = new Dictionary<string, DataTable>(StringComparer.Ordinal);
        // Runs one ordbg query per group, awaited in sequence. Every group key gets an entry,
        // possibly an empty table.
        foreach (var gcode in groupKeys)
        {
            var rs3 = await CalrirenDB.DtAsync(
                "SELECT T.*, S.gname FROM ordbg T " +
                "LEFT JOIN sag1 S ON T.gcode = S.gcode " +
                "WHERE T.xkey = @xkey AND T.gcode = @gcode ORDER BY T.no1",
                ("@xkey", xkey), ("@gcode", gcode));
            rs3Cache[gcode] = rs3;
        }

        // 4) 행 리스트 구축
        var srtRows  = BuildLogicRows(rs2, groupKeys, rs3Cache, printForm);
        // The paginator is given 36 rows for the first page and 44 for the rest. BuildPage draws
        // NcGap and NcEul table rows and stops placing rows once its own cursor reaches that
        // limit.
        var pages    = PrintPaginator.Plan(srtRows, 36, 44);

        // 5) 페이지별 FixedPage 생성
        var carry = new List<LogicRow>();
        for (int pi = 0; pi < pages.Count || carry.Count > 0; pi++)
        {
            var inPlan  = pi < pages.Count;
            var isFirst = inPlan && pages[pi].IsFirst;
            var pageNo  = inPlan ? pages[pi].PageNo : pages[^1].PageNo + (pi - pages.Count + 1);
            var total   = inPlan ? pages[pi].TotalPages : pages[^1].TotalPages;
            var slice   = inPlan ? carry.Concat(pages[pi].Rows).ToList() : carry;
            // Rows that do not fit under BuildPage's cursor move on to the next page.
            int fit     = CountFitRows(slice, isFirst ? NcGap : NcEul);
            carry       = slice.Skip(fit).ToList();
            // Only the final page gets the end-of-list marker.
            var isLast  = pi >= pages.Count - 1 && carry.Count == 0;

            var fp = BuildPage(r1, slice, isFirst, pageNo, total, tit, printForm, pageSize, isLast);

            // offsetX/offsetY 조정
            if ((offsetX != 0 || offsetY != 0) && fp.Children.Count > 0)
            {
                // The offsets are in millimetres. They are converted to device-independent pixels
                // and set as FixedPage.Left/Top on the page's one canvas; a pair of zeros skips this
                // step.
                if (fp.Children[0] is Canvas cv)
                {
                    FixedPage.SetLeft(cv, PrintMm.Dip(offsetX));
                    FixedPage.SetTop(cv, PrintMm.Dip(offsetY));
                }
            }

            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }
    }

    // Counts how many leading rows of slice BuildPage draws with Nc table rows.
    private static int CountFitRows(List<LogicRow> slice, int Nc)
    {
        int li = 0;
        for (int i = 0; i < slice.Count; i++)
        {
            if (li >= Nc) return i;
            if (slice[i].Kind == RowKind.GroupHeader)
            {
                if (li > 1) li += 2;
                if (li >= Nc) return i;
                li++;
            }
            else
            {
                li++;
                if (slice[i].Kind != RowKind.Data && li + 4 >= Nc) li = Nc;
            }
        }
        return slice.Count;
    }

    // ===== 행 리스트 구축 =====

    /// <summary>Rs2 순서대로 순회하며 그룹 전환 시 GroupHeader, 데이터행마다 Data를 넣는다.
    /// 각 그룹의 마지막 Data 행 바로 뒤에 ShipRow를 삽입한다
    /// (그룹에 배송행이 없으면 빈 칸행). 인덱스가 밀리지 않도록 삽입은 내림차순으로 수행.</summary>
    private static List<LogicRow> BuildLogicRows(DataTable rs2, List<string> groupKeys,
        Dictionary<string, DataTable> rs3Cache, int printForm)
    {
        var rows = new List<LogicRow>();
        string? prevGcode = null;
        int seq = 0;
        foreach (DataRow r in rs2.Rows)
        {
            var sg1 = Calriren.CalrirenNull(r["sg1"]);
            // A header is emitted whenever sg1 differs from the previous row. With cno-first
            // sorting, a group split across cno values therefore gets a new header each time it
            // resumes.
            if (sg1 != prevGcode)
            {
                var gname = Calriren.CalrirenNull(r["gname"]);
                var cno = Calriren.CalrirenInt(r["cno"]);
                rows.Add(new LogicRow { Kind = RowKind.GroupHeader, Gcode = sg1, GName = gname, Cno = cno });
                prevGcode = sg1;
            }
            // Seq counts item rows across the whole order, starting at 1; it does not restart per
            // group.
            rows.Add(new LogicRow { Kind = RowKind.Data, DataR = r, PrintForm = printForm, Seq = ++seq });
        }

        // 각 그룹의 마지막 Data 행 인덱스 수집
        var targetIdxByGroup = new Dictionary<int, string>();
        foreach (var gcode in groupKeys)
        {
            int lastIdx = -1;
            // Scans from the end, so the shipping row follows the group's last item even when the
            // group appears in several runs.
            for (int i = rows.Count - 1; i >= 0; i--)
                if (rows[i].Kind == RowKind.Data && Calriren.CalrirenNull(rows[i].DataR!["sg1"]) == gcode) { lastIdx = i; break; }
            if (lastIdx >= 0 && rs3Cache.TryGetValue(gcode, out var _)) targetIdxByGroup[lastIdx] = gcode;
        }

        // 내림차순 삽입으로 앞쪽 인덱스가 밀리지 않게 함
        foreach (var idx in targetIdxByGroup.Keys.OrderByDescending(i => i).ToList())
        {
            var gcode = targetIdxByGroup[idx];
            var rs3 = rs3Cache[gcode];
            // Only the first ordbg row, the one with the lowest no1, is shown. An empty table
            // yields the placeholder row instead.
            if (rs3.Rows.Count > 0)
            {
                var srow = rs3.Rows[0];
                // Example with sg1 values A, A, B: the rows are Header A, D1, D2, Header B, D3,
                // and the last items are at index 2 for A and 4 for B. Inserting at 5 first and
                // then at 3 gives D2, Ship A, Header B, D3, Ship B.
                rows.Insert(idx + 1, new LogicRow { Kind = RowKind.ShipRow, ShipR = srow, Gcode = gcode, PrintForm = printForm });
            }
            else
            {
                rows.Insert(idx + 1, new LogicRow { Kind = RowKind.ShipRowEmpty, Gcode = gcode });
            }
        }
        return rows;
    }

    /// <summary>
    /// Draws the page header and the empty ruled table of Nc rows. It then walks the slice with a
    /// row cursor li that also moves for spacing, and ends with the remarks box under the table.
    /// </summary>
    private static FixedPage BuildPage(
        DataRow r1,
        List<LogicRow> slice,
        bool isFirst,
        int pageNo,
        int totalPages,
        string tit,
        int printForm,
        Size pageSize,
        bool isLast)
    {
        var fp = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
        var c  = new Canvas { Width = pageSize.Width, Height = pageSize.Height };
        fp.Children.Add(c);

        // 표 시작 위치·행 수
        double Yn = isFirst ? YnGap : YnEul;
        int    Nc = isFirst ? NcGap : NcEul;

        // --- 상단 헤더 ---
        if (isFirst)
            DrawFirstPageHeader(c, r1, tit);
        else
            DrawRestPageHeader(c, tit, pageNo);

        // --- 표 그리기 ---
        PrintDraw.DrawBoxB(
            c,
            x1Mm:    10,
            y1Mm:    Yn,
            rowHeightMm: RowH,
            rows: Nc,
            strokeW:   StrokeW,
            colWidths: ColWidths,
            headers: ColHeaders,
            fontSize: 10);   // 기본 PrintStyle 폰트 사용

        // --- 데이터 행 ---
        int li = 0;   // 현재 행 인덱스 (0부터)

        foreach (var lr in slice)
        {
            // A break inside the switch only leaves the switch, so this check is what ends the
            // walk once li reaches Nc.
            if (li >= Nc) break;

            switch (lr.Kind)
            {
                case RowKind.GroupHeader:
                    // 앞에 행이 있으면 두 줄 띄움
                    if (li > 1) li += 2;
                    if (li >= Nc) break;
                    DrawGroupHeader(c, lr, Yn, li, printForm);
                    li++;
                    break;

                case RowKind.Data:
                    DrawDataRow(c, lr.DataR!, Yn, li, lr.Seq, printForm);
                    li++;
                    break;

                case RowKind.ShipRow:
                    DrawShipRow(c, lr.ShipR!, Yn, li, printForm);
                    li++;
                    // After a shipping line, if fewer than five rows would remain, the cursor
                    // jumps to Nc so the next group starts on a new page. For example, with Nc 37
                    // and li 33 after drawing, 33 + 4 >= 37, so li becomes 37.
                    if (li + 4 >= Nc) { li = Nc; }
                    break;

                case RowKind.ShipRowEmpty:
                    DrawShipRowEmpty(c, Yn, li);
                    li++;
                    if (li + 4 >= Nc) { li = Nc; }
                    break;
            }
        }

        // 이하 여백 (isLast만)
        if (isLast)
            DrawBlankMark(c, li, Yn);

        // Y 위치 계산 (하단박스 시작)
        double iy = Nc * RowH + Yn + 1.0;

        // --- 하단 박스 ---
        DrawBottomBox(c, r1, iy);

        return fp;
    }

    /// <summary>
    /// Labels sit in the 10–40 mm column, with values from 41 mm. A second label/value pair at
    /// 105–135 and 136 mm covers only the first three rows, since its vertical rules stop at 50 mm.
    /// This lets the address (50–60) and the message (60–70) use 155 mm of width.
    /// </summary>
    private static void DrawFirstPageHeader(Canvas c, DataRow r1, string tit)
    {
        PrintDraw.DrawFormTitle(c, 10, 190, 17, tit, 16, "B");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);   // 제목 밑줄

        PrintDraw.DrawText(c, 25,  35,  "주문일", 11, "M");
        PrintDraw.DrawText(c, 25,  40,  "주문인", 11, "M");
        PrintDraw.DrawText(c, 25,  45,  "수령인", 11, "M");
        PrintDraw.DrawText(c, 25,  50,  "수령 주소", 11, "M");
        PrintDraw.DrawText(c, 25,  60,  "배송메세지", 11, "M");
        PrintDraw.DrawText(c, 120, 35,  "사이트", 11, "M");
        PrintDraw.DrawText(c, 120, 40,  "주문인 연락처", 11, "M");
        PrintDraw.DrawText(c, 120, 45,  "배송인 연락처", 11, "M");

        var jdate    = Calriren.CalrirenNull(r1["jdate"]);
        var jname    = Calriren.CalrirenNull(r1["jname"]);
        var bname    = Calriren.CalrirenNull(r1["bname"]);
        var bzip     = Calriren.CalrirenNull(r1["bzip"]);
        var bjuso    = Calriren.CalrirenNull(r1["bjuso"]);
        var bmsg     = Calriren.CalrirenNull(r1["bmsg"]);
        var siteName = Calriren.CalrirenNull(r1["name"]);
        var jtel     = Calriren.CalrirenNull(r1["jtel"]);
        var btel     = Calriren.CalrirenNull(r1["btel"]);

        PrintDraw.DrawText(c, 41,  35, jdate, 11);
        PrintDraw.DrawText(c, 41,  40, jname, 11);
        PrintDraw.DrawText(c, 41,  45, bname, 11);
        // The zip prefix and its " : " separator appear only when the zip is non-empty, so a
        // missing zip shows just the address.
        PrintDraw.DrawTextW(c, 41, 50, (string.IsNullOrEmpty(bzip) ? "" : bzip + " : ") + bjuso, 11, 155, 10);
        PrintDraw.DrawTextW(c, 41, 60, bmsg, 11, 155, 10);
        PrintDraw.DrawText(c, 136, 35, siteName, 11);
        PrintDraw.DrawText(c, 136, 40, jtel, 11);
        PrintDraw.DrawText(c, 136, 45, btel, 11);

        // 주문정보 표 박스 — 외곽 굵은 박스 x10~200, y35~70.
        PrintDraw.DrawLine(c, 10, 35, 10, 70, 3);
        PrintDraw.DrawLine(c, 200, 35, 200, 70, 3);
        PrintDraw.DrawLine(c, 10, 70, 200, 70, 3);
        PrintDraw.DrawLine(c, 10, 40, 200, 40, 1);
        PrintDraw.DrawLine(c, 10, 45, 200, 45, 1);
        PrintDraw.DrawLine(c, 10, 50, 200, 50, 1);
        PrintDraw.DrawLine(c, 10, 60, 200, 60, 1);
        PrintDraw.DrawLine(c, 40, 35, 40, 70, 1);
        PrintDraw.DrawLine(c, 105, 35, 105, 50, 1);
        PrintDraw.DrawLine(c, 135, 35, 135, 50, 1);
    }

    /// <summary>
    /// Later pages show the title and the page number only; no order details or total page count.
    /// </summary>
    private static void DrawRestPageHeader(Canvas c, string tit, int pageNo)
    {
        PrintDraw.DrawFormTitle(c, 10, 190, 17, tit, 16, "B");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);   // 제목 밑줄
        PrintDraw.DrawText(c, 175, 31, $"Page : {pageNo}", 9, "L");
    }

    private static void DrawGroupHeader(Canvas c, LogicRow row, double Yn, int li, int printForm)
    {
        double dy = Yn + 5 + li * RowH + 0.5;
        var gcode = row.Gcode ?? "";
        var gname = row.GName ?? "";
        var cno   = row.Cno;

        // Form 0 marks the group code between arrows. Other forms show cno zero-padded to two
        // digits, so 3 becomes "[ 03 ]", followed by "code: name".
        if (printForm == 0)
        {
            PrintDraw.DrawText(c, 40, dy, $"---> {gcode} <---", 11, "M");
            PrintDraw.DrawTextW(c, 60, dy, gname, 11, 50);
        }
        else
        {
            PrintDraw.DrawText(c, 40, dy, $"[ {cno:D2} ]", 11, "M");
            PrintDraw.DrawTextW(c, 60, dy, $"{gcode}: {gname}", 11, 50);
        }
    }

    /// <summary>
    /// ColWidths sum to 190 mm, filling x 10–200, so the columns start at 22, 58, 94, 104, 119, 143
    /// and 167 mm. The left-aligned texts sit about 2 mm inside those edges.
    /// </summary>
    private static void DrawDataRow(Canvas c, DataRow r, double Yn, int li, int seq, int printForm)
    {
        double dy = Yn + 5 + li * RowH + 0.5;

        PrintDraw.DrawTextW(c, 16,  dy, seq.ToString(), 9, 10, align: "M");
        var sname = Calriren.CalrirenNull(r["sname"]);
        if (string.IsNullOrEmpty(sname)) sname = Calriren.CalrirenNull(r["osna"]);
        var kug  = Calriren.CalrirenNull(r["kug"]);
        var unit = Calriren.CalrirenNull(r["unit"]);
        decimal osu   = Calriren.CalrirenDec(r["osu"]);
        decimal otg   = Calriren.CalrirenDec(r["otg"]);
        decimal otgem = Calriren.CalrirenDec(r["otgem"]);
        // Form 2 puts the sangc cbo in the remarks column; other forms use the line's own bigo.
        var cbo  = printForm == 2 ? Calriren.CalrirenNull(r["cbo"]) : Calriren.CalrirenNull(r["bigo"]);

        PrintDraw.DrawTextW(c, 24,  dy, sname, 9, 34);
        PrintDraw.DrawTextW(c, 60,  dy, kug,   9, 34);
        PrintDraw.DrawTextW(c, 96,  dy, unit,  9, 8);
        // A zero quantity or price prints blank. Quantity keeps up to two decimals (1234.5 gives
        // "1,234.5"), while price is rounded to whole units (1500.6 gives "1,501").
        PrintDraw.DrawTextW(c, 117, dy, osu   != 0 ? osu.ToString("#,0.##") : "",  9, 14, align: "R");
        PrintDraw.DrawTextW(c, 141, dy, otg   != 0 ? otg.ToString("#,0")    : "",  9, 22, align: "R");
        PrintDraw.DrawTextW(c, 165, dy, PrintAmount.NumOrBlank(otgem),         9, 22, align: "R");
        PrintDraw.DrawTextW(c, 168, dy, cbo, 9, 31);
    }

    private static void DrawShipRow(Canvas c, System.Data.DataRow sr, double Yn, int li, int printForm)
    {
        double dy = Yn + 5 + li * RowH + 0.5;
        decimal bgem1  = Calriren.CalrirenDec(sr["bgem1"]);
        decimal bgem2  = Calriren.CalrirenDec(sr["bgem2"]);
        decimal bgem   = Calriren.CalrirenDec(sr["bgem"]);
        decimal bsgem  = Calriren.CalrirenDec(sr["bsgem"]);
        decimal bsu    = Calriren.CalrirenDec(sr["bsu"]);
        var bgu1 = Calriren.CalrirenNull(sr["bgu1"]);
        var bgu2 = Calriren.CalrirenNull(sr["bgu2"]);
        var bigo = Calriren.CalrirenNull(sr["bigo"]);

        // The case is chosen by which charges are nonzero. Neither prints a fixed marker in the
        // spec column. Only bgem1 prints it from the name column, and only bgem2 prints it in the
        // spec column. Both print each charge plus bgem, which is read from the row rather than
        // summed here.
        if (bgem1 == 0 && bgem2 == 0)
        {
            PrintDraw.DrawTextW(c, 60, dy, "*00*", 9, 34);
        }
        else if (bgem2 == 0)
        {
            PrintDraw.DrawTextW(c, 24, dy, $"배송비: {bgem1:#,0}", 9, 60);
        }
        else if (bgem1 == 0)
        {
            PrintDraw.DrawTextW(c, 60, dy, $"추가비: {bgem2:#,0}", 9, 60);
        }
        else
        {
            PrintDraw.DrawTextW(c, 24, dy, $"배송비:{bgem1:#,0}", 9, 34);
            PrintDraw.DrawTextW(c, 60, dy, $"추가비:{bgem2:#,0}", 9, 34);
            PrintDraw.DrawTextW(c, 97, dy, $"합계 {bgem:#,0}", 9, 22);
        }

        if (printForm == 0)
        {
            // Only form 0 adds bsgem in the price column.
            PrintDraw.DrawTextW(c, 141, dy, bsgem != 0 ? $"실:{bsgem:#,0}" : "", 9, 22, align: "R");
        }
        // The amount column joins the quantity and the two bgu fields with slashes. A zero bsu
        // leaves the string starting with "/".
        PrintDraw.DrawTextW(c, 165, dy, $"{(bsu != 0 ? bsu.ToString("#,0") : "")}/{bgu1}/{bgu2}", 9, 22, align: "R");
        PrintDraw.DrawTextW(c, 168, dy, bigo, 9, 31);
    }

    /// <summary>
    /// Stands in for a group whose ordbg table is empty, so every group still ends with one
    /// shipping line.
    /// </summary>
    private static void DrawShipRowEmpty(Canvas c, double Yn, int li)
    {
        double dy = Yn + 5 + li * RowH + 0.5;
        PrintDraw.DrawTextW(c, 24, dy, "**배송비 미입력**", 9, 70);
    }

    /// <summary>
    /// Has no 0.5 mm offset and is placed on the row where the cursor stopped.
    /// </summary>
    private static void DrawBlankMark(Canvas c, int li, double Yn)
    {
        double dy = Yn + 5 + li * RowH;
        PrintDraw.DrawText(c, 104, dy, "※ 이  하  여  백 ※", 10, "M");
    }

    /// <summary>
    /// The box starts at iy and is 20 mm tall. On the first page iy = 37*5 + 71 + 1 = 257, so it
    /// spans 257–277 mm; on later pages it spans 261–281 mm.
    /// </summary>
    private static void DrawBottomBox(Canvas c, DataRow r1, double iy)
    {
        const string ff = "";
        var bigo = Calriren.CalrirenNull(r1["bigo"]);
        PrintDraw.DrawText(c, 15, iy + 2,  "비", 10, "L", fontFamily: ff);
        PrintDraw.DrawText(c, 15, iy + 12, "고", 10, "L", fontFamily: ff);
        PrintDraw.DrawTextW(c, 22, iy + 1, bigo, 9, 116);   // 비고 본문
        PrintDraw.DrawText(c, 145, iy + 2, "담", 10, "L", fontFamily: ff);
        PrintDraw.DrawText(c, 145, iy + 7, "당", 10, "L", fontFamily: ff);
        PrintDraw.DrawText(c, 145, iy + 12, "자", 10, "L", fontFamily: ff);
        PrintDraw.DrawLine(c, 10, iy, 10, iy + 20, 3);
        PrintDraw.DrawLine(c, 200, iy, 200, iy + 20, 3);
        PrintDraw.DrawLine(c, 10, iy + 20, 200, iy + 20, 3);
        PrintDraw.DrawLine(c, 20, iy, 20, iy + 20, 1);
        // The thick divider at 140 mm separates the remarks text (22–138 mm) from the stacked
        // label at 145 mm.
        PrintDraw.DrawLine(c, 140, iy, 140, iy + 20, 3);
        PrintDraw.DrawLine(c, 150, iy, 150, iy + 20, 1);
    }

    // ===== 행 종류 (RenderCoreAsync 로직 행 리스트용) =====
    // RowKind / LogicRow 는 본 파일 전용.
    private enum RowKind { GroupHeader, Data, ShipRow, ShipRowEmpty }

    /// <summary>
    /// Which properties are set depends on Kind. Headers carry Gcode, GName and Cno; item rows
    /// carry DataR and Seq; shipping rows carry ShipR and Gcode; empty shipping rows carry Gcode
    /// only.
    /// </summary>
    private sealed class LogicRow
    {
        public required RowKind Kind { get; init; }
        public DataRow? DataR { get; init; }
        public DataRow? ShipR { get; init; }
        public string? Gcode { get; init; }
        public string? GName { get; init; }
        public int Cno { get; init; }
        public int PrintForm { get; init; }
        public int Seq { get; init; }
    }
}
