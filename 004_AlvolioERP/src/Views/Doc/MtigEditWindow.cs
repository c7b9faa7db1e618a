/*
 * Hosts MtigViewModel in a modal window that opens in one of four ways: a new entry, an existing
 * entry for editing, or an order-linked sale or payment. The static Show methods get a view model
 * from the service container, build the window with a mode, set any order fields through the
 * object initializer, and then block in ShowDialog. OnLoaded reads those fields only later, after
 * the window has appeared. The view model ends the dialog by raising CloseRequested, which sets
 * DialogResult so the Show methods return true. Closing any other way returns false.
 */
using Alvolio.ERP;
using Alvolio.ERP.Models;
using Alvolio.ERP.ViewModels.Doc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Alvolio.ERP.Views.Doc;

public partial class MtigEditWindow : Window
{
    private readonly MtigViewModel _vm;
    private readonly MtigEditorMode _mode;
    private readonly string _mday;
    private readonly long _no1;

    /// <summary>
    /// Order prefill values, set by ShowFromOrderAsync and ShowPaymentFromOrderAsync after the
    /// constructor runs. They stay null in the other modes, where OnLoaded substitutes 0 or empty
    /// values.
    /// </summary>
    private long?                _orderGereCode;
    private string?              _orderGereName;
    private string?              _orderXkey;
    private IEnumerable<OsanItem>? _orderOsans;

    private MtigEditWindow(
        MtigViewModel vm,
        MtigEditorMode mode,
        string mday,
        long no1)
    {
        InitializeComponent();
        _vm    = vm;
        _mode  = mode;
        _mday  = mday;
        _no1   = no1;
        // MtigPage.OnLoaded checks this flag and then loads only warehouses instead of the full
        // page data.
        vm.IsEmbeddedEditor = true;
        DataContext = vm;
        vm.CloseRequested += OnCloseRequested;
        // AddFromOrder has no case here, so it gets the generic title, which ShowFromOrderAsync
        // replaces through its initializer.
        Title = mode switch
        {
            MtigEditorMode.Add                 => "매출/입금 — 신규 입력",
            MtigEditorMode.Edit                => $"매출/입금 — 수정 ({mday}/{no1})",
            MtigEditorMode.AddPaymentFromOrder => "입금 — 신규 입력 (주문연동)",
            _                                  => "매출/입금",
        };
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnCloseRequested()
    {
        // Setting DialogResult throws when the window was not shown with ShowDialog, and the catch
        // lets Close still run in that case.
        try { DialogResult = true; } catch { /* 모델리스 호출 시 무시 */ }
        Close();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Yields at background priority so the window can render before the possibly slow
        // initialization starts.
        await Dispatcher.Yield(DispatcherPriority.Background);
        try
        {
            switch (_mode)
            {
                case MtigEditorMode.Add:
                    await _vm.NewAsync();
                    break;
                case MtigEditorMode.AddFromOrder:
                    await _vm.InitFromOrderAsync(
                        _orderGereCode ?? 0,
                        _orderGereName ?? "",
                        _mday,
                        _orderXkey ?? "",
                        _orderOsans ?? System.Array.Empty<OsanItem>());
                    break;
                case MtigEditorMode.AddPaymentFromOrder:
                    await _vm.InitFromPaymentOrderAsync(
                        _orderGereCode ?? 0,
                        _orderGereName ?? "",
                        _mday,
                        _orderXkey ?? "");
                    break;
                case MtigEditorMode.Edit:
                    // An empty date or a number of 0 or less loads nothing and leaves the view
                    // model as it was.
                    if (!string.IsNullOrEmpty(_mday) && _no1 > 0)
                        await _vm.LoadRecordAsync(_mday, _no1);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any initialization error is shown in a message box, and the window stays open.
            MessageBox.Show(this, "매출/입금 편집 창 초기화 실패:\n" + ex.Message, "매출/입금",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Detaches the handler so the view model no longer calls back into this closed window.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) => _vm.CloseRequested -= OnCloseRequested;

    /// <summary>신규 매출/입금 편집 윈도우를 모달로 표시 (trans F6=매출, F7=입금).</summary>
    public static Task<bool> ShowAsync(Window? owner, MtigEditorMode mode, string mday = "", long no1 = 0)
    {
        var vm = App.GetService<MtigViewModel>();
        var win = new MtigEditWindow(vm, mode, mday, no1) { Owner = owner };
        // ShowDialog blocks until the window closes, so the returned task is already completed.
        win.ShowDialog();
        bool saved = win.DialogResult == true;
        return Task.FromResult(saved);
    }

    /// <summary>주문현황 표에서 호출 — 거래처 + 품목 사전 채움 후 표시.</summary>
    public static Task<bool> ShowFromOrderAsync(
        Window? owner,
        long gereCode, string gereName,
        string mday, string xkey,
        IEnumerable<OsanItem> osans)
    {
        var vm = App.GetService<MtigViewModel>();
        var win = new MtigEditWindow(vm, MtigEditorMode.AddFromOrder, mday, 0)
        {
            Owner = owner,
            _orderGereCode = gereCode,
            _orderGereName = gereName,
            _orderXkey = xkey,
            _orderOsans = osans,
            Title = $"매출 추가 — 주문 [{xkey}]",
        };
        win.ShowDialog();
        return Task.FromResult(win.DialogResult == true);
    }

    /// <summary>주문현황 표에서 호출 — 품목 없이 거래처·일자·주문번호만 채운 입금 편집창.</summary>
    public static Task<bool> ShowPaymentFromOrderAsync(
        Window? owner,
        long gereCode, string gereName,
        string mday, string xkey)
    {
        var vm = App.GetService<MtigViewModel>();
        var win = new MtigEditWindow(vm, MtigEditorMode.AddPaymentFromOrder, mday, 0)
        {
            Owner = owner,
            _orderGereCode = gereCode,
            _orderGereName = gereName,
            _orderXkey = xkey,
            _orderOsans = System.Array.Empty<OsanItem>(),
            Title = $"입금 추가 — 주문 [{xkey}]",
        };
        win.ShowDialog();
        return Task.FromResult(win.DialogResult == true);
    }
}
