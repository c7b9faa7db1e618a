/*
 * Turns the settings in PCallViewModel and a set of DataTables into a WPF FixedDocument of A4
 * pages, drawn onto canvases through PrintDraw. The tables hold transactions (dtMtig), their item
 * lines (dtTsan), profit rows, return rows or monthly sums. Render chooses one of eight layouts
 * from vm.TypeIndex, or the monthly layout through its second overload. Each layout sorts its rows
 * and works out totals first, then draws a header and walks the rows with a line counter n and a
 * top offset. When n reaches the page's row limit, it closes the page and starts a continuation
 * page. A page is added to the document only after its lines, table box and any totals are drawn,
 * and amounts are cast to long before formatting, so fractions never reach the print.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// PCall 인쇄 렌더러 (유형0 일반 / 유형2 내역 / 유형5 매출손익계산서 / 유형6 매출반품내역 / 유형7 월별집계)
/// </summary>
public static class PCallRenderer
{
    // 실거래 수량 표기: 13,728,000/890,000 = 15.424 같은 상세 단가 행이 "15"로 잘리지 않도록
    // 정수는 무소수, 그 외에는 최대 소수 셋째 자리까지(15.424)만 표시한다.
    private static string FmtSu(decimal v)
    {
        // Zero prints as an empty cell rather than "0", so unset quantities and prices leave the
        // column blank.
        if (v == 0) return "";
        // Fractional values keep up to three decimals, rounded, and drop trailing zeros: 15.424
        // stays 15.424, 1234.5678 prints as 1,234.568 and 2.50 prints as 2.5.
        if (v != Math.Truncate(v)) return v.ToString("#,0.###");
        // Whole values, including ones stored with a scale such as 15.0, print with thousands
        // separators and no decimal point, e.g. 15000 prints as 15,000.
        return ((long)v).ToString("#,0");
    }

    /// <summary>
    /// Reads a numeric column by passing the raw cell through Calriren.CalrirenNull and then
    /// Calriren.CalrirenVal. Every amount and quantity in the renderers comes through here, while
    /// text columns use CalrirenNull alone.
    /// </summary>
    private static decimal V(DataRow r, string col) => Calriren.CalrirenVal(Calriren.CalrirenNull(r[col]));

    /// <summary>
    /// PCall 렌더 진입점
    /// </summary>
    public static FixedDocument Render(PCallViewModel vm, DataTable dtMtig, DataTable dtTsan,
        DataTable? dtWega = null, DataTable? dtMban = null)
    {
        // Types 0 to 4 read the transaction table, and type 2 ignores the item table. Types 5 and
        // 6 read their own optional tables, and a missing one is replaced by an empty DataTable,
        // so that renderer returns a document with no pages. Any other index also gives an empty
        // document.
        return vm.TypeIndex switch
        {
            0 => RenderType0(vm, dtMtig, dtTsan),
            1 => RenderType1(vm, dtMtig, dtTsan),
            2 => RenderType2(vm, dtMtig),
            3 => RenderType3(vm, dtMtig, dtTsan),
            4 => RenderType4(vm, dtMtig, dtTsan),
            5 => RenderType5(vm, dtWega ?? new DataTable()),
            6 => RenderType6(vm, dtMban ?? new DataTable()),
            _ => new FixedDocument()
        };
    }

    /// <summary>
    /// The monthly layout takes a carried-forward amount and a monthly table instead of the
    /// transaction tables, so it is reached only through this overload and never through TypeIndex.
    /// </summary>
    public static FixedDocument Render(PCallViewModel vm, decimal 이월금액, DataTable dtWolbyeol)
    {
        return RenderType7(vm, 이월금액, dtWolbyeol);
    }

    /// <summary>
    /// Builds a white page of the given size that holds one full-size Canvas. All drawing goes onto
    /// that canvas, and GetCanvas depends on it being child 0.
    /// </summary>
    private static FixedPage MakePage(Size sz)
    {
        var fp = new FixedPage { Width = sz.Width, Height = sz.Height, Background = Brushes.White };
        var canvas = new Canvas { Width = sz.Width, Height = sz.Height };
        fp.Children.Add(canvas);
        return fp;
    }
    /// <summary>
    /// Valid only for pages made by MakePage; a page whose first child is anything else makes the
    /// cast throw.
    /// </summary>
    private static Canvas GetCanvas(FixedPage fp) => (Canvas)fp.Children[0];
    private static PageContent MakeContent(FixedPage fp)
    {
        // PageContent receives its FixedPage through the IAddChild interface. Every finished page
        // is wrapped this way before it is appended to doc.Pages.
        var pc = new PageContent();
        ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
        return pc;
    }

    /// <summary>
    /// 유형0 일반거래명세서: 헤더 + 매출/매입처 내역 표 + 합계
    /// </summary>
    private static FixedDocument RenderType0(PCallViewModel vm, DataTable dtMtig, DataTable dtTsan)
    {
        var doc = new FixedDocument();
        // Setting the paginator's page size makes the document report A4 portrait, the same size
        // passed to every MakePage call in this layout.
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        int mguH = vm.MguIndex == 0 ? 11 : 21; // 11: 매입, 21: 매출
        // Transactions are ordered by their date string, then numerically by no1. no1 must not be
        // null, because Convert.ToInt32 throws on DBNull. An empty table ends the method here with
        // a document that has no pages.
        var rows = dtMtig.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ToList();
        if (rows.Count == 0) return doc;

        // Period totals come from all transactions: gs is the supply amount, vat the VAT, and iG
        // the discounts plus the deposits.
        decimal gs = rows.Sum(r => (decimal)V(r, "gs"));
        decimal vat = rows.Sum(r => (decimal)V(r, "vat"));
        decimal iG = rows.Sum(r => (decimal)V(r, "dcg") + (decimal)V(r, "ig"));
        var first = rows[0];
        // The carried-forward balance is rebuilt from the first transaction by undoing that
        // transaction's effect on its running balance hms. For example, hms 150,000 with gs
        // 100,000, vat 10,000, ig 20,000 and dcg 0 gives 150,000 − 110,000 + 20,000 = 60,000.
        decimal iW = (decimal)V(first, "hms") - ((decimal)V(first, "gs") + (decimal)V(first, "vat")) + (decimal)V(first, "dcg") + (decimal)V(first, "ig");
        // The billed amount is the carried-forward balance plus the period's supply and VAT, minus
        // its deposits and discounts. With the single transaction above: 60,000 + 100,000 + 10,000
        // − 20,000 = 150,000, which equals that row's hms.
        decimal 청구금액 = iW + gs + vat - iG;

        int page = 1, n = 1, yn = 74, yn2 = 38;
        decimal suSum = 0;

        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        // Only the first page carries the full header with the amount due; continuation pages get
        // DrawEul청구서.
        DrawGap청구서(c, vm, 청구금액);

        double yy = n * 5 + yn;
        double lastY = yy;
        PrintDraw.DrawText(c, 45, yy, "※ 이 월 금 액 ※", 10, "M", 5, "");
        PrintDraw.DrawText(c, 194, yy, ((long)iW).ToString("#,0"), 10, "R", 5, "B");
        n++;

        // Holds the year of the last printed date, so a full date is printed only when the year
        // changes or at the top of a page.
        string lastYYYY = "";
        for (int gi = 0; gi < rows.Count; gi++)
        {
            var m = rows[gi];
            string mday = Calriren.CalrirenNull(m["mday"]);
            int no1 = Convert.ToInt32(m["no1"]);
            decimal hms = (decimal)V(m, "hms");
            decimal use = (decimal)V(m, "gs");
            decimal vatR = (decimal)V(m, "vat");
            decimal dcg = (decimal)V(m, "dcg");
            decimal ig = (decimal)V(m, "ig");
            // A null vx is read as 0. vx indexes the two label tables used by the summary lines
            // further down.
            int vx = Convert.ToInt32(m["vx"] == DBNull.Value ? 0 : m["vx"]);

            // An item belongs to a transaction when both the date string and no1 match, and items
            // print in no2 order. The whole item table is scanned once for each transaction.
            var listI = dtTsan.AsEnumerable()
                .Where(r => Calriren.CalrirenNull(r["mday"]) == mday && Convert.ToInt32(r["no1"]) == no1)
                .OrderBy(r => Convert.ToInt32(r["no2"])).ToList();

            // Records whether this transaction has already used a line, so that each later summary
            // line moves down one line instead of overwriting it.
            bool drewTsan = false;
            lastY = n * 5 + yn;
            for (int ti = 0; ti < listI.Count; ti++)
            {
                var m1 = listI[ti];

                // 페이지 분할: 행이 가득 차면 새 청구서 페이지
                if (n >= yn2)
                {
                    // Page breaks are checked only before an item line. The full page gets a table
                    // box sized to the n lines used and a "continued" strip just under it. The
                    // continuation page then uses yn 43 and yn2 44, so its lines run from y 48 to
                    // y 258.
                    DrawBoxB일반청구(c, n, yn);
                    DrawLine이월(c, yn + n * 5 + 1);
                    doc.Pages.Add(MakeContent(fp));
                    page++;
                    fp = MakePage(PrintMm.A4Portrait);
                    c = GetCanvas(fp);
                    DrawEul청구서(c, vm, page);
                    n = 1; yn = 43; yn2 = 44;
                }

                double yPos = n * 5 + yn;
                string yyyy = mday.Length >= 4 ? mday.Substring(0, 4) : mday;
                // A full yy/MM/dd date is drawn when the year differs from the previous line's or
                // on the first line of a page; otherwise only MM/dd is drawn. Every item line gets
                // a date, even when the date repeats.
                if (lastYYYY != yyyy || n == 1)
                {
                    PrintDraw.DrawTextW(c, 25, yPos, FormatMday(mday), 10, 11, 5, 5, "B", "R");
                    lastYYYY = yyyy;
                }
                else
                {
                    PrintDraw.DrawText(c, 17, yPos, FormatMdayShort(mday), 10, "L", 5, "");
                }

                string sname = Calriren.CalrirenNull(m1["sname"]);
                string kug = Calriren.CalrirenNull(m1["kug"]);
                string unit = Calriren.CalrirenNull(m1["unit"]);
                string sn = Calriren.CalrirenNull(m1["sn"]);
                string ku = Calriren.CalrirenNull(m1["ku"]);
                string un = Calriren.CalrirenNull(m1["un"]);
                decimal su = (decimal)V(m1, "su");
                decimal tg = (decimal)V(m1, "tg");
                decimal tgem = (decimal)V(m1, "tgem");
                decimal igD = (decimal)V(m1, "ig");
                decimal igem = (decimal)V(m1, "igem");
                // Purchase statements (mguH 11) show the item's ig as unit price and igem as
                // amount; sales statements show tg and tgem.
                decimal sutg = mguH == 11 ? igD : tg;
                decimal tgmem = mguH == 11 ? igem : tgem;

                // When both the name and the spec column are empty, the sn, ku and un columns are
                // printed instead of sname, kug and unit.
                if (string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug))
                {
                    PrintDraw.DrawTextW(c, 29, yPos, sn, 9, 34, 5, 5, "", "L");
                    PrintDraw.DrawTextW(c, 65, yPos, ku, 9, 34, 5, 5, "", "L");
                    PrintDraw.DrawText(c, 101, yPos, un, 9, "L", 5, "");
                }
                else
                {
                    PrintDraw.DrawTextW(c, 29, yPos, sname, 9, 34, 5, 5, "", "L");
                    PrintDraw.DrawTextW(c, 65, yPos, kug, 9, 34, 5, 5, "", "L");
                    PrintDraw.DrawText(c, 101, yPos, unit, 9, "L", 5, "");
                }
                PrintDraw.DrawText(c, 122, yPos, FmtSu(su), 10, "R", 5, "");
                PrintDraw.DrawText(c, 146, yPos, FmtSu(sutg), 10, "R", 5, "");
                // The amount is truncated to long and formatted with "#,#", so a zero amount
                // leaves the cell blank.
                PrintDraw.DrawText(c, 170, yPos, ((long)tgmem).ToString("#,#"), 10, "R", 5, "");

                suSum += su;
                lastY = yPos;
                drewTsan = true;
                // n advances between items but not after the last one. This leaves n on the last
                // item line, so the summary lines below can decide whether to move down.
                if (ti < listI.Count - 1) n++;
            }

            // 공급가액/부가세 행
            if (use != 0 || vatR != 0)
            {
                // The supply/VAT line appears only when supply or VAT is nonzero. vx picks a VAT
                // label from a six-entry table, and values outside 0–5 give no label. For example,
                // use 100,000 and vatR 10,000 print a total of 110,000.
                if (drewTsan) n++;
                double yPos = n * 5 + yn;
                string vx1 = vx >= 0 && vx < 6 ? new[] { "별도", "청구", "포함", "없음", "수정", "" }[vx] : "";
                PrintDraw.DrawText(c, 29, yPos, $"공급가액: {use:#,#}", 8, "L", 5, "B");
                PrintDraw.DrawText(c, 65, yPos, $"부가세액: {vatR:#,#}", 8, "L", 5, "B");
                PrintDraw.DrawText(c, 101, yPos, vx1, 8, "L", 5, "B");
                PrintDraw.DrawText(c, 111, yPos, $"합계금액: {use + vatR:#,#}", 8, "L", 5, "B");
                lastY = yPos;
                drewTsan = true;
            }
            // 입금/할인 행
            if (ig != 0 || dcg != 0)
            {
                // Deposit and discount share one line. Its label depends on purchase or sales, and
                // here vx indexes a seven-entry payment label table. DepositNegSign changes only
                // the sign of the printed figures; the totals computed earlier are unaffected.
                if (drewTsan) n++;
                double yPos = n * 5 + yn;
                string labelIg = mguH == 11 ? "지급액" : "입금액";
                string vx1 = vx >= 0 && vx < 7 ? new[] { "현금", "은행", "어음", "카드", "기타", "상품권", "" }[vx] : "";
                decimal igS = vm.DepositNegSign ? -ig : ig;
                decimal dcgS = vm.DepositNegSign ? -dcg : dcg;
                PrintDraw.DrawText(c, 138, yPos, $"{labelIg}: {igS:#,#}", 8, "L", 5, "B");
                PrintDraw.DrawText(c, 65, yPos, $"할인액: {dcgS:#,#}", 8, "L", 5, "B");
                PrintDraw.DrawText(c, 101, yPos, vx1, 8, "L", 5, "B");
                lastY = yPos;
                drewTsan = true;
            }

            // The running balance hms goes on the last line this transaction used, so each
            // transaction closes with its balance.
            PrintDraw.DrawText(c, 194, lastY, ((long)hms).ToString("#,0"), 10, "R", 5, "B");

            // Transactions are separated by advancing n, except after the last one.
            if (gi < rows.Count - 1) n++;
        }

        // 합계수량 또는 백지 줄
        if (vm.PrintQtySum)
        {
            if (n + 2 < yn2)
            {
                n++;
                PrintDraw.DrawText(c, 105, n * 5 + yn, "※    이     하     여     백    ※", 10, "M", 5, "");
            }
            if (n + 1 >= yn2) yn2++;
            n = yn2 - 1;
            PrintDraw.DrawText(c, 45, n * 5 + yn, "※ 합 계 수 량 ※", 10, "M", 5, "");
            PrintDraw.DrawText(c, 122, n * 5 + yn, FmtSu(suSum), 10, "R", 5, "B");
        }
        else if (n < yn2)
        {
            // Without a quantity sum, the marker is drawn at line n as long as that line is still
            // within the page.
            double yPos = n * 5 + yn;
            PrintDraw.DrawText(c, 105, yPos, "※    이     하     여     백    ※", 10, "M", 5, "");
        }

        // On the last page the table box spans yn2 lines, so the totals block sits at yn + yn2 × 5
        // + 1. That position depends on the page, not on how many lines were filled.
        DrawBoxB일반청구(c, yn2, yn);
        Draw합계일반(c, yn + yn2 * 5 + 1, gs, vat, iW, iG, 청구금액, vm);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// 유형1 업체거래명세서: 품목별 합산 또는 일자순 내역(품명/규격/단위/수량/단가/금액/비고) + 합계
    /// 부가세는 VatMode에 따라 공급가액의 10% / 부가세 합계 / 없음.
    /// </summary>
    private static FixedDocument RenderType1(PCallViewModel vm, DataTable dtMtig, DataTable dtTsan)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        int mguH = vm.MguIndex == 0 ? 11 : 21; // 11: 매입, 21: 매출
        // Transactions supply only the totals here; the printed lines come from the item table.
        var rows = dtMtig.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ToList();
        if (rows.Count == 0) return doc;

        decimal gs = rows.Sum(r => (decimal)V(r, "gs"));
        decimal vat = rows.Sum(r => (decimal)V(r, "vat"));
        decimal temp1;
        // VatMode 0 takes a tenth of the supply total, truncated, so gs 123,456 gives 12,345. Mode
        // 1 uses the summed VAT column, and any other value prints without VAT. The billed amount
        // is supply plus that VAT, with no carried-forward balance and no deposits.
        switch (vm.VatMode)
        {
            case 0: temp1 = (int)(gs / 10); break;
            case 1: temp1 = vat; break;
            default: temp1 = 0; break;
        }
        decimal 청구금액 = gs + temp1;

        bool sumByItem = vm.SumByItem;
        // In item-sum mode the item table is used in the order given. Otherwise items are ordered
        // by date, transaction number and line number. Either way, an empty item table gives no
        // pages, even when transactions exist.
        var dtSrc = (sumByItem ? dtTsan.AsEnumerable() : dtTsan.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ThenBy(r => Convert.ToInt32(r["no2"]))).ToList();
        if (dtSrc.Count == 0) return doc;

        int page = 1, n = 1;
        int yn = 74, yn2 = 38;
        // Numbers the lines of the item-sum layout, continuing across pages.
        int itemCount = 0;
        decimal tSuSum = 0;

        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        DrawGap청구서(c, vm, 청구금액);

        string lastYYYY = "";
        string lastMday = "";

        foreach (var m1 in dtSrc)
        {
            // 페이지 분할: 행이 가득 차면 새 청구서 페이지
            if (n >= yn2)
            {
                // Same page split as type 0, but with the box that has a remarks column; the check
                // runs before every item.
                DrawBoxB업체청구(c, n, yn);
                DrawLine이월(c, yn + n * 5 + 1);
                doc.Pages.Add(MakeContent(fp));
                page++;
                fp = MakePage(PrintMm.A4Portrait);
                c = GetCanvas(fp);
                DrawEul청구서(c, vm, page);
                n = 1; yn = 43; yn2 = 44;
            }

            double yPos = n * 5 + yn;
            itemCount++;

            string sname = Calriren.CalrirenNull(m1["sname"]);
            string kug = Calriren.CalrirenNull(m1["kug"]);
            string unit = Calriren.CalrirenNull(m1["unit"]);
            string sn = Calriren.CalrirenNull(m1["sn"]);
            string ku = Calriren.CalrirenNull(m1["ku"]);
            string un = Calriren.CalrirenNull(m1["un"]);

            // 왼쪽 첫 열: 품목별이면 순번, 아니면 일자
            if (sumByItem)
            {
                PrintDraw.DrawText(c, 22, yPos, itemCount.ToString(), 10, "M", 5, "");
            }
            else
            {
                string mday = Calriren.CalrirenNull(m1["mday"]);
                string yyyy = mday.Length >= 4 ? mday.Substring(0, 4) : mday;
                // A full date is printed when the year changes or on a page's first line. After
                // that, the short date appears only when the date differs from the previous
                // item's, so items from the same day share one date cell.
                if (lastYYYY != yyyy || n == 1)
                {
                    PrintDraw.DrawTextW(c, 25, yPos, FormatMday(mday), 10, 11, 5, 5, "B", "R");
                    lastYYYY = yyyy;
                    lastMday = mday;
                }
                else if (lastMday != mday || n == 1)
                {
                    PrintDraw.DrawText(c, 17, yPos, FormatMdayShort(mday), 10, "L", 5, "");
                    lastMday = mday;
                }
            }

            if (string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug))
            {
                PrintDraw.DrawTextW(c, 29, yPos, sn, 9, 34, 5, 5, "", "L");
                PrintDraw.DrawTextW(c, 65, yPos, ku, 9, 34, 5, 5, "", "L");
                PrintDraw.DrawText(c, 101, yPos, un, 9, "L", 5, "");
            }
            else
            {
                PrintDraw.DrawTextW(c, 29, yPos, sname, 9, 34, 5, 5, "", "L");
                PrintDraw.DrawTextW(c, 65, yPos, kug, 9, 34, 5, 5, "", "L");
                PrintDraw.DrawText(c, 101, yPos, unit, 9, "L", 5, "");
            }

            // Item-sum rows use tsu as the quantity and ig as the unit price; the amount is their
            // product truncated to long.
            if (sumByItem)
            {
                decimal tSu = (decimal)V(m1, "tsu");
                decimal tSS = (decimal)V(m1, "ig");
                PrintDraw.DrawText(c, 122, yPos, FmtSu(tSu), 10, "R", 5, "");
                PrintDraw.DrawText(c, 146, yPos, FmtSu(tSS), 10, "R", 5, "");
                PrintDraw.DrawText(c, 170, yPos, ((long)(tSu * tSS)).ToString("#,#"), 10, "R", 5, "");
                tSuSum += tSu;
            }
            else
            {
                string pbg = Calriren.CalrirenNull(m1["pbg"]);
                decimal su = (decimal)V(m1, "su");
                decimal tg = (decimal)V(m1, "tg");
                decimal igU = (decimal)V(m1, "ig");
                // Detail rows pick the purchase or sales price as in type 0 and compute the amount
                // as quantity × price. The pbg text goes in the remarks column.
                decimal suTG = mguH == 11 ? igU : tg;
                decimal suIG = mguH == 11 ? su * igU : su * tg;
                PrintDraw.DrawText(c, 122, yPos, FmtSu(su), 10, "R", 5, "");
                PrintDraw.DrawText(c, 146, yPos, FmtSu(suTG), 10, "R", 5, "");
                PrintDraw.DrawText(c, 170, yPos, ((long)suIG).ToString("#,#"), 10, "R", 5, "");
                PrintDraw.DrawTextW(c, 173, yPos, pbg, 9, 22, 5, 5, "", "L");
                tSuSum += su;
            }

            // n advances after every item, so when the loop ends it points at the first free line.
            n++;
        }

        // 합계수량 또는 백지 줄 (유형0과 동일)
        if (vm.PrintQtySum)
        {
            if (n + 2 < yn2)
            {
                n++;
                PrintDraw.DrawText(c, 105, n * 5 + yn, "※    이     하     여     백    ※", 10, "M", 5, "");
            }
            if (n + 1 >= yn2) yn2++;
            n = yn2 - 1;
            PrintDraw.DrawText(c, 45, n * 5 + yn, "※ 합 계 수 량 ※", 10, "M", 5, "");
            PrintDraw.DrawText(c, 122, n * 5 + yn, FmtSu(tSuSum), 10, "R", 5, "B");
        }
        else if (n < yn2)
        {
            double yPos = n * 5 + yn;
            PrintDraw.DrawText(c, 105, yPos, "※    이     하     여     백    ※", 10, "M", 5, "");
        }

        // The totals show supply, the VAT chosen above and the billed amount, with no
        // carried-forward row.
        DrawBoxB업체청구(c, yn2, yn);
        Draw합계업체(c, yn + yn2 * 5 + 1, gs, temp1, 청구금액, vm);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// 유형2 거래처 내역: 일자/매출(매입)액/부가세/입금(지급)액/할인액/잔액/적요 가로형
    /// </summary>
    private static FixedDocument RenderType2(PCallViewModel vm, DataTable dtMtig)
    {
        var doc = new FixedDocument();
        // This layout is landscape, so both the paginator and every page use PrintMm.A4Landscape.
        doc.DocumentPaginator.PageSize = PrintMm.A4Landscape;
        int mguH = vm.MguIndex == 0 ? 11 : 21;
        var rows = dtMtig.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ToList();
        if (rows.Count == 0) return doc;

        var first = rows[0];
        // Same carried-forward balance as type 0, written in another order: the first row's hms
        // plus its deposit and discount, minus its supply and VAT.
        decimal 이월금액 = (decimal)V(first, "hms") + (decimal)V(first, "ig") + (decimal)V(first, "dcg")
            - (decimal)V(first, "gs") - (decimal)V(first, "vat");

        string igLabel = mguH == 11 ? "매   입   액" : "매   출   액";
        string igLabel2 = mguH == 11 ? "지   급   액" : "입   금   액";

        // yn counts rows 8 units apart starting at y 34. Row 0 of the first page holds the
        // carried-forward amount, so that page fits 19 transactions and each later page fits 20.
        int yn = 0, page = 1;
        var fp = MakePage(PrintMm.A4Landscape);
        var c = GetCanvas(fp);
        Draw매출내역양식(c, vm, igLabel, igLabel2);
        PrintDraw.DrawText(c, 85, 34 + yn * 8, "이    월    금    액", 11, "L", 0, "");
        // The "#,#" format leaves this cell blank when the carried-forward amount is zero.
        PrintDraw.DrawText(c, 215, 34 + yn * 8, ((long)이월금액).ToString("#,#"), 11, "R", 0, "");
        PrintDraw.DrawLine(c, 15, 40 + yn * 8, 275, 40 + yn * 8, 3, null);
        yn++;

        foreach (var m in rows)
        {
            // At a break, the page number and a "continued" note at row 20's position are drawn
            // before the page is added. The new page restarts at row 0 below fresh column
            // headings.
            if (yn >= 20)
            {
                PrintDraw.DrawText(c, 245, 18, $"Page :  {page}", 11, "L", 0, "");
                PrintDraw.DrawText(c, 190, 34 + yn * 8, "--- 다음    페이지에 계속 ---", 11, "L", 0, "");
                doc.Pages.Add(MakeContent(fp));
                fp = MakePage(PrintMm.A4Landscape);
                c = GetCanvas(fp);
                yn = 0; page++;
                Draw매출내역양식(c, vm, igLabel, igLabel2);
            }
            string mday = Calriren.CalrirenNull(m["mday"]);
            decimal gsv = (decimal)V(m, "gs");
            decimal vatv = (decimal)V(m, "vat");
            decimal igv = (decimal)V(m, "ig");
            decimal dcgv = (decimal)V(m, "dcg");
            decimal hmsv = (decimal)V(m, "hms");
            string bigo = Calriren.CalrirenNull(m["bigo"]);
            PrintDraw.DrawText(c, 30, 34 + yn * 8, FormatMday(mday), 11, "M", 0, "");
            // Each figure is truncated to long. The "#,0" format prints zero as 0, unlike the
            // carried-forward cell.
            PrintDraw.DrawText(c, 75, 34 + yn * 8, ((long)gsv).ToString("#,0"), 11, "R", 0, "");
            PrintDraw.DrawText(c, 110, 34 + yn * 8, ((long)vatv).ToString("#,0"), 11, "R", 0, "");
            PrintDraw.DrawText(c, 145, 34 + yn * 8, ((long)igv).ToString("#,0"), 11, "R", 0, "");
            PrintDraw.DrawText(c, 180, 34 + yn * 8, ((long)dcgv).ToString("#,0"), 11, "R", 0, "");
            PrintDraw.DrawText(c, 215, 34 + yn * 8, ((long)hmsv).ToString("#,0"), 11, "R", 0, "");
            if (!string.IsNullOrEmpty(bigo))
                PrintDraw.DrawText(c, 225, 34 + yn * 8, bigo, 11, "L", 0, "");
            PrintDraw.DrawLine(c, 15, 40 + yn * 8, 275, 40 + yn * 8, 3, null);
            yn++;
        }
        // The last page gets its page number here, because the loop numbers only the pages it
        // closes.
        PrintDraw.DrawText(c, 245, 18, $"Page :  {page}", 11, "L", 0, "");
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// Draws the first-page header: the title, the optional stamp at (178, 48), the optional
    /// business details, the customer name, the trading period and the amount due in words and in
    /// figures.
    /// </summary>
    private static void DrawGap청구서(Canvas c, PCallViewModel vm, decimal 청구금액)
    {
        PrintDraw.DrawText(c, 100, 17, "거 래 명 세 (청 구) 서", 18, "M", 0, "");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);
        if (vm.PrintStamp) DrawStamp(c, 178, 48);
        if (vm.PrintBiz)
        {
            PrintDraw.DrawText(c, 20, 29, vm.Saup, 8, "L", 0, "");
            PrintDraw.DrawText(c, 20, 33, $"Tel:{vm.Tel}  {vm.Htel}  {vm.Fax}", 7, "L", 0, "");
        }
        PrintDraw.DrawText(c, 50, 37, vm.Cname, 13, "M", 0, "B");
        PrintDraw.DrawText(c, 80, 37, "귀하", 12, "L", 0, "");
        PrintDraw.DrawLine(c, 20, 42, 90, 42, 3);
        PrintDraw.DrawText(c, 26, 44, "아래와 같이 계산합니다.", 11, "L", 0, "");
        PrintDraw.DrawText(c, 22, 56, "거래일자 :", 11, "L", 0, "");
        // PeriodMode 2 shows the single date Cdate; every other mode shows the Sdate–Edate range.
        string period = vm.PeriodMode == 2 ? vm.Cdate.ToString("yyyy-MM-dd") : $"{vm.Sdate:yyyy-MM-dd}-{vm.Edate:yyyy-MM-dd}";
        PrintDraw.DrawText(c, 43, 56, period, 11, "L", 0, "");
        PrintDraw.DrawLine(c, 20, 61, 90, 61, 3);
        PrintDraw.DrawText(c, 21, 68, "합계금액 :", 11, "L", 0, "");
        // The amount in words comes from Calriren.CalrirenHan applied to the amount truncated to
        // long. The figures beside it format the decimal itself.
        PrintDraw.DrawTextW(c, 43, 68, Calriren.CalrirenHan((decimal)(long)청구금액, "한글"), 12, 80, 4, 5, "", "L");
        // With a zero amount, "#,#" yields nothing, so only the brackets and the backslash remain.
        string suspicious = $"( \\{청구금액:#,#} )";
        PrintDraw.DrawTextW(c, 164, 68, suspicious, 12, 38, 0, 5, "", "R");
    }

    /// <summary>
    /// Continuation header: the same title and period as the first page plus the page number, with
    /// no customer block, stamp or amount.
    /// </summary>
    private static void DrawEul청구서(Canvas c, PCallViewModel vm, int pg)
    {
        PrintDraw.DrawText(c, 100, 17, "거 래 명 세 (청 구) 서", 18, "M", 0, "");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);
        PrintDraw.DrawText(c, 22, 37, "거 래 일 자 :", 11, "L", 0, "");
        string period = vm.PeriodMode == 2 ? vm.Cdate.ToString("yyyy-MM-dd") : $"{vm.Sdate:yyyy-MM-dd}-{vm.Edate:yyyy-MM-dd}";
        PrintDraw.DrawText(c, 45, 37, period, 11, "L", 0, "");
        PrintDraw.DrawText(c, 170, 37, $"Page : {pg}", 11, "L", 0, "");
    }

    /// <summary>
    /// Draws the landscape heading for type 2 on every page. The purchase or sales title comes from
    /// MguIndex, then the period and customer name, then column headings whose two amount labels
    /// come from the caller.
    /// </summary>
    private static void Draw매출내역양식(Canvas c, PCallViewModel vm, string igLabel, string igLabel2)
    {
        string title = vm.MguIndex == 0 ? "<<  매 입 처  내 역  >>" : "<<  매 출 처  내 역  >>";
        PrintDraw.DrawText(c, 140, 5, title, 16, "M", 0, "");
        string per = vm.PeriodMode == 2 ? $" 기 간 : {vm.Cdate:yyyy-MM-dd}" : $" 기 간 : {vm.Sdate:yyyy-MM-dd} - {vm.Edate:yyyy-MM-dd}";
        PrintDraw.DrawText(c, 25, 18, per + "       " + vm.Cname, 12, "L", 0, "");
        PrintDraw.DrawLine(c, 15, 24, 275, 24, 5);
        PrintDraw.DrawText(c, 23, 26, "일        자 ", 12, "L", 0, "");
        PrintDraw.DrawText(c, 53, 26, igLabel, 12, "L", 0, "");
        PrintDraw.DrawText(c, 88, 26, "부   가   세", 12, "L", 0, "");
        PrintDraw.DrawText(c, 123, 26, igLabel2, 12, "L", 0, "");
        PrintDraw.DrawText(c, 158, 26, "할   인   액", 12, "L", 0, "");
        PrintDraw.DrawText(c, 193, 26, "잔        액", 12, "L", 0, "");
        PrintDraw.DrawText(c, 228, 26, "적               요", 12, "L", 0, "");
        PrintDraw.DrawLine(c, 15, 32, 275, 32, 5);
    }

    // 유형0 전용 표: [일자][품명][규격][단위][수량][단가][금액][잔액]
    private static void DrawBoxB일반청구(Canvas c, int li, int yn)
    {
        // The column widths add up to 181, the same width as the "continued" strip and the totals
        // rows, so all boxes line up from x 15. The 5 passed here equals the 5-unit line step the
        // callers use.
        PrintDraw.DrawBoxB(c, 15, yn, 5, li, new double[] { 3, 1, 1 },
            new double[] { 12, 36, 36, 10, 15, 24, 24, 24 },
            new[] { "일자", "품        명", "규        격", "단위", "수 량", "단   가", "금    액", "잔    액" },
            11, "");
    }

    // 유형1 전용 표: [일자][품명][규격][단위][수량][단가][금액][비고]
    private static void DrawBoxB업체청구(Canvas c, int li, int yn)
    {
        // Same grid and widths as the type 0 box; only the last heading differs.
        PrintDraw.DrawBoxB(c, 15, yn, 5, li, new double[] { 3, 1, 1 },
            new double[] { 12, 36, 36, 10, 15, 24, 24, 24 },
            new[] { "일자", "품        명", "규        격", "단위", "수 량", "단   가", "금    액", "비    고" },
            11, "");
    }

    /// <summary>
    /// Draws one cell, 181 wide, at the given y with the "continued on next page" text, placed just
    /// under a full page's table.
    /// </summary>
    private static void DrawLine이월(Canvas c, int yn)
    {
        PrintDraw.DrawBoxB(c, 15, yn, 6, 1, new double[] { 3, 1, 1 },
            new double[] { 181 },
            new[] { "※  다 음  페 이 지 에  계 속  ※" },
            10, "");
    }

    /// <summary>
    /// Draws two boxed rows 6 units apart. The first holds supply, VAT and their sum; the second
    /// holds the carried-forward amount, deposits plus discounts, and the billed amount. The
    /// figures are written into the empty cells, and the footer is added only when enabled and not
    /// empty.
    /// </summary>
    private static void Draw합계일반(Canvas c, int yn, decimal 공급가액, decimal 부가세, decimal 이월금액,
        decimal 입금할인, decimal 청구금액, PCallViewModel vm)
    {
        PrintDraw.DrawBoxB(c, 15, yn, 6, 1, new double[] { 3, 1, 1 },
            new double[] { 20, 40, 20, 40, 20, 41 },
            new[] { "공급가액", "", "부가세액", "", "합계금액", "" }, 11, "");
        PrintDraw.DrawText(c, 70, yn + 1.5, ((long)공급가액).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 130, yn + 1.5, ((long)부가세).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 190, yn + 1.5, ((long)(공급가액 + 부가세)).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawBoxB(c, 15, yn + 6, 6, 1, new double[] { 3, 1, 1 },
            new double[] { 20, 40, 20, 40, 20, 41 },
            new[] { "이월금액", "", "입금할인", "", "청구금액", "" }, 11, "");
        PrintDraw.DrawText(c, 70, yn + 7.5, ((long)이월금액).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 130, yn + 7.5, ((long)입금할인).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 190, yn + 7.5, ((long)청구금액).ToString("#,0"), 11, "R", 0, "B");
        if (vm.PrintFooter && !string.IsNullOrEmpty(vm.FooterText))
            PrintDraw.DrawText(c, 20, yn + 13.5, vm.FooterText, 12, "L", 0, "B");
    }

    /// <summary>
    /// Single totals row for type 1. The third cell shows the billed amount passed in, which is
    /// supply plus the VatMode VAT, so the footer sits at y + 7.5.
    /// </summary>
    private static void Draw합계업체(Canvas c, int yn, decimal 공급가액, decimal 부가세, decimal 청구금액, PCallViewModel vm)
    {
        PrintDraw.DrawBoxB(c, 15, yn, 6, 1, new double[] { 3, 1, 1 },
            new double[] { 20, 40, 20, 40, 20, 41 },
            new[] { "공급가액", "", "부가세액", "", "합계금액", "" }, 11, "");
        PrintDraw.DrawText(c, 70, yn + 1.5, ((long)공급가액).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 130, yn + 1.5, ((long)부가세).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 190, yn + 1.5, ((long)청구금액).ToString("#,0"), 11, "R", 0, "B");
        if (vm.PrintFooter && !string.IsNullOrEmpty(vm.FooterText))
            PrintDraw.DrawText(c, 20, yn + 7.5, vm.FooterText, 12, "L", 0, "B");
    }

    /// <summary>
    /// 유형3/유형4 거래명세 표 - [일자][품명][규격][단위][수량][단가][금액] 머리행과 가로선, 행 높이 6, 폰트 11.
    /// </summary>
    private static void DrawBox일반청구B(Canvas c, int li, int yn)
    {
        PrintDraw.DrawLine(c, 17, yn, 192, yn, 5);
        PrintDraw.DrawText(c, 19, yn + 2, "일  자", 11, "L", 0, "");
        PrintDraw.DrawText(c, 34, yn + 2, "품                명", 11, "L", 0, "");
        PrintDraw.DrawText(c, 74, yn + 2, "규            격", 11, "L", 0, "");
        PrintDraw.DrawText(c, 114, yn + 2, "단  위", 11, "L", 0, "");
        PrintDraw.DrawText(c, 134, yn + 2, "수  량", 11, "L", 0, "");
        PrintDraw.DrawText(c, 149, yn + 2, "단      가", 11, "L", 0, "");
        PrintDraw.DrawText(c, 175, yn + 2, "금      액", 11, "L", 0, "");
        PrintDraw.DrawLine(c, 17, yn + 8, 192, yn + 8, 5);
        // The closing rule is placed from the line count: li lines of 6 units put it at yn + li ×
        // 6 + 4. That is exactly where the type 3 and type 4 callers start their totals block.
        PrintDraw.DrawLine(c, 17, yn + li * 6 + 4, 192, yn + li * 6 + 4, 5);
    }

    /// <summary>
    /// Unlike the boxed type 0 strip, this writes only centred text just below the last rule.
    /// </summary>
    private static void DrawLine이월B(Canvas c, int yn)
    {
        PrintDraw.DrawText(c, 100, yn + 2, "※  다 음  페 이 지 에  계 속  ※", 11, "M", 0, "");
    }

    /// <summary>
    /// Plain-text totals for type 3 between two rules 14 units apart. The first row holds supply,
    /// VAT and their sum; the second holds the carried-forward amount, deposits with discounts, and
    /// the billed amount.
    /// </summary>
    private static void Draw합계일반B(Canvas c, int yn, decimal 공급가액, decimal 부가세, decimal 이월금액,
        decimal 입금할인, decimal 청구금액, PCallViewModel vm)
    {
        PrintDraw.DrawLine(c, 17, yn, 192, yn, 5);
        PrintDraw.DrawText(c, 20, yn + 2, "공급가액 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 65, yn + 2, ((long)공급가액).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 80, yn + 2, "부 가 세 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 120, yn + 2, ((long)부가세).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 140, yn + 2, "합계금액 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 188, yn + 2, ((long)(공급가액 + 부가세)).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 20, yn + 8, "이월잔액 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 65, yn + 8, ((long)이월금액).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 80, yn + 8, "입금할인 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 120, yn + 8, ((long)입금할인).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 140, yn + 8, "청구금액 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 188, yn + 8, ((long)청구금액).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawLine(c, 17, yn + 14, 192, yn + 14, 5);
        if (vm.PrintFooter && !string.IsNullOrEmpty(vm.FooterText))
            PrintDraw.DrawText(c, 20, yn + 15, vm.FooterText, 12, "L", 0, "B");
    }

    // 유형4 합계 줄: 공급가액/부가세/합계금액 3항목만(이월금액/입금할인/청구금액 행 없음).
    private static void Draw합계업체B(Canvas c, int yn, decimal 공급가액, decimal 부가세, decimal 청구금액, PCallViewModel vm)
    {
        PrintDraw.DrawLine(c, 17, yn, 192, yn, 5);
        PrintDraw.DrawText(c, 20, yn + 2, "공급가액 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 65, yn + 2, ((long)공급가액).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 80, yn + 2, "부 가 세 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 120, yn + 2, ((long)부가세).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawText(c, 140, yn + 2, "합계금액 :", 11, "L", 0, "");
        PrintDraw.DrawText(c, 188, yn + 2, ((long)청구금액).ToString("#,0"), 11, "R", 0, "");
        PrintDraw.DrawLine(c, 17, yn + 8, 192, yn + 8, 5);
        if (vm.PrintFooter && !string.IsNullOrEmpty(vm.FooterText))
            PrintDraw.DrawText(c, 20, yn + 9, vm.FooterText, 12, "L", 0, "B");
    }

    /// <summary>
    /// Removes dashes. When at least eight characters remain, it returns characters 2–3, 4–5 and
    /// 6–7 joined by slashes, so a yyyyMMdd or yyyy-MM-dd value becomes yy/MM/dd. Null or empty
    /// input gives an empty string, and shorter values are returned unchanged, dashes included.
    /// </summary>
    private static string FormatMday(string? mday)
    {
        if (string.IsNullOrEmpty(mday)) return "";
        string s = mday.Replace("-", "");
        if (s.Length >= 8) return $"{s.Substring(2, 2)}/{s.Substring(4, 2)}/{s.Substring(6, 2)}";
        return mday;
    }
    /// <summary>
    /// Drops the leading "yy/" from an eight-character result, leaving MM/dd; anything shorter is
    /// returned as it is.
    /// </summary>
    private static string FormatMdayShort(string mday)
    {
        string m = FormatMday(mday);
        return m.Length >= 8 ? m.Substring(3) : m;
    }

    /// <summary>
    /// 유형3 거래명세(현잔액) - 유형0과 같은 헤더/합계 계산, 행 높이 6.
    /// [일자][품명][규격][단위][수량][단가][금액], 거래마다 마지막 줄에 현잔액을 표시한다.
    /// </summary>
    private static FixedDocument RenderType3(PCallViewModel vm, DataTable dtMtig, DataTable dtTsan)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        int mguH = vm.MguIndex == 0 ? 11 : 21;
        var rows = dtMtig.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ToList();
        if (rows.Count == 0) return doc;

        decimal gs = rows.Sum(r => (decimal)V(r, "gs"));
        decimal vat = rows.Sum(r => (decimal)V(r, "vat"));
        decimal iG = rows.Sum(r => (decimal)V(r, "dcg") + (decimal)V(r, "ig"));
        var first = rows[0];
        // Same carried-forward balance and billed amount as type 0.
        decimal iW = (decimal)V(first, "hms") - ((decimal)V(first, "gs") + (decimal)V(first, "vat")) + (decimal)V(first, "dcg") + (decimal)V(first, "ig");
        decimal 청구금액 = iW + gs + vat - iG;

        int page = 1, n = 1, yn = 74, yn2 = 33;
        decimal suSum = 0;

        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        DrawGap청구서(c, vm, 청구금액);

        double yy = n * 6 + yn + 4;
        PrintDraw.DrawText(c, 74, yy, "※ 이 월 금 액 ※", 11, "M", 6, "");
        PrintDraw.DrawText(c, 190, yy, ((long)iW).ToString("#,0"), 11, "R", 6, "B");
        n++;

        string lastYYYY = "";
        for (int gi = 0; gi < rows.Count; gi++)
        {
            var m = rows[gi];
            string mday = Calriren.CalrirenNull(m["mday"]);
            int no1 = Convert.ToInt32(m["no1"]);
            decimal hms = (decimal)V(m, "hms");
            decimal use = (decimal)V(m, "gs");
            decimal vatR = (decimal)V(m, "vat");
            decimal dcg = (decimal)V(m, "dcg");
            decimal ig = (decimal)V(m, "ig");
            int vx = Convert.ToInt32(m["vx"] == DBNull.Value ? 0 : m["vx"]);

            var listI = dtTsan.AsEnumerable()
                .Where(r => Calriren.CalrirenNull(r["mday"]) == mday && Convert.ToInt32(r["no1"]) == no1)
                .OrderBy(r => Convert.ToInt32(r["no2"])).ToList();

            bool drewTsan = false;
            // lastY starts at the transaction's own line, so the "current balance" text has a
            // place even when the transaction has no items and no summary lines. That text is
            // written on whichever line the transaction used last.
            double lastY = n * 6 + yn + 4;
            for (int ti = 0; ti < listI.Count; ti++)
            {
                var m1 = listI[ti];

                // The table box is drawn over the n lines used and the "continued" text just below
                // it, before the page is added.
                if (n >= yn2)
                {
                    DrawBox일반청구B(c, n, yn);
                    DrawLine이월B(c, yn + n * 6 + 4);
                    doc.Pages.Add(MakeContent(fp));
                    page++;
                    fp = MakePage(PrintMm.A4Portrait);
                    c = GetCanvas(fp);
                    DrawEul청구서(c, vm, page);
                    n = 1; yn = 43; yn2 = 37;
                }

                double yPos = n * 6 + yn + 4;
                string yyyy = mday.Length >= 4 ? mday.Substring(0, 4) : mday;
                if (lastYYYY != yyyy || n == 1)
                {
                    PrintDraw.DrawTextW(c, 8, yPos, FormatMday(mday), 11, 11, 6, 6, "B", "L");
                    lastYYYY = yyyy;
                }
                else
                {
                    PrintDraw.DrawText(c, 18, yPos, FormatMdayShort(mday), 11, "L", 6, "");
                }

                string sname = Calriren.CalrirenNull(m1["sname"]);
                string kug = Calriren.CalrirenNull(m1["kug"]);
                string unit = Calriren.CalrirenNull(m1["unit"]);
                string sn = Calriren.CalrirenNull(m1["sn"]);
                string ku = Calriren.CalrirenNull(m1["ku"]);
                string un = Calriren.CalrirenNull(m1["un"]);
                decimal su = (decimal)V(m1, "su");
                decimal tg = (decimal)V(m1, "tg");
                decimal igD = (decimal)V(m1, "ig");
                decimal tgm = mguH == 11 ? igD : tg;
                // Unlike type 0, the amount is computed as quantity × unit price instead of being
                // read from an amount column.
                decimal suTg = mguH == 11 ? su * igD : su * tg;

                if (string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug))
                {
                    PrintDraw.DrawTextW(c, 34, yPos, sn, 11, 39, 6, 5, "", "L");
                    PrintDraw.DrawTextW(c, 74, yPos, ku, 11, 39, 6, 5, "", "L");
                    PrintDraw.DrawText(c, 114, yPos, un, 11, "L", 6, "");
                }
                else
                {
                    PrintDraw.DrawTextW(c, 34, yPos, sname, 11, 39, 6, 5, "", "L");
                    PrintDraw.DrawTextW(c, 74, yPos, kug, 11, 39, 6, 5, "", "L");
                    PrintDraw.DrawText(c, 114, yPos, unit, 11, "L", 6, "");
                }

                PrintDraw.DrawText(c, 140, yPos, FmtSu(su), 11, "R", 6, "");
                PrintDraw.DrawText(c, 165, yPos, FmtSu(tgm), 11, "R", 6, "");
                PrintDraw.DrawText(c, 190, yPos, ((long)suTg).ToString("#,#"), 11, "R", 6, "");

                suSum += su;
                lastY = yPos;
                drewTsan = true;
                if (ti < listI.Count - 1) n++;
            }

            // 공급가액/부가세 행
            if (use != 0 || vatR != 0)
            {
                if (drewTsan) n++;
                double yPos = n * 6 + yn + 4;
                string vx1 = vx >= 0 && vx < 6 ? new[] { "별도", "청구", "포함", "없음", "수정", "" }[vx] : "";
                PrintDraw.DrawText(c, 34, yPos, $"공급가액: {use:#,#}", 9, "L", 6, "B");
                PrintDraw.DrawText(c, 74, yPos, $"부가세액: {vatR:#,#}", 9, "L", 6, "B");
                PrintDraw.DrawText(c, 114, yPos, vx1, 8, "L", 6, "B");
                PrintDraw.DrawText(c, 124, yPos, $"합계금액: {use + vatR:#,#}", 9, "L", 6, "B");
                lastY = yPos;
                drewTsan = true;
            }

            // 입금액/할인액 행
            if (ig != 0 || dcg != 0)
            {
                if (drewTsan) n++;
                double yPos = n * 6 + yn + 4;
                string labelIg = mguH == 11 ? "지급액" : "입금액";
                string vx1 = vx >= 0 && vx < 7 ? new[] { "현금", "은행", "어음", "카드", "기타", "상품권", "" }[vx] : "";
                decimal igS = vm.DepositNegSign ? -ig : ig;
                decimal dcgS = vm.DepositNegSign ? -dcg : dcg;
                PrintDraw.DrawText(c, 124, yPos, $"{labelIg}: {igS:#,#}", 9, "L", 6, "B");
                PrintDraw.DrawText(c, 74, yPos, $"할인액: {dcgS:#,#}", 9, "L", 6, "B");
                PrintDraw.DrawText(c, 114, yPos, vx1, 8, "L", 6, "B");
                lastY = yPos;
                drewTsan = true;
            }

            // 현잔액
            PrintDraw.DrawText(c, 164, lastY, $"현잔액: {(long)hms:#,#}", 9, "L", 6, "B");

            if (gi < rows.Count - 1) n++;
        }

        // Same end-of-list rule as type 0, on the 6-unit grid, with the quantity sum under the
        // column at x 140.
        if (vm.PrintQtySum)
        {
            if (n + 2 < yn2)
            {
                n++;
                PrintDraw.DrawText(c, 100, n * 6 + yn + 4, "※    이     하     여     백    ※", 10, "M", 6, "");
            }
            if (n + 1 >= yn2) yn2++;
            n = yn2 - 1;
            PrintDraw.DrawText(c, 74, n * 6 + yn + 4, "※ 합 계 수 량 ※", 10, "M", 6, "");
            PrintDraw.DrawText(c, 140, n * 6 + yn + 4, FmtSu(suSum), 10, "R", 6, "B");
        }
        else if (n < yn2)
        {
            double yPos = n * 6 + yn + 4;
            PrintDraw.DrawText(c, 100, yPos, "※    이     하     여     백    ※", 10, "M", 6, "");
        }

        // Here the box and the totals follow the content: the box spans n + 1 lines and the totals
        // start at its closing rule, so a short statement ends partway down the page.
        DrawBox일반청구B(c, n + 1, yn);
        Draw합계일반B(c, yn + (n + 1) * 6 + 4, gs, vat, iW, iG, 청구금액, vm);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// 유형4 거래명세 - 일자순 품목 내역 + 공급가액/부가세/합계금액 (부가세는 VatMode에 따름).
    /// </summary>
    private static FixedDocument RenderType4(PCallViewModel vm, DataTable dtMtig, DataTable dtTsan)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        int mguH = vm.MguIndex == 0 ? 11 : 21;
        var rows = dtMtig.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ToList();
        if (rows.Count == 0) return doc;

        decimal gs = rows.Sum(r => (decimal)V(r, "gs"));
        decimal vat = rows.Sum(r => (decimal)V(r, "vat"));
        // VAT is chosen from VatMode exactly as in type 1.
        decimal temp1;
        switch (vm.VatMode)
        {
            case 0: temp1 = (int)(gs / 10); break;
            case 1: temp1 = vat; break;
            default: temp1 = 0; break;
        }
        decimal 청구금액 = gs + temp1;

        // Items are printed by date, transaction number and line number; the transactions
        // contribute only the totals.
        var items = dtTsan.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ThenBy(r => Convert.ToInt32(r["no2"])).ToList();
        if (items.Count == 0) return doc;

        int page = 1, n = 1, yn = 74, yn2 = 33;
        decimal sumQty = 0;
        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        DrawGap청구서(c, vm, 청구금액);

        string lastYYYY = "";
        string lastMday = "";

        foreach (var it in items)
        {
            if (n >= yn2)
            {
                DrawBox일반청구B(c, n, yn);
                DrawLine이월B(c, yn + n * 6 + 4);
                doc.Pages.Add(MakeContent(fp));
                page++;
                fp = MakePage(PrintMm.A4Portrait);
                c = GetCanvas(fp);
                DrawEul청구서(c, vm, page);
                n = 1; yn = 43; yn2 = 37;
            }
            double yPos = n * 6 + yn + 4;
            string mday = Calriren.CalrirenNull(it["mday"]);
            string yyyy = mday.Length >= 4 ? mday.Substring(0, 4) : mday;
            // A full date is printed on a year change or at the top of a page, and a short date
            // only when the date changes, so items from the same day share one date cell.
            if (lastYYYY != yyyy || n == 1)
            {
                PrintDraw.DrawTextW(c, 8, yPos, FormatMday(mday), 11, 11, 6, 6, "B", "L");
                lastYYYY = yyyy; lastMday = mday;
            }
            else if (lastMday != mday)
            {
                PrintDraw.DrawText(c, 18, yPos, FormatMdayShort(mday), 11, "L", 6, "");
                lastMday = mday;
            }

            string sname = Calriren.CalrirenNull(it["sname"]);
            string kug = Calriren.CalrirenNull(it["kug"]);
            string unit = Calriren.CalrirenNull(it["unit"]);
            string sn = Calriren.CalrirenNull(it["sn"]);
            string ku = Calriren.CalrirenNull(it["ku"]);
            string un = Calriren.CalrirenNull(it["un"]);
            decimal su = (decimal)V(it, "su");
            decimal tg = (decimal)V(it, "tg");
            decimal igD = (decimal)V(it, "ig");
            decimal tgm = mguH == 11 ? igD : tg;
            decimal suTg = mguH == 11 ? su * igD : su * tg;

            if (string.IsNullOrEmpty(sname) && string.IsNullOrEmpty(kug))
            {
                PrintDraw.DrawTextW(c, 34, yPos, sn, 11, 39, 6, 5, "", "L");
                PrintDraw.DrawTextW(c, 74, yPos, ku, 11, 39, 6, 5, "", "L");
                PrintDraw.DrawText(c, 114, yPos, un, 11, "L", 6, "");
            }
            else
            {
                PrintDraw.DrawTextW(c, 34, yPos, sname, 11, 39, 6, 5, "", "L");
                PrintDraw.DrawTextW(c, 74, yPos, kug, 11, 39, 6, 5, "", "L");
                PrintDraw.DrawText(c, 114, yPos, unit, 11, "L", 6, "");
            }
            PrintDraw.DrawText(c, 144, yPos, FmtSu(su), 11, "R", 6, "");
            PrintDraw.DrawText(c, 165, yPos, FmtSu(tgm), 11, "R", 6, "");
            PrintDraw.DrawText(c, 190, yPos, ((long)suTg).ToString("#,#"), 11, "R", 6, "");

            sumQty += su;
            // n advances after every item, so it ends on the first free line.
            n++;
        }

        if (vm.PrintQtySum)
        {
            if (n + 2 < yn2)
            {
                n++;
                PrintDraw.DrawText(c, 100, n * 6 + yn + 4, "※    이     하     여     백    ※", 10, "M", 6, "");
            }
            if (n + 1 >= yn2) yn2++;
            n = yn2 - 1;
            PrintDraw.DrawText(c, 74, n * 6 + yn + 4, "※ 합 계 수 량 ※", 10, "M", 6, "");
            PrintDraw.DrawText(c, 144, n * 6 + yn + 4, FmtSu(sumQty), 10, "R", 6, "B");
        }
        else if (n < yn2)
        {
            double yPos = n * 6 + yn + 4;
            PrintDraw.DrawText(c, 100, yPos, "※    이     하     여     백    ※", 10, "M", 6, "");
        }

        // Box and totals follow the content as in type 3, with the three-figure totals row.
        DrawBox일반청구B(c, n + 1, yn);
        Draw합계업체B(c, yn + (n + 1) * 6 + 4, gs, temp1, 청구금액, vm);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// 유형5 매출손익계산서 - 일자별 매출액/매출원가/손익/할인/입금 + 합계. 세로형.
    /// </summary>
    private static FixedDocument RenderType5(PCallViewModel vm, DataTable dtWega)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Rows are ordered by date, then no1; an empty table gives an empty document.
        var rows = dtWega.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ToList();
        if (rows.Count == 0) return doc;

        decimal tStg = 0, tSig = 0, tSon = 0, tDcg = 0, tIg = 0;
        // Rows are 7 units apart at y = n × 7 + yn0 + 2, with up to 27 rows per page. Every page
        // has the same title block, so yn0 and yn2 stay fixed across breaks.
        int page = 1, n = 1, yn0 = 43, yn2 = 28;
        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        Draw매출손익_타이틀(c, vm, page);

        string lastYYYY = "";
        for (int gi = 0; gi < rows.Count; gi++)
        {
            var m = rows[gi];
            // At a break, only the table box over the n rows used is drawn. The column totals keep
            // accumulating on the next page.
            if (n >= yn2)
            {
                DrawBoxB매출손익(c, n, yn0);
                doc.Pages.Add(MakeContent(fp));
                page++;
                fp = MakePage(PrintMm.A4Portrait);
                c = GetCanvas(fp);
                Draw매출손익_타이틀(c, vm, page);
                n = 1;
            }
            double yPos = n * 7 + yn0 + 2;
            string dt = FormatMday(Calriren.CalrirenNull(m["mday"]));
            // lastYYYY holds the whole formatted date here, so a date is printed when it differs
            // from the previous row's or on a page's first row.
            if (lastYYYY != dt || n == 1)
            {
                PrintDraw.DrawText(c, 32, yPos, dt, 10, "M", 0, "");
                lastYYYY = dt;
            }
            decimal stg = (decimal)V(m, "stg");
            decimal sig = (decimal)V(m, "sig");
            decimal dcg = (decimal)V(m, "dcg");
            decimal ig = (decimal)V(m, "ig");
            // Profit is sales minus cost; for example, stg 120,000 and sig 90,000 give 30,000. It
            // is summed into tSon like the other columns.
            decimal son = stg - sig;
            PrintDraw.DrawText(c, 69, yPos, ((long)stg).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 94, yPos, ((long)sig).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 119, yPos, ((long)son).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 144, yPos, ((long)dcg).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 169, yPos, ((long)ig).ToString("#,0"), 10, "R", 0, "");
            tStg += stg; tSig += sig; tSon += son; tDcg += dcg; tIg += ig;
            if (gi < rows.Count - 1) n++;
        }

        // The final box spans n + 1 rows, one more than the last row used, and the totals row sits
        // right below it at yn0 + (n + 1) × 7 + 1.
        DrawBoxB매출손익(c, n + 1, yn0);
        Draw합계매출손익(c, yn0 + (n + 1) * 7 + 1, tStg, tSig, tSon, tDcg, tIg);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// Title block repeated on every page. PeriodMode 0 shows the date range, 2 shows the single
    /// date, and any other value shows only the label; dates use the yy/MM/dd pattern.
    /// </summary>
    private static void Draw매출손익_타이틀(Canvas c, PCallViewModel vm, int pg)
    {
        PrintDraw.DrawText(c, 100, 17, "매 출 손 익 계 산 서", 18, "M", 0, "");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);
        string period = vm.PeriodMode switch
        {
            0 => $"기간 : {vm.Sdate:yy/MM/dd} - {vm.Edate:yy/MM/dd}",
            2 => $"기간 : {vm.Cdate:yy/MM/dd}",
            _ => $"기간 :"
        };
        PrintDraw.DrawText(c, 22, 37, period, 10, "L", 0, "");
        PrintDraw.DrawText(c, 100, 37, vm.Cname, 11, "M", 0, "");
        PrintDraw.DrawText(c, 170, 37, $"Page : {pg}", 10, "L", 0, "");
    }

    /// <summary>
    /// The widths add up to 25 × 6 + 20 = 170 from x 20. The 7 passed here equals the 7-unit row
    /// step of the renderer.
    /// </summary>
    private static void DrawBoxB매출손익(Canvas c, int li, int yn)
    {
        PrintDraw.DrawBoxB(c, 20, yn, 7, li, new double[] { 3, 1, 1 },
            new double[] { 25, 25, 25, 25, 25, 25, 20 },
            new[] { "매출일자", "매 출 액", "매출원가", "손    익", "할    인", "입    금", "비    고" },
            11, "");
    }

    /// <summary>
    /// One boxed totals row with its label in the first cell. The five sums are right-aligned at
    /// the same x positions as the data columns above.
    /// </summary>
    private static void Draw합계매출손익(Canvas c, int yn, decimal 매출액, decimal 매출원가, decimal 손익, decimal 할인, decimal 입금)
    {
        PrintDraw.DrawBoxB(c, 20, yn, 7, 1, new double[] { 3, 1, 1 },
            new double[] { 25, 25, 25, 25, 25, 25, 20 },
            new[] { "※ 합계 ※", "", "", "", "", "", "" }, 11, "");
        PrintDraw.DrawText(c, 69, yn + 2, ((long)매출액).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 94, yn + 2, ((long)매출원가).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 119, yn + 2, ((long)손익).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 144, yn + 2, ((long)할인).ToString("#,0"), 11, "R", 0, "B");
        PrintDraw.DrawText(c, 169, yn + 2, ((long)입금).ToString("#,0"), 11, "R", 0, "B");
    }

    /// <summary>
    /// 유형6 매출반품내역 - 세로형, 일자/품명/규격/단위/수량/단가/금액 표.
    /// 단가는 MguIndex가 0이면 ig, 아니면 tg 기준.
    /// </summary>
    private static FixedDocument RenderType6(PCallViewModel vm, DataTable dtMban)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Return lines are ordered by date, no1 and no2; an empty table gives an empty document.
        var rows = dtMban.AsEnumerable().OrderBy(r => Calriren.CalrirenNull(r["mday"])).ThenBy(r => Convert.ToInt32(r["no1"])).ThenBy(r => Convert.ToInt32(r["no2"])).ToList();
        if (rows.Count == 0) return doc;

        // MguIndex 0 takes ig as the unit price; any other value takes tg.
        bool mg = vm.MguIndex == 0;
        decimal tSu = 0, tIg = 0;
        int page = 1, n = 1, yn0 = 43, yn2 = 28;
        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        Draw반품내역_타이틀(c, vm, page);

        string lastYYYY = "";
        for (int gi = 0; gi < rows.Count; gi++)
        {
            var m = rows[gi];
            if (n >= yn2)
            {
                DrawBoxB반품내역(c, n, yn0);
                doc.Pages.Add(MakeContent(fp));
                page++;
                fp = MakePage(PrintMm.A4Portrait);
                c = GetCanvas(fp);
                Draw반품내역_타이틀(c, vm, page);
                n = 1;
            }
            double yPos = n * 7 + yn0 + 2;
            string dt = FormatMday(Calriren.CalrirenNull(m["mday"]));
            if (lastYYYY != dt || n == 1)
            {
                PrintDraw.DrawText(c, 25, yPos, dt, 10, "M", 0, "");
                lastYYYY = dt;
            }
            decimal su = (decimal)V(m, "su");
            decimal igs = mg ? (decimal)V(m, "ig") : (decimal)V(m, "tg");
            // For example, su 2.5 and a price of 333 give u 832.5, which prints as 832.
            decimal u = su * igs;
            string sname = Calriren.CalrirenNull(m["sname"]);
            string kug = Calriren.CalrirenNull(m["kug"]);
            string unit;
            // When both the name and the spec are empty, all three text columns switch to sn, ku
            // and un.
            if (sname == "" && kug == "")
            {
                sname = Calriren.CalrirenNull(m["sn"]);
                kug = Calriren.CalrirenNull(m["ku"]);
                unit = Calriren.CalrirenNull(m["un"]);
            }
            else
            {
                unit = Calriren.CalrirenNull(m["unit"]);
            }
            PrintDraw.DrawText(c, 36, yPos, sname, 10, "L", 0, "");
            PrintDraw.DrawText(c, 76, yPos, kug, 10, "L", 0, "");
            PrintDraw.DrawText(c, 120, yPos, unit, 10, "M", 0, "");
            PrintDraw.DrawText(c, 144, yPos, FmtSu(su), 10, "R", 0, "");
            PrintDraw.DrawText(c, 169, yPos, ((long)igs).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 194, yPos, ((long)u).ToString("#,0"), 10, "R", 0, "");
            tSu += su;
            // Adds the truncated amount, so the total matches the sum of the printed amounts: two
            // rows of 832.5 add 1,664, not 1,665.
            tIg += (long)u;
            if (gi < rows.Count - 1) n++;
        }

        // As in type 5, the last box spans one row more than used and the totals row follows
        // directly under it.
        DrawBoxB반품내역(c, n + 1, yn0);
        Draw합계반품내역(c, yn0 + (n + 1) * 7 + 1, tSu, tIg);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// Same period and page-number rules as the profit title, at slightly different positions and
    /// with the return-list title.
    /// </summary>
    private static void Draw반품내역_타이틀(Canvas c, PCallViewModel vm, int pg)
    {
        PrintDraw.DrawText(c, 100, 18, "매 출 반 품 내 역 서", 18, "M", 0, "");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);
        string period = vm.PeriodMode switch
        {
            0 => $"기간 : {vm.Sdate:yy/MM/dd} - {vm.Edate:yy/MM/dd}",
            2 => $"기간 : {vm.Cdate:yy/MM/dd}",
            _ => $"기간 :"
        };
        PrintDraw.DrawText(c, 17, 39, period, 10, "L", 0, "");
        PrintDraw.DrawText(c, 100, 39, vm.Cname, 11, "M", 0, "");
        PrintDraw.DrawText(c, 175, 39, $"Page : {pg}", 10, "L", 0, "");
    }

    private static void DrawBoxB반품내역(Canvas c, int li, int yn)
    {
        // The widths add up to 20 + 40 + 40 + 10 + 20 + 25 + 25 = 180 from x 15, with the same
        // 7-unit row step.
        PrintDraw.DrawBoxB(c, 15, yn, 7, li, new double[] { 3, 1, 1 },
            new double[] { 20, 40, 40, 10, 20, 25, 25 },
            new[] { "일  자", "품      명", "규      격", "단위", "수 량", "단  가", "금    액" },
            11, "");
    }

    /// <summary>
    /// Totals row with its label in the third cell. Quantity and amount sit under their columns at
    /// x 144 and x 194.
    /// </summary>
    private static void Draw합계반품내역(Canvas c, int yn, decimal 수량, decimal 금액)
    {
        PrintDraw.DrawBoxB(c, 15, yn, 7, 1, new double[] { 3, 1, 1 },
            new double[] { 20, 40, 40, 10, 20, 25, 25 },
            new[] { "", "", "※ 합계 ※", "", "", "", "" }, 11, "");
        PrintDraw.DrawText(c, 144, yn + 2, ((long)수량).ToString("#,0"), 10, "R", 0, "B");
        PrintDraw.DrawText(c, 194, yn + 2, ((long)금액).ToString("#,0"), 10, "R", 0, "B");
    }

    /// <summary>
    /// 유형7 월별집계내역 - 이월금액 + 월별 공급가액/부가세/합계/입금/할인/잔액.
    /// </summary>
    private static FixedDocument RenderType7(PCallViewModel vm, decimal 이월금액, DataTable dtWolbyeol)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;

        // Months are printed in the table's own order, with no sorting. An empty table still gives
        // one page that holds only the carried-forward row.
        var rows = dtWolbyeol.AsEnumerable().ToList();
        int page = 1, n = 1, yn0 = 43, yn2 = 30;
        // 잔액 starts at the carried-forward amount and carries across pages as a running balance.
        decimal 잔액 = 이월금액;
        var fp = MakePage(PrintMm.A4Portrait);
        var c = GetCanvas(fp);
        Draw월별집계_타이틀(c, vm, page);
        double yPos = n * 7 + yn0;
        PrintDraw.DrawText(c, 30, yPos, "이월금액", 10, "M", 0, "");
        PrintDraw.DrawText(c, 189, yPos, ((long)잔액).ToString("#,0"), 10, "R", 0, "");
        n++;

        for (int gi = 0; gi < rows.Count; gi++)
        {
            var m = rows[gi];
            // At a break, the box is drawn for yn2 rows, the full page height, rather than for the
            // rows used.
            if (n >= yn2)
            {
                DrawBoxB월별집계(c, yn2, yn0);
                doc.Pages.Add(MakeContent(fp));
                page++;
                fp = MakePage(PrintMm.A4Portrait);
                c = GetCanvas(fp);
                Draw월별집계_타이틀(c, vm, page);
                n = 1;
            }
            double y = n * 7 + yn0;
            string ym = Calriren.CalrirenNull(m["ym"]);
            decimal xgs = (decimal)V(m, "xgs");
            decimal xvat = (decimal)V(m, "xvat");
            decimal xig = (decimal)V(m, "xig");
            decimal xdcg = (decimal)V(m, "xdcg");
            PrintDraw.DrawText(c, 30, y, ym, 10, "M", 0, "");
            PrintDraw.DrawText(c, 64, y, ((long)xgs).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 89, y, ((long)xvat).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 114, y, ((long)(xgs + xvat)).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 139, y, ((long)xig).ToString("#,0"), 10, "R", 0, "");
            PrintDraw.DrawText(c, 164, y, ((long)xdcg).ToString("#,0"), 10, "R", 0, "");
            // Each month adds its supply and VAT and removes its deposits and discounts. For
            // example, 100,000 + (50,000 + 5,000) − 30,000 − 0 = 125,000.
            잔액 += (xgs + xvat) - xig - xdcg;
            PrintDraw.DrawText(c, 189, y, ((long)잔액).ToString("#,0"), 10, "R", 0, "");
            if (gi < rows.Count - 1) n++;
        }

        // The last page's box spans n + 1 rows; this layout draws no totals row.
        DrawBoxB월별집계(c, n + 1, yn0);
        doc.Pages.Add(MakeContent(fp));
        return doc;
    }

    /// <summary>
    /// Title block repeated on every page. It follows the same PeriodMode rule as the other titles
    /// but omits the spaces around the colon and the dash.
    /// </summary>
    private static void Draw월별집계_타이틀(Canvas c, PCallViewModel vm, int pg)
    {
        PrintDraw.DrawText(c, 100, 17, "월 별 집 계 내 역", 18, "M", 0, "");
        PrintDraw.DrawLine(c, 65, 25, 135, 25, 6);
        string period = vm.PeriodMode switch
        {
            0 => $"기간 :{vm.Sdate:yy/MM/dd}-{vm.Edate:yy/MM/dd}",
            2 => $"기간 :{vm.Cdate:yy/MM/dd}",
            _ => $"기간 :"
        };
        PrintDraw.DrawText(c, 22, 37, period, 10, "L", 0, "");
        PrintDraw.DrawText(c, 100, 37, vm.Cname, 11, "M", 0, "");
        PrintDraw.DrawText(c, 170, 37, $"Page : {pg}", 10, "L", 0, "");
    }

    private static void DrawBoxB월별집계(Canvas c, int li, int yn)
    {
        // The widths add up to 20 + 25 × 6 = 170 from x 20, one column per monthly figure.
        PrintDraw.DrawBoxB(c, 20, yn, 7, li, new double[] { 3, 1, 1 },
            new double[] { 20, 25, 25, 25, 25, 25, 25 },
            new[] { "년-월", "공급가액", "부가세", "합계금액", "입금액", "할인액", "잔    액" },
            11, "");
    }

    // 도장 이미지(bmp/도장.bmp)를 25.4mm 크기로 배치
    private static void DrawStamp(Canvas c, double x, double y)
    {
        // The image is looked up in the bmp folder under the application's base directory. When
        // the file is missing, the page simply prints without a stamp.
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmp", "도장.bmp");
        if (!File.Exists(path)) return;
        // Any failure while loading or placing the image is caught and ignored, so the page still
        // prints, without the stamp.
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards. Freeze makes the bitmap read-only, so it can be used from any thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            // The image is stretched into a 25.4 × 25.4 square with its top-left corner at (x, y),
            // and all four values are converted through PrintMm.Dip.
            var img = new System.Windows.Controls.Image
            {
                Source = bi,
                Width = PrintMm.Dip(25.4),
                Height = PrintMm.Dip(25.4),
                Stretch = Stretch.Fill
            };
            Canvas.SetLeft(img, PrintMm.Dip(x));
            Canvas.SetTop(img, PrintMm.Dip(y));
            c.Children.Add(img);
        }
        catch { }
    }
}
