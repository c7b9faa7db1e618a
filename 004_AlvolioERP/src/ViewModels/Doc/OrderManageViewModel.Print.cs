/*
 * Renders the order document from this view model's print settings, shows it in a modal preview
 * owned by the active window, and reports any failure in a message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ClosedXML.Excel;
using MySqlConnector;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;
using System.Linq;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderManageViewModel : ObservableObject
{
    private struct BoxFit
    {
        public decimal Obulk, Obx, Oby, Obz, Ofgem, Ofw;
        public string Ofname, Obname;
        public int Obn;
    }
    public async Task PrintAsync(int printMode)
    {
        // Repeat calls return at once while a print is running; the finally block always clears
        // the flag, even after an error.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var doc = await Views.Doc.OrderManagePrintRenderer.RenderAsync(this, PrintForm,
                PrintTitleIndex, PrintMarginLeft, PrintMarginTop);
            var wnd = new Views.Doc.PrintPreviewWindow(doc, "주문배송", null, null, $"주문_{Xkey}");
            // Owner stays null when no window is active, so the preview then opens unowned.
            wnd.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            wnd.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show($"미리보기 실패: {ex.Message}", "인쇄", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsBusy = false; }
    }
}

public record EstimateItem(long Scode, string Sname, decimal Su, decimal Tg);
