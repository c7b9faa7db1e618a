/*
 * The built-in quote sheet of the Excel save dialog: one worksheet with the quote's header (number,
 * date, customer, title), one row per non-empty item and the supply/VAT/total lines, saved to the
 * caller's path, which is returned.
 */
using ClosedXML.Excel;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Services;

public class KenfExcelService
{
    /// <summary>
    /// Returns the path it was given after saving. Any exception from building or saving the
    /// workbook propagates to the caller.
    /// </summary>
    public string? ExportBasic(KenfViewModel vm, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("견적서");

        ws.Cell(1, 1).SetValue(string.IsNullOrWhiteSpace(vm.SelectedPrintTitle) ? "견적서" : vm.SelectedPrintTitle);
        // The merge spans A1:H1, matching the eight item columns, so the title is centred over the
        // table.
        ws.Range(1, 1, 1, 8).Merge().Style.Font.SetBold().Font.SetFontSize(16)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(3, 1).SetValue("견적번호"); ws.Cell(3, 2).SetValue(vm.KcodeText);
        ws.Cell(3, 5).SetValue("견적일자"); ws.Cell(3, 6).SetValue(vm.Kday.ToString("yyyy-MM-dd"));
        // The customer cell prefers GereBname and uses Cname when GereBname is blank.
        ws.Cell(4, 1).SetValue("거래처");   ws.Cell(4, 2).SetValue(string.IsNullOrWhiteSpace(vm.GereBname) ? vm.Cname : vm.GereBname);
        ws.Cell(4, 5).SetValue("전화");     ws.Cell(4, 6).SetValue(vm.Tel);
        ws.Cell(5, 1).SetValue("제목");     ws.Cell(5, 2).SetValue(vm.Bg2);

        // The header sits at row 7, leaving row 6 empty between the quote details and the item
        // table.
        const int head = 7;
        string[] cols = { "순번", "품명", "규격", "단위", "수량", "단가", "금액", "비고" };
        for (int c = 0; c < cols.Length; c++) ws.Cell(head, c + 1).SetValue(cols[c]);
        ws.Range(head, 1, head, cols.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);

        int row = head;
        // An item counts as filled if it has a code, a name, a master name, or a positive quantity
        // or price. Blank grid rows are skipped, so the serial numbers have no gaps.
        foreach (var it in vm.Items.Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname)
                                             || !string.IsNullOrWhiteSpace(it.MasterSname) || it.Su > 0 || it.Tg > 0))
        {
            row++;
            // row - head gives the serial number: the first item, on row 8, gets 1.
            ws.Cell(row, 1).SetValue(row - head);
            // Name, spec and unit typed on the item win over the product master values, unless
            // they are blank.
            ws.Cell(row, 2).SetValue(string.IsNullOrWhiteSpace(it.Sname) ? it.MasterSname : it.Sname);
            ws.Cell(row, 3).SetValue(string.IsNullOrWhiteSpace(it.Kug) ? it.MasterKug : it.Kug);
            ws.Cell(row, 4).SetValue(string.IsNullOrWhiteSpace(it.Unit) ? it.MasterUnit : it.Unit);
            ws.Cell(row, 5).SetValue(it.Su);
            ws.Cell(row, 6).SetValue(it.Tg);
            ws.Cell(row, 7).SetValue(it.Tgem);
            ws.Cell(row, 8).SetValue(it.Pbg);
        }
        // Math.Max keeps the range valid when no items were written and row still equals head. In
        // that case only row 8 gets the format.
        ws.Range(head + 1, 5, Math.Max(row, head + 1), 7).Style.NumberFormat.Format = "#,##0.###";
        ws.Range(head, 1, row, cols.Length).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(XLBorderStyleValues.Thin);

        // Skips one empty row after the table, then writes the supply, VAT and total lines in
        // columns F and G as whole numbers.
        row += 2;
        foreach (var (label, value) in new[] { ("공급가액", vm.Gs), ("세액", vm.Vat), ("합계", vm.Hap) })
        {
            ws.Cell(row, 6).SetValue(label);
            ws.Cell(row, 7).SetValue(value);
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0";
            row++;
        }
        // Widths are fitted only after every cell is written, so the totals are measured too.
        ws.Columns().AdjustToContents();

        wb.SaveAs(path);
        return path;
    }
}
