/*
 * Shows when a record was created, last changed and last printed, and by whom, in a read-only
 * window. The constructor splits each stamp string into a time part and a user part through Parse.
 * It then sets itself as DataContext so the bindings read those get-only properties. F12 or the
 * close button closes the window.
 */
using System.Windows;

namespace Alvolio.ERP.Views.Dialogs
{
    // 로그 보기 창
    public partial class LogViewerWindow : Window
    {
        public string TargetName { get; }
        public string AddTime { get; }
        public string AddUser { get; }
        public string UpdateTime { get; }
        public string UpdateUser { get; }
        public string PrintTime { get; }
        public string PrintUser { get; }
        public Visibility PrintVisible { get; }

        // tm: yyyyMMddHHmmss + 사용자. 14자 미만이면 "(기록 없음)"
        public LogViewerWindow(string targetName,
                               int aCode, string aTm,
                               int uCode, string uTm,
                               int pCode, string pTm)
        {
            TargetName = targetName;
            (AddTime, AddUser) = Parse(aTm, aCode);
            (UpdateTime, UpdateUser) = Parse(uTm, uCode);
            (PrintTime, PrintUser) = Parse(pTm, pCode);
            // A print code of -1 hides the print row entirely; any other code, including 0, leaves
            // it visible.
            PrintVisible = pCode == -1 ? Visibility.Collapsed : Visibility.Visible;

            // Every bound property is assigned before this point and none raises change
            // notification, so the values must be final before binding.
            DataContext = this;
            InitializeComponent();
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.F12) { Close(); e.Handled = true; }
            };
        }

        private static (string Time, string User) Parse(string tm, int code)
        {
            string src = tm ?? "";
            // Only the first 14 characters go to Calriren.Calriren_YMDhms, and anything after them is
            // treated as the user text.
            string time = src.Length >= 14 ? Calriren.Calriren_YMDhms(src.Substring(0, 14)) : "(기록 없음)";
            string user = src.Length > 14 ? src.Substring(14) : "";
            // With code 7 and user text "kim" the result is "7 (kim)", and with code 7 and no text
            // it is "7". With code 0 or below, the raw text is kept, or "-" if it is empty.
            if (code > 0 && !string.IsNullOrEmpty(user))
                user = $"{code} ({user})";
            else if (code > 0)
                user = code.ToString();
            else if (string.IsNullOrEmpty(user))
                user = "-";
            return (time, user);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
