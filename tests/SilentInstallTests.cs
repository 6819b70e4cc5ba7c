/*
 * Runs one silent install into an empty target, then checks the receipt's hashes against the files
 * on disk, both shortcuts, the uninstall registry entry and the application's output.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class SilentInstallTests
{
    [Fact]
    public void SilentInstallVerifiesTheFilesRegistersAndStartsTheApplication()
    {
        using (SetupRun run = new SetupRun())
        {
            string output = run.RunSilent();

            Dictionary<string, string> files = run.ReadVerifiedFiles();
            // Assert.Equal compares the keys as sequences, so the receipt must list exactly the
            // payload files in this order.
            Assert.Equal(SetupRun.PayloadFiles, files.Keys);
            foreach (KeyValuePair<string, string> file in files)
            {
                Assert.Equal(file.Value, SetupRun.Sha256(Path.Combine(run.Target, file.Key)));
            }
            string application = Path.Combine(run.Target, "AeriaCore.exe");
            Assert.Contains("TargetPath=" + application, File.ReadAllText(Path.Combine(run.Home, "Desktop", "AeriaCore.lnk")));
            // Mono has no Programs folder, so the Start-menu folder lies in the working folder.
            Assert.Contains("TargetPath=" + application, File.ReadAllText(Path.Combine(run.Root, "AeriaCore", "AeriaCore.lnk")));
            // As the path shows, Mono keeps this registry entry as a values.xml file under
            // HOME/.mono/registry.
            string uninstallEntry = Path.Combine(run.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "aeriacore", "values.xml");
            Assert.Contains(run.Target, File.ReadAllText(uninstallEntry));
            // The output includes the started application's line, showing the setup launched it in
            // the target folder.
            Assert.Contains("AeriaCore is running in " + run.Target, output);
        }
    }
}
