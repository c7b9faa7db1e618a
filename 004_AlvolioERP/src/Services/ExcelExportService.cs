/*
 * Writes a DataTable to a new workbook and saves it. Column widths are scaled from ratios. Then
 * come a merged title, an optional subtitle line, a blank row, a styled header row and the data
 * rows, with a group row inserted wherever the gcode value changes. The table gets borders, every
 * row through the header is frozen, and OpenFile then hands the saved path to the shell.
 */
using System.Data;
using System.Diagnostics;
using System.Windows;
using ClosedXML.Excel;

namespace Alvolio.ERP.Services;

/// <summary>Exports a DataTable to a formatted Excel worksheet.</summary>
public static class ExcelExportService
{
    /// <summary>열 메타. Ratio = 컬럼 폭 비율(총합 baseTotalWidth)</summary>
    public sealed record XlCol(
        string Header,
        double Ratio,
        XLAlignmentHorizontalValues Align,
        Func<DataRow, string?> Extractor);

    public static void Export(
        string filePath, string title,
        string subLeft, string subRight,
        DataTable dt, XlCol[] cols,
        bool groupByGubun = true,
        double baseTotalWidth = 120.0,
        string sheetName = "Sheet1")
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheetName);

        int nCol = cols.Length;
        double totalRatio = 0; foreach (var c in cols) totalRatio += c.Ratio;
        for (int k = 0; k < nCol; k++)
        {
            // Each width is baseTotalWidth times the column's share of all ratios, with a floor of
            // 6. Ratios 1, 2, 1 with 120 give 30, 60, 30. A zero total divides by 1 instead.
            double w = baseTotalWidth * cols[k].Ratio / (totalRatio > 0 ? totalRatio : 1);
            ws.Column(k + 1).Width = Math.Max(6.0, w);
        }

        int row = 1;

        // Title (merge all, bold 16, center)
        var rTitle = ws.Range(row, 1, row, nCol);
        rTitle.Merge();
        rTitle.Value = title ?? "";
        rTitle.Style.Font.Bold = true;
        rTitle.Style.Font.FontSize = 16;
        rTitle.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        rTitle.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(row).Height = 28;
        row++;

        // The subtitle row is written only if either side has text. subLeft goes in column 1, and
        // subRight is right-aligned across the remaining columns, which needs at least two
        // columns.
        if (!string.IsNullOrEmpty(subLeft) || !string.IsNullOrEmpty(subRight))
        {
            ws.Cell(row, 1).Value = subLeft ?? "";
            ws.Cell(row, 1).Style.Font.FontSize = 10;
            if (nCol >= 2)
            {
                var rr = ws.Range(row, 2, row, nCol);
                rr.Merge();
                rr.Value = subRight ?? "";
                rr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                rr.Style.Font.FontSize = 10;
            }
            row++;
        }
        // Leaves one empty row before the header, so the header is row 4 with a subtitle and row 3
        // without.
        row++;

        int headerRow = row;
        for (int k = 0; k < nCol; k++)
        {
            var c = ws.Cell(headerRow, k + 1);
            c.Value = cols[k].Header;
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 240, 232);
            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            c.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        }
        ws.Row(headerRow).Height = 22;
        row++;

        string? prevGubun = null;
        bool hasGcode = dt.Columns.Contains("gcode");
        bool hasGname = dt.Columns.Contains("gname");

        foreach (DataRow dr in dt.Rows)
        {
            if (groupByGubun && hasGcode)
            {
                string g = Calriren.CalrirenNull(dr["gcode"]);
                // A group row appears only where gcode differs from the previous row, so rows
                // should be sorted by gcode: codes A, A, B, A yield three group rows. An empty
                // code still updates prevGubun but writes no group row.
                if (g != prevGubun)
                {
                    prevGubun = g;
                    if (!string.IsNullOrEmpty(g))
                    {
                        string gn = hasGname ? Calriren.CalrirenNull(dr["gname"]) : "";
                        string gTitle = string.IsNullOrEmpty(gn) ? $"▣ [{g}]" : $"▣ [{g}] {gn}";
                        var rg = ws.Range(row, 1, row, nCol);
                        rg.Merge();
                        rg.Value = gTitle;
                        rg.Style.Font.Bold = true;
                        rg.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 240, 232);
                        rg.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        rg.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        row++;
                    }
                }
            }

            for (int k = 0; k < nCol; k++)
            {
                var c = ws.Cell(row, k + 1);
                // Each cell gets the string from its Extractor, with null written as an empty
                // string.
                string val = cols[k].Extractor(dr) ?? "";
                c.Value = val;
                c.Style.Alignment.Horizontal = cols[k].Align;
                c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            row++;
        }

        int lastData = row - 1;
        // Borders are applied only when at least one row follows the header.
        if (lastData > headerRow)
        {
            var rTable = ws.Range(headerRow, 1, lastData, nCol);
            rTable.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            rTable.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        }
        // Freezing through headerRow keeps the title, subtitle and header visible while scrolling.
        ws.SheetView.FreezeRows(headerRow);

        wb.SaveAs(filePath);
    }

    public static void OpenFile(string path)
    {
        try
        {
            // Shell execution opens the file with its associated application. Any failure is shown
            // in a warning message box instead of being thrown.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("파일 열기 실패: " + ex.Message, "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
