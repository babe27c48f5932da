using System.Windows;
using NetLens.Capture;

namespace NetLens;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The elevated capture helper (started by CaptureSession) runs without a window.
        if (e.Args.Length > 0 && e.Args[0] == CaptureHelper.Argument)
        {
            Shutdown(CaptureHelper.Run(e.Args));
            return;
        }
        base.OnStartup(e);
        // Only the window process owns a capture, so only it stops the helper on exit.
        Exit += (_, _) => CaptureController.Instance.StopForExit();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
