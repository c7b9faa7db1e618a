/*
 * Shows a dialog that prints a sales document, listing the document's date, number and customer
 * name alongside controls for layout, title, printer and display options. On load, the printer
 * list is filled first, then the saved settings are applied, and the layout is set last. Printing
 * copies the current control values into the view model and asks it for a preview. Saving writes
 * the same control state to persisted settings, which the next load restores.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 명세서(MitgPrint) 인쇄 설정 창.
/// 인쇄 양식 / 종류 / 프린터 선택 후 인쇄, 설정저장으로 마지막 값을 저장.
/// 인쇄는 MitgViewModel.Preview로 미리보기를 표시.
/// </summary>
public partial class MitgPrintWindow : Window
{
    // 양식 인덱스 → 빌트인 양식 ID
    private static readonly string[] LegacyBuiltinIds = ["I1", "I2", "I7"];
    // 제목 6종
    private static readonly string[] MitgTitles =
        ["반품서", "거래명세서", "견적서", "청구서", "내역서", "매입내역서"];

    /// <summary>
    /// Shared with the caller; printing writes the chosen options into it rather than returning
    /// them.
    /// </summary>
    private readonly MitgViewModel _vm;

    public MitgPrintWindow(MitgViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 인쇄 대상(확정된 원본 명세서) 정보
        lblMday.Text = _vm.Mday.ToString("yyyy-MM-dd");
        lblNo1.Text = _vm.No1.ToString();
        lblCname.Text = _vm.Cname;

        // 프린터 목록
        try
        {
            // Filled before any saved settings are applied, so that the saved printer name has
            // items to match against.
            foreach (string p in PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(p);
        }
        catch { /* 프린터 조회 실패 시 빈 목록 */ }

        MitgPrintSettings saved = MitgPrintSettings.Load();
        ApplyNonFormSettings(saved);

        // 저장된 프린터 없음 → 사용자 기본 프린터를 선택(기본값)
        if (cmbPrinter.SelectedIndex < 0)
        {
            try
            {
                // A new PrinterSettings starts on the system default printer, so its name is
                // matched against the listed items; if no item matches, nothing is selected.
                string def = new PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == def)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch { }
        }

        // 양식은 마지막으로 선택 → 이것이 선택 변경 핸들러(2줄품명/Tel 라벨 갱신)를 발생시킴
        int fIdx = saved.FormIndex >= 0 && saved.FormIndex < 3 ? saved.FormIndex : 0;
        // Setting the index fires CmbForm_SelectionChanged, which relabels two checkboxes; doing
        // this last keeps those labels correct for the restored layout.
        cmbForm.SelectedIndex = fIdx;
    }

    private void ApplyNonFormSettings(MitgPrintSettings s)
    {
        // A stored index of -1, which CollectSettings saves when no title is chosen, fails this
        // check and leaves the current selection as it is.
        if (s.TitleIndex >= 0 && s.TitleIndex < cmbTitle.Items.Count)
            cmbTitle.SelectedIndex = s.TitleIndex;
        // An empty name is what CollectSettings saves when no printer is chosen, so it falls
        // through to the default-printer choice in Window_Loaded.
        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName)
                {
                    cmbPrinter.SelectedIndex = i;
                    break;
                }
            }
        }
        chkPrevBalance.IsChecked = s.ShowPrevBalance;
        chk2Line.IsChecked = s.Show2LineItem;
        chkStamp.IsChecked = s.ShowStamp;
        chkGuide.IsChecked = s.ShowGuide;
        chkSupplier.IsChecked = s.ShowSupplierName;
        chkDate.IsChecked = s.ShowDate;
        chkPrice.IsChecked = s.ShowPrice;
        chkBarcode.IsChecked = s.ShowBarcode;
        chkTel.IsChecked = s.ShowTel;
    }

    private MitgPrintSettings CollectSettings()
    {
        // Out-of-range values become 0, so a dialog with no layout chosen (-1) saves the first
        // layout, matching the fallback in Window_Loaded.
        int s = cmbForm.SelectedIndex;
        if (s < 0 || s >= 3) s = 0;
        return new MitgPrintSettings
        {
            FormIndex = s,
            TitleIndex = cmbTitle.SelectedIndex,
            PrinterName = cmbPrinter.SelectedItem?.ToString() ?? "",
            ShowPrevBalance = chkPrevBalance.IsChecked == true,
            Show2LineItem = chk2Line.IsChecked == true,
            ShowStamp = chkStamp.IsChecked == true,
            ShowGuide = chkGuide.IsChecked == true,
            ShowSupplierName = chkSupplier.IsChecked == true,
            ShowDate = chkDate.IsChecked == true,
            ShowPrice = chkPrice.IsChecked == true,
            ShowBarcode = chkBarcode.IsChecked == true,
            ShowTel = chkTel.IsChecked == true,
        };
    }

    private void ApplySettingsToViewModel()
    {
        // An invalid index leaves the view model's previous title and layout in place rather than
        // clearing them.
        int t = cmbTitle.SelectedIndex;
        if (t >= 0 && t < MitgTitles.Length) _vm.SelectedPrintTitle = MitgTitles[t];

        int s = cmbForm.SelectedIndex;
        if (s >= 0 && s < LegacyBuiltinIds.Length)
            _vm.SelectedPrintTemplate = new PrintFormEntry { BuiltinId = LegacyBuiltinIds[s] };

        _vm.PrintShowPrevBalance = chkPrevBalance.IsChecked == true;
        _vm.PrintShow2LineItem = chk2Line.IsChecked == true;
        _vm.PrintShowStamp = chkStamp.IsChecked == true;
        _vm.PrintShowGuide = chkGuide.IsChecked == true;
        _vm.PrintShowSupplierName = chkSupplier.IsChecked == true;
        _vm.PrintShowDate = chkDate.IsChecked == true;
        _vm.PrintShowPrice = chkPrice.IsChecked == true;
        _vm.PrintShowBarcode = chkBarcode.IsChecked == true;
        _vm.PrintShowTel = chkTel.IsChecked == true;
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Must run before Preview so the preview reflects the dialog's current choices; printing
        // does not save them.
        ApplySettingsToViewModel();
        _vm.Preview();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        CollectSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CmbForm_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // For the third layout the same two checkboxes only change their captions, while the flags
        // they set and save keep the same names.
        if (cmbForm.SelectedIndex == 2)
        {
            chk2Line.Content = "비고";
            chkTel.Content = "공란(BOX)";
        }
        else
        {
            chk2Line.Content = "품명2줄/비고";
            chkTel.Content = "Tel,HP,Fax";
        }
    }
}
