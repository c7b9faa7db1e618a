/*
 * Backs the quote Excel-save dialog. Initialize must run first: it stores the source quote model
 * and template folder, lists the built-in layout followed by the templates loaded from that
 * folder, selects the default entry and prefills the company name. Save asks for a path, then
 * hands the quote to the basic service or the template service depending on whether the built-in
 * entry is selected. A non-null result means the file was saved, so a confirmation is shown and
 * RequestClose is raised.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc
{
    public partial class XKenfViewModel : ObservableObject
    {
        /// <summary>
        /// Save recognises the built-in entry by this display name, so a template listed under the
        /// same name would also use the built-in layout.
        /// </summary>
        private const string BasicName = ">>>견적서양식<<<";

        private readonly KenfExcelService _basicSvc = new();
        private readonly KenfExcelTemplateService _templateSvc = new();
        private KenfViewModel? _vm;
        private string _templateDir = "";

        // 양식 목록 (콤보)
        [ObservableProperty]
        private ObservableCollection<KenfFormEntry> _forms = new();

        [ObservableProperty]
        private KenfFormEntry? _selectedForm;

        // 회사명 텍스트박스 (gere_bname 기본값)
        [ObservableProperty]
        private string _companyName = "";

        public event Action? RequestClose;

        public XKenfViewModel() { }

        public void Initialize(KenfViewModel vm, string templateDir)
        {
            _vm = vm;
            _templateDir = templateDir;

            Forms.Clear();
            Forms.Add(new KenfFormEntry(BasicName, "", "", false));
            try
            {
                // If loading templates fails, only the built-in entry remains in the list.
                foreach (var f in _templateSvc.LoadForms(templateDir))
                    Forms.Add(f);
            }
            catch { }

            // Selects the first template marked as default, otherwise the built-in entry.
            SelectedForm = Forms.FirstOrDefault(f => f.IsDefault) ?? Forms.FirstOrDefault();
            // Falls back to Cname when GereBname is blank.
            CompanyName = string.IsNullOrWhiteSpace(vm.GereBname) ? (vm.Cname ?? "") : vm.GereBname;
        }

        [RelayCommand]
        private void Save()
        {
            if (_vm == null) return;
            if (SelectedForm == null) return;

            var dlg = new SaveFileDialog
            {
                Title = "견적서 엑셀 저장",
                Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
                FileName = !string.IsNullOrWhiteSpace(_vm.Bg2)
                    ? _vm.Bg2 + ".xlsx"
                    : $"견적서_{_vm.Kday:yyyyMMdd}.xlsx"
            };
            if (dlg.ShowDialog(Application.Current?.MainWindow) != true) return;

            try
            {
                string? result;
                if (SelectedForm.DisplayName == BasicName)
                {
                    // 견적서양식: KenfExcelService 기본 레이아웃
                    result = _basicSvc.ExportBasic(_vm, dlg.FileName);
                }
                else
                {
                    // 일반 양식: 폴더에서 로드한 템플릿 처리
                    result = _templateSvc.ExportTemplate(_vm, SelectedForm, _templateDir, dlg.FileName);
                }

                // A null result shows no message and keeps the dialog open.
                if (result != null)
                {
                    MessageBox.Show("저장하였습니다:\n" + result, "견적서 엑셀저장",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    RequestClose?.Invoke();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("저장 실패:\n" + ex.Message, "견적서 엑셀저장",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void Close() => RequestClose?.Invoke();
    }
}
