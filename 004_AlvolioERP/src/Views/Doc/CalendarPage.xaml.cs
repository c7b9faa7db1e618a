/*
 * Hosts the calendar view. The first Loaded event asks a CalendarViewModel in the DataContext to
 * load the current month. ShowDailyList shows or hides the daily list, its splitter and the status
 * bar together.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class CalendarPage : UserControl
{
    /// <summary>
    /// Loaded fires again whenever the control is put back into the visual tree, and this flag
    /// stops the month from loading twice.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// The default of true matches the rows that are visible in the markup. The callback runs only
    /// when the value changes, so nothing has to be applied at startup.
    /// </summary>
    public static readonly DependencyProperty ShowDailyListProperty =
        DependencyProperty.Register(nameof(ShowDailyList), typeof(bool), typeof(CalendarPage),
            new PropertyMetadata(true, OnShowDailyListChanged));

    public bool ShowDailyList
    {
        get => (bool)GetValue(ShowDailyListProperty);
        set => SetValue(ShowDailyListProperty, value);
    }

    private static void OnShowDailyListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CalendarPage page)
            page.ApplyShowDailyList((bool)e.NewValue);
    }

    private void ApplyShowDailyList(bool show)
    {
        var vis = show ? Visibility.Visible : Visibility.Collapsed;
        DailyListSplitter.Visibility = vis;
        DailyListPanel.Visibility = vis;
        StatusBarPanel.Visibility = vis;
        // Collapsing the elements alone would still reserve the fixed row heights, so the rows are
        // set to zero. Showing them again resets them to 4 and 180, which drops any size set by
        // dragging the splitter.
        SplitterRow.Height = show ? new GridLength(4) : new GridLength(0);
        DailyListRow.Height = show ? new GridLength(180) : new GridLength(0);
    }

    public CalendarPage()
    {
        InitializeComponent();
        this.Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // If the DataContext is not yet a CalendarViewModel, nothing loads, and the flag prevents
        // any later attempt.
        if (DataContext is CalendarViewModel vm)
        {
            var today = DateTime.Today;
            // A failed load is swallowed and the calendar stays unloaded.
            try { await vm.LoadMonthAsync(today.Year, today.Month); }
            catch { /* 월 로드 실패는 무시 */ }
        }
    }
}
