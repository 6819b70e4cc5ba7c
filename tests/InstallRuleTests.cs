/*
 * Runs the built setup silently against prepared folders and checks its install rules through the
 * receipt and the files left behind. A reinstall over an earlier AeriaCore.exe clears stale files
 * and folders but keeps user files. Uninstall markers and newer module copies keep the bundled
 * module out, while a copy of the same version is replaced. A folder without AeriaCore.exe and
 * programs elsewhere are left alone, and a target that cannot be made yields a failed receipt.
 * Each case uses its own SetupRun, whose folder is deleted when its using block ends.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

public class InstallRuleTests
{
    /// <summary>
    /// Receipt paths use forward slashes, so StartsWith on this prefix matches every file of the
    /// module.
    /// </summary>
    private const string BundledModule = "modules/sample-module";

    [Fact]
    public void ReinstallRemovesStaleFilesAndKeepsUserFiles()
    {
        using (SetupRun run = new SetupRun())
        {
            // None of these is among PayloadFiles, so all must be gone after the run.
            string[] staleFiles = { "old.exe", "old.dll", "old.pak", "old.bin", "old.dat", "x.bak", "x.old", "x.tmp", "vk_swiftshader_icd.json", "resources/stale.asar", "locales/stale.pak" };
            string[] staleFolders = { "resources_old1", "app_tmp2", "~trash" };
            // User files whose text "mine" must be unchanged afterwards.
            string[] keptFiles = { "settings.json", "userdata/profile.txt" };
            // The application of an earlier install marks the folder as AeriaCore's own.
            Write(run.Target, "AeriaCore.exe", "old");
            foreach (string folder in staleFolders)
            {
                // Write creates each folder through a file inside it, so the later
                // Directory.Exists check shows the folder went with its contents.
                Write(run.Target, folder + "/file.txt", "stale");
            }
            foreach (string file in staleFiles)
            {
                Write(run.Target, file, "stale");
            }
            foreach (string file in keptFiles)
            {
                Write(run.Target, file, "mine");
            }

            run.RunSilent();

            // Only the "verified" status is asserted here; the file list is not used.
            run.ReadVerifiedFiles();
            foreach (string file in staleFiles)
            {
                Assert.False(File.Exists(Path.Combine(run.Target, file)), file);
            }
            foreach (string folder in staleFolders)
            {
                Assert.False(Directory.Exists(Path.Combine(run.Target, folder)), folder);
            }
            foreach (string file in keptFiles)
            {
                Assert.Equal("mine", File.ReadAllText(Path.Combine(run.Target, file)));
            }
            // GetFiles with AllDirectories lists everything beneath, so this one-element array
            // proves stale.asar and anything else outside the payload are gone.
            Assert.Equal(new[] { Path.Combine(run.Target, "resources", "app.asar") }, Directory.GetFiles(Path.Combine(run.Target, "resources"), "*", SearchOption.AllDirectories));
            Assert.Equal(new[] { Path.Combine(run.Target, "locales", "en-US.pak") }, Directory.GetFiles(Path.Combine(run.Target, "locales"), "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void RemovedOrNewerModulesAreKeptOutAndEqualVersionsAreReplaced()
    {
        // A marker named after the normalized id keeps the bundled module out.
        using (SetupRun run = new SetupRun())
        {
            // The marker is named samplemodule, which is sample-module with the hyphen dropped; an
            // empty file is enough.
            Write(run.LocalAppData, "AeriaCore/uninstalled-modules/samplemodule.removed", "");

            run.RunSilent();

            // The module appears neither in the receipt nor on disk.
            Assert.DoesNotContain(run.ReadVerifiedFiles().Keys, path => path.StartsWith(BundledModule));
            Assert.False(Directory.Exists(Path.Combine(run.Target, BundledModule)));
        }

        // A strictly newer compatible copy stays as it was; its id differs only in what
        // normalization drops.
        using (SetupRun run = new SetupRun())
        {
            // Sample_Module differs from sample-module only in case and separator, and 1.0.1 is
            // above the bundled 1.0.0 that the third case uses.
            string newer = "{\"id\":\"Sample_Module\",\"version\":\"1.0.1\",\"host_api\":1}";
            Write(run.Target, "AeriaCore.exe", "old");
            Write(run.Target, BundledModule + "/module.json", newer);
            Write(run.Target, BundledModule + "/dist/renderer.js", "newer");

            run.RunSilent();

            // The kept module is left out of the receipt, and both its files keep the newer text.
            Assert.DoesNotContain(run.ReadVerifiedFiles().Keys, path => path.StartsWith(BundledModule));
            Assert.Equal(newer, File.ReadAllText(Path.Combine(run.Target, BundledModule, "module.json")));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(run.Target, BundledModule, "dist/renderer.js")));
        }

        // A copy of the same version is replaced by the bundled one.
        using (SetupRun run = new SetupRun())
        {
            Write(run.Target, "AeriaCore.exe", "old");
            Write(run.Target, BundledModule + "/module.json", "{\"id\":\"sample-module\",\"version\":\"1.0.0\",\"host_api\":1}");
            Write(run.Target, BundledModule + "/dist/renderer.js", "installed");
            // stale.js is not part of the payload, so its removal shows the module folder is
            // replaced as a whole rather than overwritten file by file.
            Write(run.Target, BundledModule + "/dist/stale.js", "installed");

            run.RunSilent();

            Dictionary<string, string> files = run.ReadVerifiedFiles();
            // The receipt's hash for renderer.js matches the file now on disk, not the text
            // "installed" written before the run.
            Assert.Equal(files[BundledModule + "/dist/renderer.js"], SetupRun.Sha256(Path.Combine(run.Target, BundledModule, "dist/renderer.js")));
            Assert.False(File.Exists(Path.Combine(run.Target, BundledModule, "dist/stale.js")));
        }
    }

    [Fact]
    public void AFolderWithoutAnInstallAndProgramsOfOtherProductsAreLeftAlone()
    {
        // The user's own folder holds no AeriaCore.exe, and ffmpeg, a program that other products
        // ship too, runs from elsewhere.
        using (SetupRun run = new SetupRun())
        {
            Directory.CreateDirectory(run.Target);
            // A copy of /bin/sleep gives a real running program inside the target, one that has no
            // AeriaCore.exe beside it.
            File.Copy("/bin/sleep", Path.Combine(run.Target, "tool.exe"));
            File.Copy("/bin/sleep", Path.Combine(run.Root, "ffmpeg"));
            // Both sleep for 60 seconds, so HasExited being false shows the setup did not end
            // them, as long as the run finishes within that time.
            using (Process tool = Process.Start(Path.Combine(run.Target, "tool.exe"), "60"))
            using (Process ffmpeg = Process.Start(Path.Combine(run.Root, "ffmpeg"), "60"))
            {
                run.RunSilent();

                run.ReadVerifiedFiles();
                Assert.True(File.Exists(Path.Combine(run.Target, "tool.exe")));
                Assert.False(tool.HasExited);
                Assert.False(ffmpeg.HasExited);
                // Ends them now instead of leaving them running until Dispose deletes Root.
                tool.Kill();
                ffmpeg.Kill();
            }
        }
    }

    [Fact]
    public void TargetThatCannotBeMadeGivesAFailedReceiptAndALogLine()
    {
        using (SetupRun run = new SetupRun())
        {
            // A plain file named blocker means blocker/app cannot be created, because no directory
            // can be made under a file.
            string blocker = Path.Combine(run.Root, "blocker");
            File.WriteAllText(blocker, "");

            // RunSilent always uses Target, so the arguments are given here.
            run.Run("--silent", "--target", Path.Combine(blocker, "app"), "--receipt", run.Receipt);

            JsonElement receipt = run.ReadReceipt();
            Assert.Equal("failed", receipt.GetProperty("status").GetString());
            Assert.NotEmpty(receipt.GetProperty("reason").GetString());
            // The error log is written to Temp, which SetupRun passes to the setup as TMPDIR.
            Assert.Contains("Silent install error", File.ReadAllText(Path.Combine(run.Temp, "aeriacore-setup-error.log")));
        }
    }

    [Fact]
    public void ShortAndJoinedArgumentsAreReadLikeTheLongOnes()
    {
        // A bare receipt name lands in the working folder.
        using (SetupRun run = new SetupRun())
        {
            // /S is read as --silent, and --target=PATH joins the option to its value.
            run.Run("/S", "--target=" + run.Target, "--receipt", "receipt.json");

            // ReadVerifiedFiles reads Root/receipt.json, where the bare name lands because Root is
            // the working folder.
            Assert.Equal(SetupRun.PayloadFiles, run.ReadVerifiedFiles().Keys);
            Assert.True(File.Exists(Path.Combine(run.Target, "AeriaCore.exe")));
        }

        using (SetupRun run = new SetupRun())
        {
            // -t is read as --target.
            run.Run("--silent", "-t", run.Target, "--receipt", "receipt.json");

            Assert.Equal(SetupRun.PayloadFiles, run.ReadVerifiedFiles().Keys);
            Assert.True(File.Exists(Path.Combine(run.Target, "AeriaCore.exe")));
        }
    }

    /// <summary>
    /// Creates any missing parent folders first, so nested paths such as userdata/profile.txt work
    /// in a fresh Root.
    /// </summary>
    private static void Write(string root, string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
}
