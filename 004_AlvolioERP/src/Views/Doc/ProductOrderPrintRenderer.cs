/*
 * Draws order sheets into an A4 FixedDocument, with one section per icode. Rows must arrive
 * grouped by icode, then mday, then scode, because the loop only compares each row with its
 * neighbours. RenderLoop walks the rows once and carries the current canvas, line and column as
 * running state. Each canvas gets its title when it is created, and its grid from DrawForm only
 * when it is finished. A full page ends with a continuation box, and the section resumes on a new
 * canvas.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Services;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 지정 기간으로 필터된 발주 dt 를 거래처별로 FixedDocument 에 출력.
///
/// dt: icode / mday / scode / Sn / Sk / Sit / name / su / pbg
/// </summary>
public static class ProductOrderPrintRenderer
{
    public static FixedDocument Render(
        System.Data.DataTable dt,
        ProductOrderPrintSettings s,
        string dateFrom,                       // "YYYY-MM-DD"
        string dateTo,                         // "YYYY-MM-DD"
        Dictionary<int, (string Name, string Tel, string Fax)> gereCache)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = PrintMm.A4Portrait;
        // With no rows, the document is returned with its page size set but with no pages.
        if (dt.Rows.Count == 0) return doc;
        RenderLoop(doc, dt, s, dateFrom, dateTo, gereCache);
        return doc;
    }

    private static void RenderLoop(
        FixedDocument doc, System.Data.DataTable dt,
        ProductOrderPrintSettings s, string dateFrom, string dateTo,
        Dictionary<int, (string Name, string Tel, string Fax)> gereCache)
    {
        // _cLn = (_check1 && _check2) ? 10 : 8
        // _rows = (_check1 && _check2) ? 24 : 30
        int cLn = s.Check1 && s.Check2 ? 10 : 8;
        // cLn is the line height and rows is the number of lines per page. With both checks, each
        // cell stacks three texts, so the page holds 24 lines of 10. Otherwise it holds 30 lines
        // of 8. The table is 240 high either way.
        int rows = s.Check1 && s.Check2 ? 24 : 30;
        int ln = 1;            // 페이지 row 카운터 (1부터 시작)
        int colN = 0;          // 한 행에 사용한 칼럼수 (1~10)
        int pg = 0;            // 페이지(인쇄 단위) 카운터
        // preScode is reset to -1 at every new section and date, which makes the next row start a
        // new product line.
        long preScode = -1;
        bool isSameProduct = false;
        double html1Sum = 0;
        double yy = 0;
        double x2 = 0;

        int preIcode = -1;
        string preDate = "";
        // c stays null until the first row opens a page.
        System.Windows.Controls.Canvas c = null!;

        for (int k = 0; k < dt.Rows.Count; k++)
        {
            var r = dt.Rows[k];
            bool last = k == dt.Rows.Count - 1;
            int iCode = Calriren.CalrirenInt(r["icode"]);
            string mday = Calriren.CalrirenNull(r["mday"]);
            long scode = Calriren.CalrirenInt(r["scode"]);
            var name = Calriren.CalrirenNull(r["name"]);
            var su = Calriren.CalrirenDec(r["su"]);
            var pbg = Calriren.CalrirenNull(r["pbg"]);

            // 신규 거래처(icode)면 페이지 종료 후 새 페이지 시작
            if (preIcode != iCode)
            {
                // Finishes the previous section's page with its grid before the new section starts
                // on its own page. On the first row there is no page yet.
                if (c != null) DrawForm(c, rows, cLn);
                c = NewCanvas(doc);
                pg++;
                // Line, column, product and sum state restart with each section, but pg does not,
                // so page numbers run on across all sections.
                ln = 1; colN = 0; preScode = -1; html1Sum = 0;
                preIcode = iCode;
                preDate = mday;
                DrawTitle(c, preIcode, dateFrom, dateTo, pg, s, gereCache);
                ln++;
                yy = 34 + (ln - 1) * cLn;
                PrintDraw.DrawTextW(c, 11, yy, "=====> " + CalrirenWdate(preDate), 10, 48, cLn);
            }

            // 입고일자 변경되면 라인 2개(일자 옆 표시 + 다음줄 일자)
            if (preDate != mday)
            {
                ln += 2;
                if (ln >= rows)
                {
                    DrawForm(c, rows, cLn);
                    // The continuation box sits just under the table. With 30 lines of 8, yy = 34
                    // + 240 + 1 = 275.
                    yy = 34 + cLn * rows + 1;
                    DrawContinue(c, yy);
                    c = NewCanvas(doc);
                    pg++;
                    DrawTitle(c, preIcode, dateFrom, dateTo, pg, s, gereCache);
                    ln = 2;
                }
                preDate = mday;
                yy = 34 + (ln - 1) * cLn;
                PrintDraw.DrawTextW(c, 11, yy, "=====> " + CalrirenWdate(preDate), 10, 48, cLn);
                // Makes the first row under the new date open a new product line, even if its
                // scode matches the previous row.
                preScode = -1;
            }

            // 같은 업체(scode)면 칼럼수(colN) 증가, 새 업체면 ln++ 후 다음 라인
            if (preScode == scode)
            {
                colN++;
                // Each line has ten quantity columns. An eleventh row of the same product wraps
                // onto a new line that starts at column 1.
                if (colN > 10) { ln++; colN = 1; }
                isSameProduct = true;
            }
            else
            {
                preScode = scode;
                ln++; colN = 1; isSameProduct = false;
            }

            if (ln > rows)
            {
                DrawForm(c, rows, cLn);
                yy = 34 + cLn * rows + 1;
                DrawContinue(c, yy);
                c = NewCanvas(doc);
                pg++;
                DrawTitle(c, preIcode, dateFrom, dateTo, pg, s, gereCache);
                ln = 2;
            }

            yy = 34 + (ln - 1) * cLn;
            // Columns start at 80 (10 + 60 + 10 from DrawForm's widths) and step by 12. Column 1
            // gives x2 = 86 and column 10 gives 194.
            x2 = 80 + colN * 12 - 6;
            // The label and unit are written only on a product's first line, not on the lines it
            // wraps onto.
            if (colN == 1 && !isSameProduct)
            {
                var sn = Calriren.CalrirenNull(r["Sn"]);
                var sk = Calriren.CalrirenNull(r["Sk"]);
                var sit = Calriren.CalrirenNull(r["Sit"]);
                PrintDraw.DrawTextW(c, 11, yy,
                    sn + " " + sk,
                    fontSize: 9, boxW: 48, boxH: cLn);
                PrintDraw.DrawTextW(c, 75, yy, sit, fontSize: 9, boxW: 10, boxH: cLn, align: "M");
            }
            // Check1 adds the first three characters of name above the quantity. Check2 together
            // with Check1 also adds pbg between them, which is why cLn is 10 in that mode.
            if (s.Check1 && s.Check2)
            {
                PrintDraw.DrawTextW(c, x2, yy, Calriren_NA3(name),     fontSize: 7, boxW: 10, boxH: 4, align: "M");
                PrintDraw.DrawTextW(c, x2, yy + 3, Calriren_NA3X(pbg), fontSize: 7, boxW: 10, boxH: 3, align: "M");
                PrintDraw.DrawTextW(c, x2, yy + 6, ((long)su).ToString("#,0"), fontSize: 9, boxW: 10, boxH: 4, fontBIU: "B", align: "M");
            }
            else if (s.Check1)
            {
                PrintDraw.DrawTextW(c, x2, yy, Calriren_NA3(name), fontSize: 7, boxW: 10, boxH: 4, align: "M");
                PrintDraw.DrawTextW(c, x2, yy + 4, ((long)su).ToString("#,0"), fontSize: 9, boxW: 10, boxH: 4, fontBIU: "B", align: "M");
            }
            else
            {
                PrintDraw.DrawTextW(c, x2, yy, ((long)su).ToString("#,0"), fontSize: 9, boxW: 10, boxH: cLn, fontBIU: "B", align: "M");
            }

            html1Sum += (double)su;

            // 같은 코드(scode) 다음 행이 없으면 합계 출력
            bool totEnd = last;
            if (!totEnd)
            {
                var next = dt.Rows[k + 1];
                long nsc = Calriren.CalrirenInt(next["scode"]);
                var nmday = Calriren.CalrirenNull(next["mday"]);
                int nic = Calriren.CalrirenInt(next["icode"]);
                // A row is its product's last when it is the final row, or when the next row has
                // another icode, scode or mday. The total is then drawn on this row's line.
                totEnd = preScode != nsc || preDate != nmday || preIcode != nic;
            }
            if (totEnd)
            {
                PrintDraw.DrawTextW(c, 69, yy, ((long)html1Sum).ToString("#,0"), fontSize: 9, boxW: 15, boxH: 8, fontBIU: "B", align: "R");
                html1Sum = 0;
            }
        }
        // The last open page still needs its grid.
        if (c != null) DrawForm(c, rows, cLn);
    }

    private static void DrawForm(Canvas c, int rows, int cLn)
    {
        // The widths sum to 190, which matches DrawContinue's box. The quantity columns are 12
        // wide to match the x2 step.
        var ln = new[] { 60.0, 10, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12 };
        var ct = new[] { "품 명  및  규 격", "단위", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
        PrintDraw.DrawBoxB(c, 10, 34, cLn, rows, new[] { 3.0, 1.0, 1.0 }, ln, ct, fontSize: 10);
    }

    private static void DrawContinue(Canvas c, double yy)
    {
        var ln = new[] { 190.0 };
        var ct = new[] { "※   다 음 페 이 지 계 속   ※" };
        PrintDraw.DrawBoxB(c, 10, yy, 6, 1, new[] { 3.0, 1.0, 1.0 }, ln, ct, fontSize: 9);
    }

    private static void DrawTitle(
        Canvas c, int iCode, string dateFrom, string dateTo, int pg,
        ProductOrderPrintSettings s,
        Dictionary<int, (string Name, string Tel, string Fax)> gereCache)
    {
        var (gname, gtel, gfax) = ("", "", "");
        // A missing cache entry leaves the name blank. The Tel/Fax line is drawn only when at
        // least one of them is non-empty.
        if (gereCache.TryGetValue(iCode, out var g)) (gname, gtel, gfax) = g;
        PrintDraw.DrawText(c, 105, 15, gname, 15, "M");
        if (!string.IsNullOrEmpty(gtel) || !string.IsNullOrEmpty(gfax))
            PrintDraw.DrawText(c, 105, 23, "Tel." + gtel + ", Fax." + gfax, 8, "M");
        PrintDraw.DrawLine(c, 70, 21.5, 140, 21.5, stroke: 1);
        PrintDraw.DrawLine(c, 70, 22,   140, 22,   stroke: 3);
        PrintDraw.DrawText(c, 13, 29, CalrirenWdate(dateFrom) + "~" + CalrirenWdate(dateTo), 10, "L");
        // The right-hand block comes from SupplierCache and is identical on every page.
        PrintDraw.DrawText(c, 197, 17, SupplierCache.Name, 10, "R", 0, "B");
        PrintDraw.DrawText(c, 197, 21, "TEL:" + SupplierCache.Tel, 8, "R");
        PrintDraw.DrawText(c, 197, 24, "FAX:" + SupplierCache.Fax, 8, "R");
        PrintDraw.DrawText(c, 197, 29, $"Page = {pg}", 10, "R");
    }

    private static Canvas NewCanvas(FixedDocument doc)
    {
        // Each page gets one canvas covering the whole page, and all of that page's drawing goes
        // onto the returned canvas.
        var page = new FixedPage { Width = PrintMm.A4Portrait.Width, Height = PrintMm.A4Portrait.Height };
        var canvas = new Canvas { Width = page.Width, Height = page.Height };
        page.Children.Add(canvas);
        var pageContent = new PageContent();
        ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
        // Pages appear in the order RenderLoop requests them.
        doc.Pages.Add(pageContent);
        return canvas;
    }

    private static string Calriren_NA3(string s) => s.Length > 3 ? s.Substring(0, 3) : s;

    /// <summary>단가(pbg) 표시 — 숫자면 천단위 구분 + 6자리 제한, 아니면 앞 3글자.</summary>
    private static string Calriren_NA3X(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // A numeric pbg is truncated to a whole number and grouped, so "12500.7" becomes "12,500".
        // The result is then cut to six characters.
        if (decimal.TryParse(s, out var d))
        {
            var v = ((long)d).ToString("N0");
            return v.Length > 6 ? v.Substring(0, 6) : v;
        }
        return s.Length > 3 ? s.Substring(0, 3) : s;
    }

    private static string CalrirenWdate(string ymd)
    {
        if (string.IsNullOrEmpty(ymd)) return "";
        if (DateTime.TryParse(ymd, out var d))
            return $"{d.Year % 100}년{d.Month}월{d.Day}일";
        return ymd;
    }
}
