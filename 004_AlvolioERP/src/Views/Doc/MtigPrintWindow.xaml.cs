/*
 * Runs a print-options window for one document. On load it shows the document's date, number and
 * customer, lists the installed printers, restores the saved choices, and then adds database print
 * forms to the form combo in the background. The form combo holds seven fixed entries at indices 0
 * to 6, a disabled separator at 7 and database forms from index 8. Every method maps a combo index
 * to LegacyBuiltinIds or _formList using that layout. Choosing a database form loads its detail
 * into the shared view model, and choosing a built-in entry clears it. Print copies the controls
 * into the view model and opens a preview, while save writes the same controls through
 * MtigPrintSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Doc;

public partial class MtigPrintWindow : Window
{
    private readonly MtigViewModel _vm;
    /// <summary>
    /// Set while LoadFormComboAsync rebuilds and reselects the form combo, so the handler does not
    /// start a second detail load; that method loads the detail itself once the selection is
    /// settled.
    /// </summary>
    private bool _suppressComboEvent;
    private int _detailLoadSeq;

    // ComboBox 인덱스 매핑 (순서: 레거시 고정 7개 + DB 양식)
    // 인덱스 0~6 = 레거시, 7 = 구분자, 8~ = DB 양식
    private const int LegacyFormCount = 7;
    private const int DbOffset        = 8; // 레거시(7) + 구분자(1)

    /// <summary>
    /// Position i names the built-in template for combo index i, so index 4 maps to "M7" and index
    /// 6 to "M10".
    /// </summary>
    private static readonly string[] LegacyBuiltinIds =
        { "M1", "M2", "M3", "M4", "M7", "M9", "M10" };   // 순서 고정

    public MtigPrintWindow(MtigViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
    }

    /// <summary>
    /// Kept in the same order as the combo's database entries, so combo index DbOffset + k refers
    /// to _formList[k].
    /// </summary>
    private List<PrintForm> _formList = new();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        lblMday.Text  = _vm.Mday.ToString("yyyy-MM-dd");
        lblNo1.Text   = _vm.No1.ToString();
        lblCname.Text = _vm.Cname;

        // 프린터 목록
        try
        {
            // Filled before ApplyNonFormSettings runs, because a saved printer name can only be
            // selected once it is in the list; if enumeration throws, the list keeps whatever was
            // added so far.
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                cmbPrinter.Items.Add(printer);
        }
        catch { }

        // 저장된 설정 로드
        var saved = MtigPrintSettings.Load();

        // Leaves the printer unselected when the saved name is empty or no longer installed, which
        // lets the block below pick the default printer.
        ApplyNonFormSettings(saved);

        // 프린터: 저장값 우선, 없으면 기본 프린터 선택
        if (cmbPrinter.SelectedIndex < 0)
        {
            try
            {
                // A fresh PrinterSettings reports the system default printer, which is matched by
                // name against the listed entries.
                string defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    if (cmbPrinter.Items[i]?.ToString() == defaultPrinter)
                    { cmbPrinter.SelectedIndex = i; break; }
                }
            }
            catch { }
        }

        // 폼 선택은 DB 목록 로드 후 확정 (DB 폼 index 기준)
        int fallbackIdx = (saved.PfCode <= 0 && saved.FormIndex >= 0 && saved.FormIndex < LegacyFormCount)
            ? saved.FormIndex : 0;
        // Only a built-in index can be shown yet, because database entries do not exist until the
        // load below finishes; when a database form was saved, index 0 is shown for now.
        cmbForm.SelectedIndex = fallbackIdx;

        // Not awaited, so the window appears at once and the form combo is filled and reselected
        // later on the UI thread.
        _ = LoadFormComboAsync(saved.PfCode, saved.FormIndex);
    }

    /// <summary>DB 양식을 콤보에 추가하고 마지막 선택 지점을 복원.</summary>
    private async Task LoadFormComboAsync(int savedPfCode, int savedFormIndex)
    {
        try
        {
            _formList = await PrintFormRepository.LoadListAsync("T");
            // Forms whose PfDf is higher come first and get the star badge when it is 1; ties are
            // ordered by PfCode, so codes 12 and 5 with PfDf 1 and 0 list 12 first.
            _formList = _formList.OrderByDescending(f => f.PfDf).ThenBy(f => f.PfCode).ToList();

            // Items are removed from the end down to LegacyFormCount, which also drops an earlier
            // separator or error line, so a repeated load does not duplicate entries.
            _suppressComboEvent = true;

            // 기존 DB 항목 제거
            while (cmbForm.Items.Count > LegacyFormCount)
                cmbForm.Items.RemoveAt(cmbForm.Items.Count - 1);

            // 구분자
            cmbForm.Items.Add(new ComboBoxItem
            {
                Content    = "─── DB 양식 ───",
                IsEnabled  = false,
                Foreground = System.Windows.Media.Brushes.Gray,
                FontSize   = 11
            });

            foreach (var f in _formList)
            {
                string badge = f.PfDf == 1 ? "★ " : "";
                cmbForm.Items.Add($"{badge}{f.PfCode} - {f.PfName}");
            }

            // 저장값 PfCode로 재선택 우선
            int target = -1;
            if (savedPfCode > 0)
            {
                // For example, if saved code 205 sits at _formList[2], the target is 8 + 2 = 10;
                // if that form is gone, the saved built-in index is used, and it is 0 whenever a
                // database form was saved.
                int idx = _formList.FindIndex(f => f.PfCode == savedPfCode);
                if (idx >= 0) target = DbOffset + idx;
            }
            if (target < 0)
                target = (savedFormIndex >= 0 && savedFormIndex < LegacyFormCount) ? savedFormIndex : 0;

            cmbForm.SelectedIndex = target;
            _suppressComboEvent = false;

            // The detail is loaded here because the selection change above happened while events
            // were suppressed.
            if (target >= DbOffset)
                await LoadSelectedFormDetailAsync(_formList[target - DbOffset].PfCode);
            else
                _vm.SelectedPrintForm = null;
        }
        catch (Exception ex)
        {
            _suppressComboEvent = false;
            while (cmbForm.Items.Count > LegacyFormCount)
                cmbForm.Items.RemoveAt(cmbForm.Items.Count - 1);
            // Math.Min keeps the slice within a message shorter than 40 characters; the added line
            // takes index 7, which callers treat as neither built-in nor database.
            cmbForm.Items.Add("(DB 양식 로드 실패: " + ex.Message[..Math.Min(40, ex.Message.Length)] + ")");
            if (cmbForm.SelectedIndex < 0 || cmbForm.SelectedIndex >= LegacyFormCount)
                cmbForm.SelectedIndex = 0;
        }
    }

    private async Task LoadSelectedFormDetailAsync(int pfCode)
    {
        int seq = ++_detailLoadSeq;
        try
        {
            // Fills the view model's form from the stored detail, and any failure leaves it null
            // so the built-in template is used.
            var form = await PrintFormRepository.LoadAsync("T", pfCode);
            if (seq == _detailLoadSeq) _vm.SelectedPrintForm = form;
        }
        catch
        {
            if (seq == _detailLoadSeq) _vm.SelectedPrintForm = null;
        }
    }

    private void ApplyNonFormSettings(MtigPrintSettings s)
    {
        // Out-of-range saved indices, such as -1 from an unselected combo, leave the current title
        // in place.
        if (s.TitleIndex >= 0 && s.TitleIndex < cmbTitle.Items.Count)
            cmbTitle.SelectedIndex = s.TitleIndex;

        if (!string.IsNullOrEmpty(s.PrinterName))
        {
            for (int i = 0; i < cmbPrinter.Items.Count; i++)
            {
                if (cmbPrinter.Items[i]?.ToString() == s.PrinterName)
                { cmbPrinter.SelectedIndex = i; break; }
            }
        }

        chkPrevBalance.IsChecked = s.ShowPrevBalance;
        chk2Line.IsChecked       = s.Show2LineItem;
        chkStamp.IsChecked       = s.ShowStamp;
        chkGuide.IsChecked       = s.ShowGuide;
        chkSupplier.IsChecked    = s.ShowSupplierName;
        chkDate.IsChecked        = s.ShowDate;
        chkPrice.IsChecked       = s.ShowPrice;
        chkBarcode.IsChecked     = s.ShowBarcode;
        chkTel.IsChecked         = s.ShowTel;
    }

    private MtigPrintSettings CollectSettings()
    {
        int sel = cmbForm.SelectedIndex;
        int savedPfCode = 0;
        // Index 7 (separator or error line) and any unknown index fall back to 0, just as a
        // database selection does, so a saved PfCode always pairs with FormIndex 0.
        int legacyIdx   = (sel >= 0 && sel < LegacyFormCount) ? sel : 0;

        if (sel >= DbOffset && sel - DbOffset < _formList.Count)
        {
            savedPfCode = _formList[sel - DbOffset].PfCode;
            legacyIdx   = 0;
        }

        return new MtigPrintSettings
        {
            PfCode           = savedPfCode,
            FormIndex        = legacyIdx,
            TitleIndex       = cmbTitle.SelectedIndex,
            PrinterName      = cmbPrinter.SelectedItem?.ToString() ?? "",
            ShowPrevBalance  = chkPrevBalance.IsChecked == true,
            Show2LineItem    = chk2Line.IsChecked       == true,
            ShowStamp        = chkStamp.IsChecked       == true,
            ShowGuide        = chkGuide.IsChecked       == true,
            ShowSupplierName = chkSupplier.IsChecked    == true,
            ShowDate         = chkDate.IsChecked        == true,
            ShowPrice        = chkPrice.IsChecked       == true,
            ShowBarcode      = chkBarcode.IsChecked     == true,
            ShowTel          = chkTel.IsChecked         == true
        };
    }

    // ── 인쇄 옵션 체크박스 → VM 동기화 ──────────────────────────────

    private void ApplySettingsToViewModel()
    {
        // 제목 콤보 인덱스 → 인쇄 제목
        string[] titles = { "거래명세서", "납품서", "견적서", "청구서", "내역서", "영수증", "" };
        // The titles array follows the order of cmbTitle's items, so index 6 yields an empty
        // title.
        int ti = cmbTitle.SelectedIndex;
        if (ti >= 0 && ti < titles.Length)
            _vm.SelectedPrintTitle = titles[ti];

        // DB 폼이 아닌 경우에만 레거시 템플릿 적용
        int sel = cmbForm.SelectedIndex;
        // At index 7 neither branch applies, so the form and template already in the view model
        // stay unchanged.
        if (sel < DbOffset || sel - DbOffset >= _formList.Count)
        {
            // 레거시 폼: builtin 템플릿 + 커스텀 폼 지우기
            if (sel >= 0 && sel < LegacyFormCount)
            {
                _vm.SelectedPrintForm = null; // DB 폼 강제 지워서 폴백
                string bid = LegacyBuiltinIds[sel];
                // If no template option carries the matching BuiltinId, the previous template
                // stays selected.
                var entry = _vm.PrintTemplateOptions.FirstOrDefault(t => t.BuiltinId == bid);
                if (entry != null) _vm.SelectedPrintTemplate = entry;
            }
        }
        // DB 폼은 SelectedPrintForm이 이미 설정됨 (CmbForm_SelectionChanged에서)

        _vm.PrintShowPrevBalance  = chkPrevBalance.IsChecked  == true;
        _vm.PrintShow2LineItem    = chk2Line.IsChecked        == true;
        _vm.PrintShowStamp        = chkStamp.IsChecked        == true;
        _vm.PrintShowGuide        = chkGuide.IsChecked        == true;
        _vm.PrintShowSupplierName = chkSupplier.IsChecked     == true;
        _vm.PrintShowDate         = chkDate.IsChecked         == true;
        _vm.PrintShowPrice        = chkPrice.IsChecked        == true;
        _vm.PrintShowBarcode      = chkBarcode.IsChecked      == true;
        _vm.PrintShowTel          = chkTel.IsChecked          == true;
    }

    // ── 버튼 이벤트 ─────────────────────────────────────────────────

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Pushes the current control state first, so the preview reflects unsaved edits rather
        // than the stored settings.
        ApplySettingsToViewModel();
        _vm.Preview();     // 미리보기
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Close();

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Only persists the settings; the view model changes only when Print is pressed.
        CollectSettings().Save();
        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnTax_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show("미구현");

    private void BtnCalc_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show("미구현");

    private void BtnBarcode_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show("미구현");

    // ── 양식 콤보 변경 ───────────────────────────────────────────────

    private void CmbForm_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made during the asynchronous rebuild, which handles its own detail
        // load.
        if (_suppressComboEvent) return;
        int sel = cmbForm.SelectedIndex;

        if (sel >= DbOffset && sel - DbOffset < _formList.Count)
        {
            // DB 양식: 상세 로드
            _ = LoadSelectedFormDetailAsync(_formList[sel - DbOffset].PfCode);
        }
        else
        {
            // 레거시 고정 폼 또는 구분자 선택 → DB 폼 제거해서 폴백
            _detailLoadSeq++;
            _vm.SelectedPrintForm = null;

            // Index 4 is the "M7" entry, whose two options get different labels; any other
            // non-database index restores the default labels, while a database selection leaves
            // the labels as they were.
            if (sel == 4)
            {
                chk2Line.Content = "비고";
                chkTel.Content   = "공란(BOX)";
            }
            else
            {
                chk2Line.Content = "품명2줄/비고";
                chkTel.Content   = "Tel,HP,Fax";
            }
        }
    }
}
