/*
 * Shows small borderless, always-on-top popups for incoming calls, stacked upward from the
 * bottom-right corner of the work area. ShowToast builds a window, adds it to a shared static
 * list, then positions it by its index in that list; closing the window removes it again. Each
 * popup closes itself after ten seconds unless the pointer is over it. Its buttons pass the call's
 * phone number, or nothing, to caller-supplied callbacks and then close the popup.
 */
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Alvolio.ERP.Views
{
    /// <summary>
    /// 착신전화 토스트 - 화면 우하단에 위로 쌓아서 표시
    /// </summary>
    public partial class CidToastWindow : Window
    {
        /// <summary>
        /// Width and height match the XAML window size. Margin is both the gap from the screen edge
        /// and the gap between stacked toasts.
        /// </summary>
        private const double ToastW = 300, ToastH = 148, Margin = 8;

        // 열린 토스트 목록은 static lock으로 관리한다.
        private static readonly object _lock = new();
        /// <summary>
        /// Order in this list decides each toast's stacking height, so every read or write goes
        /// through _lock.
        /// </summary>
        private static readonly List<CidToastWindow> _openList = new();

        public static void ShowToast(CidCallInfo call, string ordText, Action<string> openOrderTab, Action openLookupTab)
        {
            var w = new CidToastWindow(call, ordText, openOrderTab, openLookupTab);
            // The window must be added before PositionSelf runs, because PositionSelf looks it up
            // in the list; a missing window would get index -1 and a negative offset.
            lock (_lock) _openList.Add(w);
            w.PositionSelf();
            w.Show();
        }

        // 열린 토스트의 자동 닫힘 타이머를 모두 중단
        public static void ReshowLast()
        {
            lock (_lock)
            {
                // Every open toast's timer is stopped, so none closes on its own until a button is
                // used; leaving a toast with the mouse restarts that toast's timer.
                foreach (var w in _openList)
                {
                    w._timer.Stop();
                }
            }
        }

        private readonly DispatcherTimer _timer = new();
        private readonly CidCallInfo _call;
        private readonly Action<string> _openOrderTab;
        private readonly Action _openLookupTab;
        private bool _mouseOver;

        private CidToastWindow(CidCallInfo call, string ordText, Action<string> openOrderTab, Action openLookupTab)
        {
            _call = call;
            _openOrderTab = openOrderTab;
            _openLookupTab = openLookupTab;
            InitializeComponent();

            TbPhone.Text = call.Phone;
            // When there is a name and C1 is 0, the unregistered-customer label is added to it. A
            // blank or missing name shows the unregistered-number text instead.
            TbName.Text = !string.IsNullOrWhiteSpace(call.Name)
                ? (call.C1 == 0 ? call.Name + " (거래처 미등록)" : call.Name)
                : "미등록 번호";
            TbLine.Text = string.IsNullOrEmpty(call.Line) ? "" : $"(회선 {call.Line})";
            TbTime.Text = call.ReceivedAt.ToString("HH:mm");
            
            // When ordText is null or empty, the recent-order strip stays collapsed as the XAML
            // sets it.
            if (!string.IsNullOrEmpty(ordText))
            {
                OrdBorder.Visibility = Visibility.Visible;
                TbOrd.Text = $"📦 {ordText}";
            }

            // 10초 후 소멸 - 한 번 보여줘도 하루 종일 유지되는 문제 해결
            _timer.Interval = TimeSpan.FromSeconds(10);
            // The tick closes the window only while the pointer is away. Hovering stops the timer,
            // and leaving restarts a full ten-second interval.
            _timer.Tick += (_, _) => { if (!_mouseOver) SafeClose(); };
            _timer.Start();

            // 창 닫힐 때 리소스 정리
            Closed += OnToastClosed;
        }

        private void PositionSelf()
        {
            var area = SystemParameters.WorkArea;
            lock (_lock)
            {
                int idx = _openList.IndexOf(this);
                // Example: the third toast (index 2) sits 2 × (148 + 8) = 312 units above the
                // first, so its Top is the work-area bottom minus 148, 312 and 8. Positions are
                // set when the toast is shown and set again whenever another toast closes.
                double offset = idx * (ToastH + Margin);
                Width = ToastW;
                Left = area.Right - ToastW - Margin;
                Top = area.Bottom - ToastH - offset - Margin;
            }
        }

        private void SafeClose()
        {
            // Close has to run on the window's UI thread, so a call from another thread is sent
            // there synchronously.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(SafeClose); return; }
            Close();
        }

        private void OnToastClosed(object? sender, EventArgs e)
        {
            // Stops the timer so it no longer ticks for a closed window, drops the window from
            // the stacking list, and restacks the toasts still open.
            _timer.Stop();
            lock (_lock)
            {
                _openList.Remove(this);
                foreach (var w in _openList) w.PositionSelf();
            }
        }

        private void Toast_MouseEnter(object sender, MouseEventArgs e) { _mouseOver = true; _timer.Stop(); }
        private void Toast_MouseLeave(object sender, MouseEventArgs e) { _mouseOver = false; _timer.Start(); }

        private void BtnOrder_Click(object sender, RoutedEventArgs e)
        {
            // Passes the caller's phone number to the order callback. Either callback may be null,
            // and a null callback is skipped.
            _openOrderTab?.Invoke(_call.Phone);
            SafeClose();
        }

        private void BtnLookup_Click(object sender, RoutedEventArgs e)
        {
            _openLookupTab?.Invoke();
            SafeClose(); 
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => SafeClose();
    }
}
