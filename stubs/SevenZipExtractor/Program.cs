// Stand-in for 7-Zip's console extractor (7za.exe), which the setup embeds as SevenZipExtractor:
// it hands its arguments to Debian's 7zz, lets 7zz's output through and returns its exit code.
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Mono splits a child's command line by Unix shell rules, which drop the backslash of the
        // setup's -x!modules\NAME; without the separator put back the module would be
        // overwritten. Each argument is then single-quoted for the same splitting on the way to
        // 7zz.
        string arguments = string.Join(" ", args
            .Select(arg => Regex.Replace(arg, @"^-x!modules(?=[^/\\])", "-x!modules/"))
            .Select(arg => "'" + arg.Replace("'", "'\\''") + "'"));
        using (Process sevenZip = Process.Start(new ProcessStartInfo("7zz", arguments) { UseShellExecute = false }))
        {
            sevenZip.WaitForExit();
            return sevenZip.ExitCode;
        }
    }
}
