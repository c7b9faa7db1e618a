/*
 * Reads a CP949 list of forms, and for a chosen form a CP949 mapping file that names header cells
 * to rewrite and the column bindings and row range of a repeating item block. ExportTemplate opens
 * the form's .xlsx template, rewrites the header cells and writes one row per non-empty item, with
 * bold section rows for "@@" and subtotal rows for "@#". It then deletes the unused block rows and
 * resets the print area so it ends at the footer. Rows per page come from a row break inside the
 * block, else from margins and row heights, else a fixed 38. The workbook is saved to the caller's
 * path, and that path is returned.
 */
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Infrastructure;

namespace Alvolio.ERP.Services;

/// <summary>
/// 견적서 폼템플릿 Excel 내보내기 서비스.
///
/// 파일 포맷 (EUC-KR):
///   템플릿      : 확장자를 .xlsx 로 바꾼 파일을 ClosedXML 로 엶
///   _.cfg       : "@상단@",셀,구분,바인드종류,페이지  → 페이지=0:첫,1:연속,2:마지막
///                 "@반복@",시작행,끝행,단위행수
///                 "@반복",열,바인드종류,-,"리터럴"
/// 양식종류.txt : 명칭,템플릿파일,매핑파일,is_base
/// </summary>
public class KenfExcelTemplateService
{
    // CP949 등 코드페이지 인코딩 사용을 위해 등록
    static KenfExcelTemplateService()
    {
        // The static constructor runs before any member, so GetEncoding(949) in LoadForms and
        // ParseMapping always finds the code page provider; without it, .NET throws for code page
        // 949.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 1. 양식 목록 로드 (양식종류.txt 파싱)
    // ══════════════════════════════════════════════════════════════════════════
    public List<KenfFormEntry> LoadForms(string templateDir)
    {
        // A missing index file yields an empty list rather than an error.
        var list = new List<KenfFormEntry>();
        var path = Path.Combine(templateDir, "양식종류.txt");
        if (!File.Exists(path)) return list;

        foreach (var ln in File.ReadAllLines(path, System.Text.Encoding.GetEncoding(949)))
        {
            var s = ln.Trim();
            if (string.IsNullOrEmpty(s)) continue;
            // 형식: "명칭","템플릿파일","매핑파일","is_base"
            // 따옴표 쌍으로 감싸져 있으므로 콤마로 분리 후 따옴표 제거
            var p = s.Split(',');
            // Fields are taken by comma position, so a comma inside quotes starts a new field;
            // lines with fewer than four fields or an empty name are skipped, and only a fourth
            // field of exactly "1" sets is_base.
            if (p.Length < 4) continue;
            var nm = p[0].Trim().Trim('"');
            var tf = p[1].Trim().Trim('"');
            var mf = p[2].Trim().Trim('"');
            var bs = p[3].Trim().Trim('"');
            if (string.IsNullOrEmpty(nm)) continue;
            list.Add(new KenfFormEntry(nm, tf, mf, bs == "1"));
        }
        return list;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 2. 매핑 파일 파싱
    // ══════════════════════════════════════════════════════════════════════════
    private sealed class HeaderDef
    {
        public string Cell { get; init; } = "";
        public byte   Gu   { get; init; }
        public int    Page { get; init; }
    }

    private sealed class ColDef
    {
        public string Col     { get; init; } = "";
        public byte   Bind    { get; init; }
        public string Literal { get; init; } = "";
    }

    /// <summary>
    /// StartRow, EndRow and UnitRows stay 0 unless a block-range line is read, and StartRow 0 makes
    /// ExportTemplate skip item writing entirely.
    /// </summary>
    private sealed class MappingResult
    {
        public List<HeaderDef> Headers  { get; } = [];
        public List<ColDef>    ColDefs  { get; } = [];
        public int StartRow  { get; set; }
        public int EndRow    { get; set; }
        public int UnitRows  { get; set; }
    }

    // 매핑 파일은 CP949(ANSI) 인코딩
    private static MappingResult ParseMapping(string mappingPath)
    {
        var result = new MappingResult();
        if (!File.Exists(mappingPath)) return result;

        foreach (var line in File.ReadAllLines(mappingPath, System.Text.Encoding.GetEncoding(949)))
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            // 따옴표 쌍으로 감싸진 행 파싱: 값을 콤마로 분리 후 따옴표 제거
            var parts = trimmed.Split(',');
            // Because shorter lines are dropped here, f2 and f3 always exist; only f4 can be
            // missing, and then it is "". Unparsable numbers become 0 through TryParse.
            if (parts.Length < 4) continue;

            var tag   = parts[0].Trim().Trim('"');
            var f1    = parts[1].Trim().Trim('"');
            var f2    = parts.Length > 2 ? parts[2].Trim().Trim('"') : "";
            var f3    = parts.Length > 3 ? parts[3].Trim().Trim('"') : "";
            var f4    = parts.Length > 4 ? parts[4].Trim().Trim('"') : ""; // 최대 5필드

            // Tags are matched by exact equality: "@반복@" with the trailing @ is the block range,
            // "@반복" without it is a column binding, and any other tag is ignored.
            if (tag == "@상단@")
            {
                byte.TryParse(f2, out var gu);
                int.TryParse(f4, out var page);
                result.Headers.Add(new HeaderDef { Cell = f1, Gu = gu, Page = page });
            }
            else if (tag == "@반복@")
            {
                // "@반복@",시작행,끝행,단위행수
                int.TryParse(f1, out var sr);
                int.TryParse(f2, out var er);
                int.TryParse(f3, out var ur);
                // A later block-range line overwrites an earlier one, so only the last one counts.
                result.StartRow = sr;
                result.EndRow   = er;
                result.UnitRows = ur;
            }
            else if (tag == "@반복")
            {
                // "@반복",열,바인드종류,-,리터럴
                byte.TryParse(f2, out var bind);
                result.ColDefs.Add(new ColDef { Col = f1, Bind = bind, Literal = f4 });
            }
        }
        return result;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 3. Excel 내보내기
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// form의 템플릿을 열어 헤더 + 상품 목록을 채운 뒤 savePath에 저장.
    /// 저장 후 xlsx 파일 경로를 반환.
    /// </summary>
    public string ExportTemplate(KenfViewModel vm, KenfFormEntry form, string templateDir, string savePath)
    {
        // The template's listed extension is always replaced with .xlsx, while the mapping file
        // name is used exactly as listed.
        var tplFile  = Path.Combine(templateDir, Path.ChangeExtension(form.TemplateFile, ".xlsx"));
        var mapFile  = Path.Combine(templateDir, form.MappingFile);

        if (!File.Exists(tplFile))
            throw new FileNotFoundException($"템플릿 파일을 찾을 수 없습니다: {tplFile}");

        var mapping  = ParseMapping(mapFile);
        var headers  = mapping.Headers;
        var colDefs  = mapping.ColDefs;
        var (startRow, endRow, unitRows) = ((int, int, int))(mapping.StartRow, mapping.EndRow, mapping.UnitRows);

        using var wb = new XLWorkbook(tplFile);
        // Only the first worksheet is filled.
        var ws = wb.Worksheets.First();

        // ── 3-1. 헤더 치환 ──────────────────────────────────────────────────
        // 출력제목: 선택값이 없으면 견적서
        var 제목내용 = vm.SelectedPrintTitle ?? "견적서";
        // Each header cell's current text goes to KenfSangHoBienHwan.Transform with its kind code,
        // page number and title, and the result replaces it; any failure skips only that cell.
        foreach (var hd in headers)
        {
            try
            {
                var cell = ws.Cell(hd.Cell);
                var orig = cell.GetValue<string>();
                var repl = KenfSangHoBienHwan.Transform(hd.Gu, orig, hd.Page, vm, 제목내용);
                cell.SetValue(repl);
            }
            catch { /* 잘못된 셀 주소 무시 */ }
        }

        // ── 3-2. 상품 목록 기입 ─────────────────────────────────────────────
        if (startRow > 0 && colDefs.Count > 0)
        {
            // 빈 항목(상품 없는 행) 제외
            var items = vm.Items
                .Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname)
                          || !string.IsNullOrWhiteSpace(it.MasterSname) || it.Su > 0 || it.Tg > 0)
                .ToList();

            // Rows with no code, names, quantity or total have already been dropped. curRow walks
            // the sheet, while iSeq numbers only ordinary product rows, so section and subtotal
            // rows do not use up a sequence number.
            int curRow = startRow, iSeq = 1;

            // Writing stops once curRow passes EndRow, or never when EndRow is 0; for example,
            // start 10 and end 20 allow 11 rows, including section and subtotal rows.
            foreach (var it in items)
            {
                // 끝행 초과 시 중단
                if (curRow > endRow && endRow > 0) break;

                var sname = it.Sname ?? "";
                // Sname shorter than two characters gives an empty prefix, so it falls through to
                // the ordinary row path.
                var head  = sname.Length >= 2 ? sname.Substring(0, 2) : "";

                // 도입부 @@
                if (head == "@@")
                {
                    foreach (var cd in colDefs.Where(c => c.Bind == 3 || c.Bind == 11))
                    {
                        try
                        {
                            var c = ws.Cell($"{cd.Col}{curRow}");
                            c.SetValue(sname.Length > 2 ? sname.Substring(2) : "");
                            c.Style.Font.Bold = true;
                        }
                        catch { }
                    }
                    curRow++;
                    continue;
                }

                // 도입부 @#
                if (head == "@#")
                {
                    foreach (var cd in colDefs)
                    {
                        try
                        {
                            // Tg 0 stays blank, values 81–83 take the slash-separated parts of
                            // Kug, and unmatched bindings print the column literal; an empty
                            // result leaves the template cell untouched.
                            string txt = cd.Bind switch
                            {
                                3 or 11 => "--- 계 ---",
                                8       => it.Tg == 0 ? "" : it.Tg.ToString("#,#"),
                                81      => GetKugPart(it.Kug, 0),
                                82      => GetKugPart(it.Kug, 1),
                                83      => GetKugPart(it.Kug, 2),
                                _       => cd.Literal
                            };
                            if (string.IsNullOrEmpty(txt)) continue;
                            var c = ws.Cell($"{cd.Col}{curRow}");
                            c.SetValue(txt);
                            if (cd.Bind is 3 or 11) c.Style.Font.Bold = true;
                        }
                        catch { }
                    }
                    curRow++;
                    continue;
                }

                // 일반 상품 행
                foreach (var cd in colDefs)
                {
                    try
                    {
                        // KenfBindField.Get supplies the value, and the column literal replaces an
                        // empty one; unlike subtotal rows, an empty value is still written and
                        // clears the template text.
                        var val = KenfBindField.Get(cd.Bind, it, iSeq);
                        if (val == "" && cd.Literal != "") val = cd.Literal;
                        ws.Cell($"{cd.Col}{curRow}").SetValue(val);
                    }
                    catch { }
                }
                iSeq++;
                curRow++;
            }

            // 사용하지 않은 @반복 행을 삭제하고, 인쇄영역을 footer 끝까지로 다시 지정한다.
            if (startRow > 0 && endRow > 0)
            {
                // footerCount is the number of used rows below EndRow, e.g. last used row 45 and
                // end 40 give 5; filled counts every written row, including section and subtotal
                // rows.
                var srcLastRow  = ws.LastRowUsed()?.RowNumber() ?? endRow;
                var footerCount = Math.Max(0, srcLastRow - endRow);
                var filled      = Math.Max(0, curRow - startRow);
                var (firstCap, contCap) = DeterminePageCapacities(ws, startRow, endRow, unitRows, footerCount);

                int totalRowsNeeded;
                // Extra pages are rounded up to full pages: firstCap 30, contCap 38 and filled 50
                // give ceil(20/38)=1 extra page, so 68 rows are kept.
                if (filled <= firstCap)
                    totalRowsNeeded = firstCap;
                else
                {
                    var extra = (int)Math.Ceiling((double)(filled - firstCap) / contCap);
                    totalRowsNeeded = firstCap + extra * contCap;
                }

                // Clamped to EndRow; deleting the rows after it moves the footer up under the
                // data. For example, start 10, 30 rows needed and end 60 delete rows 40–60.
                var lastDataRow = Math.Min(startRow + totalRowsNeeded - 1, endRow);
                if (lastDataRow < endRow)
                {
                    try { ws.Rows(lastDataRow + 1, endRow).Delete(); } catch { }
                }

                // After the deletion the footer ends footerCount rows below the last data row,
                // e.g. 39 + 5 = 44.
                var footerStartRow = lastDataRow + footerCount;

                try
                {
                    // Page-fit values and the column span are read before PrintAreas.Clear,
                    // because GetPrintArea* read the existing area; a PagesWide of 0 becomes 1.
                    var keepWide = ws.PageSetup.PagesWide;
                    var keepTall = ws.PageSetup.PagesTall;
                    var firstCol = GetPrintAreaFirstColumn(ws);
                    var lastCol  = GetPrintAreaLastColumn(ws);
                    ws.PageSetup.PrintAreas.Clear();
                    ws.PageSetup.PrintAreas.Add($"{firstCol}1:{lastCol}{footerStartRow}");
                    ws.PageSetup.PagesWide = keepWide > 0 ? keepWide : 1;
                    ws.PageSetup.PagesTall = keepTall;
                }
                catch { }
            }
        }

        // ── 3-3. 저장 ────────────────────────────────────────────────────────
        wb.SaveAs(savePath);
        return savePath;
    }

