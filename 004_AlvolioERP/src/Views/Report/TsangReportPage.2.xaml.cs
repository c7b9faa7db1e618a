/*
 * Drives the report page: it creates the view model, reruns the search whenever the base date
 * changes, and loads one customer's line items on double-click. It also turns the current result
 * into a printed report, a saved Excel workbook or a mail attachment. All three outputs read the
 * same RowsView and the twelve MonthHeaders filled by the last search. In that view, the row whose
 * code is DBNull is the total row the view model puts first. Each output stops with a message
 * while RowsView is still null, that is, before any search has finished.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Report;

public partial class TsangReportPage : Page
{
    /// <summary>
    /// Cast of DataContext. It is valid only because the constructor assigns the view model before
    /// any handler can run.
    /// </summary>
    private TsangReportViewModel Vm => (TsangReportViewModel)DataContext;

    public TsangReportPage(PermissionService perm)
    {
        InitializeComponent();
        DataContext = new TsangReportViewModel(perm);
        // Keeps the detail pane in step with the detail list. The Clear at the start of
        // LoadDetailAsync hides the pane, and the first added row shows it again. A customer with
        // no line items therefore leaves the pane hidden.
        Vm.DetailRows.CollectionChanged += (_, _) => Vm.ShowDetail = Vm.DetailRows.Count > 0;
    }

    /// <summary>
    /// Any change of base date starts a fresh search for the whole twelve-month window ending in
    /// the newly chosen month.
    /// </summary>
    private void BaseDate_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
        => Vm.SearchCommand.Execute(null);

    private void Row_DoubleClick(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Vm.SelectedRow == null) return;

        long code = Calriren.CalrirenLng(Vm.SelectedRow["code"]);
        string name = Calriren.CalrirenNull(Vm.SelectedRow["name"]);

        // Nothing is loaded when there is no selection or when the converted code is zero or less.
        if (code <= 0) return;
        // The detail query runs inside the busy dialog. The dialog's progress reporters and token
        // are not passed on to LoadDetailAsync.
        CalrirenBusyDialog.RunAsync(Application.Current.MainWindow, "내역조회 중...", async (progress, subProgress, ct) =>
        {
            await Vm.LoadDetailAsync(code, name);
        });
    }

    private void Print_Click(object? sender, RoutedEventArgs e)
    {
        var dv = Vm.RowsView;
        if (dv == null) { ThemedMessageBox.Show("조회된 데이터가 없습니다.", ThemedMessageBoxIcon.Information); return; }

        // Index 0 is the oldest and index 11 the newest month of the window built by the last
        // search.
        string startMonth = Vm.MonthHeaders[0];
        string endMonth = Vm.MonthHeaders[11];
        string playDate = $"{startMonth} ~ {endMonth}";
        string title = Vm.IsPurchase ? "매입실적" : "매출실적";

        // Template 141 is obtained one of two ways, depending on Calriren.CalrirenLastReport. A null result
        // stops printing before any tag is set.
        var report = Calriren.CalrirenLastReport == 1 ? Document.OpenReport(141) : Document.ReadyReport(141);
        if (report == null)
        {
            ThemedMessageBox.Show("보고서 템플릿(141)을 불러올 수 없습니다.\nReport 폴더에 모4141r.dat 파일이 있는지 확인해 주세요.", ThemedMessageBoxIcon.Error);
            return;
        }
        report.setTag(0, Calriren.CalrirenNull(0));
        report.setTag(1, CalrirenC.envTitle);
        report.setTag(2, title);
        report.setTag(3, dv.Count.ToString());
        report.setTag(4, playDate);
        // Tags 5, 6 and 11 take a different set of CalrirenC values while the detail pane is showing,
        // so the header changes when line items are printed too.
        var p1 = Vm.ShowDetail ? CalrirenC.env700 : CalrirenC.env400;
        report.setTag(5, p1);
        report.setTag(6, Vm.ShowDetail ? CalrirenC.env703 : CalrirenC.env401);
        report.setTag(7, CalrirenC.envTelNo);
        report.setTag(8, CalrirenC.envCEOtel);
        report.setTag(9, CalrirenC.envHomePage);
        report.setTag(10, CalrirenC.envEmail);
        report.setTag(11, Vm.ShowDetail ? CalrirenC.env702 : CalrirenC.env404);
        report.setTag(12, CalrirenC.envJpgPath);

        var shNew = report.getShNew(0);
        if (shNew == null) { ThemedMessageBox.Show("보고서 데이터시트를 초기화할 수 없습니다.", ThemedMessageBoxIcon.Error); return; }
        // The first write names the fields by position: no, code, name, jms, gs1..gs12, ig1..ig12
        // and hms, 29 slots from index 1. Every data row below must write its values in exactly
        // this order.
        int cur = 1;
        shNew.setValue(cur++, "no");
        shNew.setValue(cur++, "code");
        shNew.setValue(cur++, "name");
        shNew.setValue(cur++, "jms");
        for (int i = 0; i < 12; i++)
            shNew.setValue(cur++, $"gs{i + 1}");
        for (int i = 0; i < 12; i++)
            shNew.setValue(cur++, $"ig{i + 1}");
        shNew.setValue(cur++, "hms");
        report.setContext(2, false);

        int rowIndex = 0;
        foreach (DataRowView drv in dv)
        {
            // The total row is recognised by its DBNull code. It gets marker 'D' in slot 0 and a
            // blank number and code, while customer rows get 'B'.
            bool isSum = drv["code"] == DBNull.Value;
            shNew.setValue(0, isSum ? 'D' : 'B');
            cur = 1;
            // Numbering counts customer rows only. With the total first, customers come out as 1,
            // 2, 3, and rowIndex does not move on the total.
            shNew.setValue(cur++, isSum ? "" : (rowIndex + 1).ToString());
            shNew.setValue(cur++, isSum ? "" : Calriren.CalrirenNull(drv["code"]));
            shNew.setValue(cur++, Calriren.CalrirenNull(drv["name"]));
            // Amounts are written as N0 text, grouped whole numbers, so any fraction is rounded
            // away on the printout.
            shNew.setValue(cur++, Calriren.CalrirenDec(drv["jms"]).ToString("N0"));
            for (int m = 1; m <= 12; m++) shNew.setValue(cur++, Calriren.CalrirenDec(drv[$"gs{m}"]).ToString("N0"));
            for (int m = 1; m <= 12; m++) shNew.setValue(cur++, Calriren.CalrirenDec(drv[$"ig{m}"]).ToString("N0"));
            shNew.setValue(cur++, Calriren.CalrirenDec(drv["hms"]).ToString("N0"));
            shNew.write();
            if (!isSum) rowIndex++;
        }
        report.setContext(3, false);

        // Line items go to the second data sheet, and only while the pane is showing and holds
        // rows.
        if (Vm.ShowDetail && Vm.DetailRows.Count > 0)
        {
            var shDetail = report.getShNew(1);
            // If the second sheet cannot be created, the report is closed and nothing is
            // displayed, including the main table already written.
            if (shDetail == null) { report.close(); return; }
            foreach (var row in Vm.DetailRows)
            {
                shDetail.setValue(0, 'B');
                cur = 1;
                shDetail.setValue(cur++, row.Mgu);
                // Mday is cut to its first ten characters. Shorter values pass through unchanged,
                // since Substring would throw on them.
                shDetail.setValue(cur++, row.Mday.Length >= 10 ? row.Mday.Substring(0, 10) : row.Mday);
                // An item code of zero or less prints blank.
                shDetail.setValue(cur++, row.Code > 0 ? row.Code.ToString() : "");
                shDetail.setValue(cur++, row.Name);
                shDetail.setValue(cur++, row.Kug);
                shDetail.setValue(cur++, row.Unit);
                shDetail.setValue(cur++, row.Su.ToString("N0"));
                shDetail.setValue(cur++, row.Tg.ToString("N0"));
                shDetail.setValue(cur++, row.Tgem.ToString("N0"));
                // This is the last field, so cur is not advanced.
                shDetail.setValue(cur, row.Pbg);
                shDetail.write();
            }
            report.setContext(3, false);
        }

        report.displayReport();
    }

    /// <summary>
    /// Writes the same table as the printout into a new workbook, using numeric cells instead of
    /// formatted text, then asks where to save it.
    /// </summary>
    private void Excel_Click(object? sender, RoutedEventArgs e)
    {
        var dv = Vm.RowsView;
        if (dv == null) { ThemedMessageBox.Show("조회된 데이터가 없습니다.", ThemedMessageBoxIcon.Information); return; }

        string startMonth = Vm.MonthHeaders[0];
        string endMonth = Vm.MonthHeaders[11];
        string title = Vm.IsPurchase ? "매입실적" : "매출실적";

        try
        {
            using var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.Worksheets.Add("실적조회");
            int row = 1;

            // Row 1 holds the title, row 2 stays empty, and the header goes on row 3.
            ws.Cell(row, 1).Value = $"{title}현황 ({startMonth} ~ {endMonth})";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row += 2;

            int col = 1;
            ws.Cell(row, col++).Value = "순번";
            ws.Cell(row, col++).Value = "코드";
            ws.Cell(row, col++).Value = "거래처명";
            ws.Cell(row, col++).Value = "이월금";
            // The month labels are written twice: first with the sales or purchase suffix, then
            // with the payment suffix. This matches gs1..gs12 followed by ig1..ig12 in the data
            // rows.
            foreach (var m in Vm.MonthHeaders)
                ws.Cell(row, col++).Value = m + (Vm.IsPurchase ? "-매입" : "-매출");
            foreach (var m in Vm.MonthHeaders)
                ws.Cell(row, col++).Value = m + (Vm.IsPurchase ? "-결제" : "-수금");
            // col is not advanced here, so it ends at 29, the last column. The header and data
            // ranges use it as their right edge.
            ws.Cell(row, col).Value = "현재잔액";

            var headerRange = ws.Range(row, 1, row, col);
            headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#D6DCE5");
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            headerRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            row++;

            int no = 0;
            foreach (DataRowView drv in dv)
            {
                bool isSum = drv["code"] == DBNull.Value;
                col = 1;
                // Pre-increment numbers customers from 1. The total row gets blanks and does not
                // use up a number.
                ws.Cell(row, col++).Value = isSum ? "" : (++no).ToString();
                ws.Cell(row, col++).Value = isSum ? "" : Calriren.CalrirenNull(drv["code"]);
                ws.Cell(row, col++).Value = Calriren.CalrirenNull(drv["name"]);
                ws.Cell(row, col++).Value = Calriren.CalrirenDec(drv["jms"]);
                for (int m = 1; m <= 12; m++) ws.Cell(row, col++).Value = Calriren.CalrirenDec(drv[$"gs{m}"]);
                for (int m = 1; m <= 12; m++) ws.Cell(row, col++).Value = Calriren.CalrirenDec(drv[$"ig{m}"]);
                ws.Cell(row, col).Value = Calriren.CalrirenDec(drv["hms"]);

                var dataRange = ws.Range(row, 1, row, col);
                dataRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                dataRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                // The total row is bolded and shaded so it stands apart from the customer rows.
                if (isSum)
                {
                    dataRange.Style.Font.Bold = true;
                    dataRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#E7E6E6");
                }
                row++;
            }

            // Widths are fitted only after all rows are written, so they account for the longest
            // value in each column.
            ws.Columns().AdjustToContents();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "실적조회 엑셀 저장",
                FileName = $"{title}_{startMonth.Replace("-", "")}_{endMonth.Replace("-", "")}.xlsx",
                Filter = "Excel 파일|*.xlsx|모든 파일|*.*",
                DefaultExt = ".xlsx"
            };
            // Cancelling the dialog discards the workbook unsaved. The using declaration still
            // disposes it.
            if (dialog.ShowDialog() != true) return;
            wb.SaveAs(dialog.FileName);
            if (ThemedMessageBox.Show($"엑셀 파일로 저장했습니다.\n{dialog.FileName}\n\n지금 열어보시겠습니까?", ThemedMessageBoxIcon.Information, ThemedMessageBoxButtons.YesNo) == ThemedMessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dialog.FileName, UseShellExecute = true });
            }
        }
        catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
        {
            // Any failure while building, saving or opening the file is shown as a message instead
            // of leaving the handler as an exception.
            ThemedMessageBox.Show(ex.Message, ThemedMessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds the same workbook as Excel_Click inside the busy dialog and saves it to a generated
    /// temp path. It then opens a mail draft with that file attached.
    /// </summary>
    private void Mail_Click(object? sender, RoutedEventArgs e)
    {
        var dv = Vm.RowsView;
        if (dv == null) { ThemedMessageBox.Show("조회된 데이터가 없습니다.", ThemedMessageBoxIcon.Information); return; }

        string startMonth = Vm.MonthHeaders[0];
        string endMonth = Vm.MonthHeaders[11];
        string title = Vm.IsPurchase ? "매입실적" : "매출실적";

        CalrirenBusyDialog.RunAsync(Application.Current.MainWindow, "스프레드시트 생성 중...", async (progress, subProgress, ct) =>
        {
            subProgress.Report("엑셀 파일 생성 중...");
            // The attachment name uses the first and last months with dashes removed. The data
            // itself is written to the separate temp path.
            string fileName = $"{title}_{startMonth.Replace("-", "")}_{endMonth.Replace("-", "")}.xlsx";
            string tempPath = MailAttachmentHelper.CreateTempFilePath("tsang_mail", ".xlsx");
            try
            {
                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.Worksheets.Add("실적조회");
                int row = 1;

                ws.Cell(row, 1).Value = $"{title}현황 ({startMonth} ~ {endMonth})";
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontSize = 12;
                row += 2;

                int col = 1;
                ws.Cell(row, col++).Value = "순번";
                ws.Cell(row, col++).Value = "코드";
                ws.Cell(row, col++).Value = "거래처명";
                ws.Cell(row, col++).Value = "이월금";
                foreach (var m in Vm.MonthHeaders)
                    ws.Cell(row, col++).Value = m + (Vm.IsPurchase ? "-매입" : "-매출");
                foreach (var m in Vm.MonthHeaders)
                    ws.Cell(row, col++).Value = m + (Vm.IsPurchase ? "-결제" : "-수금");
                ws.Cell(row, col).Value = "현재잔액";

                var headerRange = ws.Range(row, 1, row, col);
                headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#D6DCE5");
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                headerRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                row++;

                int no = 0;
                foreach (DataRowView drv in dv)
                {
                    bool isSum = drv["code"] == DBNull.Value;
                    col = 1;
                    ws.Cell(row, col++).Value = isSum ? "" : (++no).ToString();
                    ws.Cell(row, col++).Value = isSum ? "" : Calriren.CalrirenNull(drv["code"]);
                    ws.Cell(row, col++).Value = Calriren.CalrirenNull(drv["name"]);
                    ws.Cell(row, col++).Value = Calriren.CalrirenDec(drv["jms"]);
                    for (int m = 1; m <= 12; m++) ws.Cell(row, col++).Value = Calriren.CalrirenDec(drv[$"gs{m}"]);
                    for (int m = 1; m <= 12; m++) ws.Cell(row, col++).Value = Calriren.CalrirenDec(drv[$"ig{m}"]);
                    ws.Cell(row, col).Value = Calriren.CalrirenDec(drv["hms"]);

                    var dataRange = ws.Range(row, 1, row, col);
                    dataRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    dataRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    if (isSum)
                    {
                        dataRange.Style.Font.Bold = true;
                        dataRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#E7E6E6");
                    }
                    row++;
                }
                ws.Columns().AdjustToContents();
                wb.SaveAs(tempPath);
            }
            finally
            {
                // Deletion is scheduled in finally, so it is requested even when building or
                // saving throws. In that case the exception skips the mail step below.
                MailAttachmentHelper.ScheduleDelete(tempPath);
            }

            subProgress.Report("메일 작성 창 여는 중...");
            // Runs only after a successful save. It passes both the temp path and the display name
            // built above.
            MailAttachmentHelper.ComposeWithAttachment(
                $"{title} ({startMonth} ~ {endMonth}) 현황 송부",
                $"{title} ({startMonth} ~ {endMonth}) 현황을 보내드립니다.",
                tempPath, fileName);
        });
    }
}
