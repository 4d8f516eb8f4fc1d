/*
 * Runs the main window on this STA thread's message loop until it closes.
 */
using System.Windows.Forms;

namespace FreeSoundRecorder;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainWindow());
    }
}
