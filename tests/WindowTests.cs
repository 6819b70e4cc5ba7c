/*
 * Drives a whole interactive install through the setup's window with xdotool, inside SetupRun's
 * isolated folders. Windows and controls are found by exact-title regexes and clicked at offsets
 * inside them. Each step waits for the window it needs, so the calls follow the order in which the
 * setup shows them. Choosing $HOME/Desktop in the folder dialog means the payload must land there.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class WindowTests
{
    [Fact]
    public void BrowsePicksTheFolderAndInstallNowInstallsThereAndCloses()
    {
        using (SetupRun run = new SetupRun())
        {
            // Mono's folder dialog shows $HOME/Desktop as its Desktop entry.
            string desktop = Path.Combine(run.Home, "Desktop");
            Directory.CreateDirectory(desktop);
            using (Process setup = run.Start())
            {
                // --sync waits until the window appears, and the printed id anchors the later
                // window-relative mouse moves.
                string window = XDo("search", "--sync", "--onlyvisible", "--name", "^AeriaCore Setup$");
                // A press on the title bar goes through DragWindow and user32's stand-in.
                XDo("mousemove", "--window", window, "400", "20", "mousedown", "1", "mousemove_relative", "30", "10", "mouseup", "1");
                Click("^Browse\\.\\.\\.$");
                string dialog = XDo("search", "--sync", "--onlyvisible", "--name", "^Browse For Folder$");
                // The Desktop entry is the tree's first row.
                XDo("mousemove", "--window", dialog, "80", "71", "click", "1");
                Click("^OK$");
                Click("^INSTALL NOW$");
                // The × at the title bar's right end does nothing while the install runs.
                XDo("mousemove", "--window", window, "769", "24", "click", "1");

                // The setup must close itself after installing; otherwise this fails after 60
                // seconds.
                Assert.True(setup.WaitForExit(60000));
                foreach (string file in SetupRun.PayloadFiles)
                {
                    Assert.True(File.Exists(Path.Combine(desktop, file)), file);
                }
            }
        }
    }

    private static void Click(string name)
    {
        string control = XDo("search", "--sync", "--onlyvisible", "--name", name);
        XDo("mousemove", "--window", control, "10", "10", "click", "1");
    }

    private static string XDo(params string[] args)
    {
        // Each call is bounded by timeout 30, so a --sync search that never matches ends with a
        // nonzero code instead of hanging.
        ProcessStartInfo info = new ProcessStartInfo("timeout", args.Prepend("xdotool").Prepend("30")) { RedirectStandardOutput = true };
        using (Process xdotool = Process.Start(info))
        {
            string output = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            Assert.True(xdotool.ExitCode == 0, "xdotool " + string.Join(" ", args));
            return output;
        }
    }
}
