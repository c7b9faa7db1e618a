using System.Windows;
using Alvolio.House.Cad.Link;

namespace JalteTor;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ERP 연결 인자 해석
        var hasLink = House3DLink.TryParseArguments(e.Args, out var link);
        // Any arguments that fail to parse as a link are reported as invalid; only a start with no
        // arguments checks for updates.
        var argsInvalid = !hasLink && e.Args.Length > 0;
        var checkForUpdates = e.Args.Length == 0;   // 인자 없이 직접 실행된 경우만 업데이트 검사

        var main = new MainWindow(hasLink ? link : null, argsInvalid, checkForUpdates);
        MainWindow = main;
        main.Show();
    }
}