    // '/' 로 나눈 인덱스(0,1,2) 토큰 — 후행/빈 토큰도 유지해야 구분·색상 위치가 어긋나지 않음
    private static string GetKugPart(string kug, int idx)
    {
        // Split keeps empty tokens, so "A//C" gives "" for index 1 and "C" for index 2, and an
        // index past the end gives "".
        var parts = (kug ?? "").Split('/');
        return idx >= parts.Length ? "" : parts[idx].Trim();
    }

    // @반복 블록의 페이지별 가용 행수를 계산.
    // PageSetup.RowBreaks 에서 @반복 범위 안의 첫 분리행을 찾고,
    // 없으면 마진/행 높이로 계산한다. 첫 페이지는 footer(예: 배송비행) 행수를 뺀 상품 슬롯 수.
    private static (int firstCap, int contCap) DeterminePageCapacities(
        IXLWorksheet ws, int startRow, int endRow, int unitRows, int footerCount)
    {
        try
        {
            // Only a break at or after StartRow and before EndRow counts. With start 10 and first
            // break 40, contCap is 31, and the first page loses footerCount rows but keeps at
            // least 1.
            var breaksAfterRepeat = ws.PageSetup.RowBreaks
                .Where(b => b >= startRow && b < endRow)
                .OrderBy(b => b)
                .ToList();

            if (breaksAfterRepeat.Count >= 1)
            {
                var contCap = breaksAfterRepeat[0] - startRow + 1;
                var firstCap = Math.Max(1, contCap - footerCount);
                return (firstCap, contCap);
            }
        }
        catch { /* PageSetup 접근 실패 시 아래 페이지 높이 계산 사용 */ }

        try
        {
            // Margins in inches times 72 give points, against an 842-point page. Margins of 0.75
            // each leave 734; with 200 header points, 5 footer rows and 15.8-point rows, firstCap
            // is floor(455/15.8)=28 and contCap is floor(655/15.8)=41.
            double topMargin    = ws.PageSetup.Margins.Top    * 72.0; // inch → points
            double bottomMargin = ws.PageSetup.Margins.Bottom * 72.0;
            var paperPointHeight = 842.0; // A4-like fallback when paper size is unavailable/custom.
            var usagePointsAvailable = paperPointHeight - topMargin - bottomMargin;

            double headerPointHeight = 0;
            for (int r = 1; r < startRow; r++) headerPointHeight += ws.Row(r).Height;
            var unitPointHeight = ws.Row(startRow).Height;
            if (unitPointHeight <= 0) unitPointHeight = 15.8;

            var footerPointHeight = footerCount * unitPointHeight;
            var firstCap = (int)Math.Floor((usagePointsAvailable - headerPointHeight - footerPointHeight) / unitPointHeight);
            var contCap  = (int)Math.Floor((usagePointsAvailable - footerPointHeight) / unitPointHeight);

            if (firstCap > 0 && contCap > 0) return (firstCap, contCap);
        }
        catch { }

        // Reached when the sheet has no usable break and the height calculation fails or gives a
        // non-positive result.
        return (Math.Max(1, 38 - footerCount), 38); // 최후 폴백
    }

    /// <summary>
    /// Both helpers read the first existing print area; without one, the first column is A and the
    /// last is the last used column, or column 8 when nothing is used.
    /// </summary>
    private static string GetPrintAreaFirstColumn(IXLWorksheet ws)
    {
        try
        {
            var area = ws.PageSetup.PrintAreas.FirstOrDefault();
            if (area is not null)
                return XLHelper.GetColumnLetterFromNumber(area.FirstColumn().ColumnNumber());
        }
        catch { }
        return "A";
    }

    private static string GetPrintAreaLastColumn(IXLWorksheet ws)
    {
        try
        {
            var area = ws.PageSetup.PrintAreas.FirstOrDefault();
            if (area is not null)
                return XLHelper.GetColumnLetterFromNumber(area.LastColumn().ColumnNumber());
        }
        catch { }
        var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 8; // 기본 H
        return XLHelper.GetColumnLetterFromNumber(lastCol);
    }
}
