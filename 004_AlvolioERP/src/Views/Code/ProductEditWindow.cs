/*
 * Product add and edit window kept to one instance. OpenForEdit and OpenForAdd reuse any open
 * ProductEditWindow and re-initialise its view model, in edit mode with the product code or in add
 * mode with code 0. Otherwise they create a window whose view model comes from the service
 * provider. Each window listens for ProductSavedMessage and closes itself when AutoCloseOnSave is
 * set. It unregisters when closed. F4, F8 and F12 map to delete, save and close.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Models.Messages;
using Alvolio.ERP.ViewModels.Code;
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Code;

public partial class ProductEditWindow : Window
{
    /// <summary>OpenForAdd/OpenForEdit 호출 시 true — 저장 성공(ProductSavedMessage) 시 창 자동 닫기.</summary>
    public bool AutoCloseOnSave { get; set; }

    public ProductEditWindow()
    {
        InitializeComponent();
        // The handler uses the recipient r instead of capturing this. Every open ProductEditWindow
        // receives the message, not only the one whose view model saved.
        WeakReferenceMessenger.Default.Register<ProductEditWindow, ProductSavedMessage>(this, (r, _) =>
        {
            if (r.AutoCloseOnSave)
                r.Close();
        });
        // Unregistering here stops a closed window from receiving later save messages.
        Closed += (_, _) => WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Without a ProductEditViewModel, all three keys are ignored, including F12.
        if (DataContext is not ProductEditViewModel vm) return;
        switch (e.Key)
        {
            case Key.F4: // 삭제
                // Delete is guarded by CanExecute, while F8 calls SaveCommand.Execute directly.
                if (vm.DeleteCommand.CanExecute(null)) vm.DeleteCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F8: // 저장
                vm.SaveCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F12: // 닫기
                Close();
                e.Handled = true;
                break;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>수정 모드 MDI 창 열기 — 이미 같은 타입 창이 있으면 활성화.</summary>
    public static void OpenForEdit(Window? owner, long scode, IServiceProvider sp)
    {
        // Only the first open window is considered. Reusing it replaces the product it was showing
        // with the new code.
        var existing = Application.Current.Windows.OfType<ProductEditWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.AutoCloseOnSave = true;
            existing.Activate();
            // InitializeAsync is started without awaiting, so this method returns while the reload
            // may still be running.
            if (existing.DataContext is ProductEditViewModel evm) evm.InitializeAsync("수정", scode);
            return;
        }
        // Each new window gets the view model instance that the service provider returns.
        var vm = sp.GetRequiredService<ProductEditViewModel>();
        var win = new ProductEditWindow { DataContext = vm, AutoCloseOnSave = true };
        if (owner is not null) win.Owner = owner;
        vm.InitializeAsync("수정", scode);
        win.Show();
    }

    /// <summary>신규 추가 MDI 창 열기 — 이미 같은 타입 창이 있으면 활성화.</summary>
    public static void OpenForAdd(Window? owner, IServiceProvider sp)
    {
        var existing = Application.Current.Windows.OfType<ProductEditWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.AutoCloseOnSave = true;
            existing.Activate();
            // Add mode reuses the same window and passes product code 0.
            if (existing.DataContext is ProductEditViewModel evm) evm.InitializeAsync("추가", 0);
            return;
        }
        // Same creation path as edit, differing only in the mode label and the zero code.
        var vm = sp.GetRequiredService<ProductEditViewModel>();
        var win = new ProductEditWindow { DataContext = vm, AutoCloseOnSave = true };
        if (owner is not null) win.Owner = owner;
        vm.InitializeAsync("추가", 0);
        win.Show();
    }
}
