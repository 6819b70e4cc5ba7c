/*
 * Installs a desktop application on Windows from a 7z archive embedded in this executable, either
 * through a small borderless window or silently from the command line. Main reads the switches,
 * and both paths wait for and then end running copies of the application. PerformInstall then
 * checks disk space, reads the embedded integrity manifest, decides which bundled modules to leave
 * alone, clears the earlier install and runs the bundled 7z extractor. After that it checks each
 * installed manifest file by size and SHA-256, and adds shortcuts and a per-user uninstall entry.
 * The window runs that work on a pool thread and gets progress through Report, which posts each
 * update back to the UI thread. The set of excluded module folders is computed once and passed to
 * removal, extraction and verification, so all three skip the same folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Serves both the windowed and the silent install. Instance members drive the form, while the
/// static install steps take a target path and an optional progress callback, so RunSilentInstall
/// can call them without a window.
/// </summary>
internal sealed class NativeInstallerForm : Form
{
    /// <summary>
    /// Matched by image name anywhere on the system, not only inside the install folder. Names that
    /// other programs share, such as ffmpeg or electron, stay off this list: their copies inside an
    /// earlier install are ended by the folder pass in TerminateAllAeriaProcesses.
    /// </summary>
    private static readonly string[] KnownProcessNames = new string[] {
        "AeriaCore", "AeriaCoreServer", "window_restorer", "KeyWatcher", "Aeria-CS2-Launcher", "ltk-manager", "ltk_patcher_host"
    };

    /// <summary>
    /// ReleaseCapture and SendMessage let DragWindow hand a mouse press on the custom title bar to
    /// Windows as a caption drag.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Used as the title label text, the default install folder name under local application data,
    /// the user data folder name, the Start Menu folder name and the uninstall entry's display
    /// name.
    /// </summary>
    private const string AeriaCoreProductName = "AeriaCore";
    /// <summary>
    /// Read-only, so the install path changes only through the folder dialog in BrowseButton_Click
    /// or through the target passed to the constructor.
    /// </summary>
    private readonly TextBox locationInput;
    private readonly Button browseButton;
    private readonly Button installButton;
    /// <summary>
    /// selectionPanel and progressPanel share one spot; InstallButton_Click shows one and hides the
    /// other, and the close button checks progressPanel.Visible to tell whether an install is
    /// running.
    /// </summary>
    private readonly Panel selectionPanel;
    private readonly Panel progressPanel;
    private readonly Label statusLabel;
    private readonly Label percentLabel;
    private readonly Label detailLabel;
    private readonly ProgressBar progressBar;

    /// <summary>
    /// Builds the whole form in code; initialTarget fills the location box.
    /// </summary>
    private NativeInstallerForm(string initialTarget = null)
    {
        // Dpi scaling keeps the fixed pixel layout below in proportion on high-DPI screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(255, 42, 95);
        ClientSize = new Size(790, 218);
        // With no system frame, the title bar panel, its drag handler and the custom close button
        // stand in for it, and the 2-pixel Padding lets the form's red background show as a border
        // around the dark shell panel.
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        Padding = new Padding(2);
        StartPosition = FormStartPosition.CenterScreen;
        Text = "AeriaCore Setup";

        Panel shell = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 11, 20) };
        Controls.Add(shell);

        // MouseDown on this panel starts a window drag; the logo and title labels take their own
        // mouse presses, so dragging works on the empty part of the bar.
        Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(20, 17, 29) };
        titleBar.MouseDown += DragWindow;
        shell.Controls.Add(titleBar);

        Label logo = new Label
        {
            Text = "A",
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(255, 66, 116),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Location = new Point(20, 12),
            Size = new Size(22, 22)
        };
        titleBar.Controls.Add(logo);

        Label title = new Label
        {
            Text = AeriaCoreProductName,
            AutoSize = true,
            ForeColor = Color.FromArgb(255, 57, 108),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Location = new Point(52, 12)
        };
        titleBar.Controls.Add(title);

        Button closeButton = new Button
        {
            Text = "×",
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(255, 42, 95) },
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(138, 133, 157),
            Font = new Font("Segoe UI", 18F, FontStyle.Regular),
            Size = new Size(38, 38),
            Location = new Point(748, 3),
            TabStop = false
        };
        // While the progress panel shows, closing would end the process halfway through the
        // install, after the old files were deleted, so the button does nothing then.
        closeButton.Click += delegate { if (!progressPanel.Visible) Close(); };
        titleBar.Controls.Add(closeButton);

        selectionPanel = new Panel
        {
            Location = new Point(20, 59),
            Size = new Size(748, 139),
            BackColor = Color.Transparent
        };
        shell.Controls.Add(selectionPanel);

        Label locationLabel = new Label
        {
            Text = "INSTALLATION LOCATION",
            AutoSize = true,
            ForeColor = Color.FromArgb(255, 57, 108),
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Location = new Point(0, 0)
        };
        selectionPanel.Controls.Add(locationLabel);

        // A null or empty initialTarget falls back to the same default folder Main uses, local
        // application data plus the product folder.
        string defaultPath = !string.IsNullOrEmpty(initialTarget) ? initialTarget : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AeriaCoreProductName);
        locationInput = new TextBox
        {
            Text = defaultPath,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(20, 17, 29),
            ForeColor = Color.FromArgb(245, 245, 247),
            Font = new Font("Segoe UI", 11F, FontStyle.Regular),
            Location = new Point(0, 30),
            Size = new Size(627, 36)
        };
        selectionPanel.Controls.Add(locationInput);

        // CreateButton gives both buttons the shared flat style; font, position and size are then
        // set per button.
        browseButton = CreateButton("Browse...", Color.FromArgb(37, 31, 43), Color.FromArgb(245, 245, 247));
        browseButton.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        browseButton.Location = new Point(639, 30);
        browseButton.Size = new Size(109, 36);
        browseButton.Click += BrowseButton_Click;
        selectionPanel.Controls.Add(browseButton);

        installButton = CreateButton("INSTALL NOW", Color.FromArgb(255, 42, 95), Color.White);
        installButton.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        installButton.Location = new Point(0, 90);
        installButton.Size = new Size(748, 50);
        installButton.Click += InstallButton_Click;
        selectionPanel.Controls.Add(installButton);

        // Copies selectionPanel's bounds, so swapping visibility replaces one view with the other
        // in place; it starts hidden.
        progressPanel = new Panel
        {
            Location = selectionPanel.Location,
            Size = selectionPanel.Size,
            Visible = false,
            BackColor = Color.Transparent
        };
        shell.Controls.Add(progressPanel);

        statusLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(255, 57, 108),
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Location = new Point(0, 5),
            Text = "Installing AeriaCore..."
        };

        percentLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Location = new Point(704, 5),
            Text = "0%"
        };

        // The 0 to 100 range matches the percentages passed to SetProgress, which clamps anything
        // outside it.
        progressBar = new ProgressBar
        {
            Location = new Point(0, 36),
            Size = new Size(748, 18),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100
        };

        detailLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(138, 133, 157),
            Font = new Font("Segoe UI", 10F),
            Location = new Point(0, 68),
            Text = "Preparing AeriaCore installation..."
        };

        progressPanel.Controls.Add(statusLabel);
        progressPanel.Controls.Add(percentLabel);
        progressPanel.Controls.Add(progressBar);
        progressPanel.Controls.Add(detailLabel);
    }

    /// <summary>
    /// Returns a flat button with a hand cursor, a thin pink border and a lighter hover color;
    /// callers set font, location and size.
    /// </summary>
    private static Button CreateButton(string text, Color background, Color foreground)
    {
        Button button = new Button
        {
            Text = text,
            BackColor = background,
            ForeColor = foreground,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(255, 117, 140);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 82, 126);
        return button;
    }

    /// <summary>
    /// Only left presses start a drag. ReleaseCapture drops the mouse capture the panel took on
    /// MouseDown. SendMessage then sends 0x00A1 (WM_NCLBUTTONDOWN) with hit-test 2 (HTCAPTION), so
    /// Windows runs its normal title-bar move loop for the borderless form.
    /// </summary>
    private void DragWindow(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0x00a1, new IntPtr(2), IntPtr.Zero);
    }

    /// <summary>
    /// Opens the folder picker at the current path. Cancel leaves the box unchanged, and a chosen
    /// folder is used as it is, with no product subfolder appended.
    /// </summary>
    private void BrowseButton_Click(object sender, EventArgs e)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog
        {
            Description = "Select AeriaCore Installation Folder",
            SelectedPath = locationInput.Text,
            ShowNewFolderButton = true
        })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                locationInput.Text = dialog.SelectedPath;
            }
        }
    }

    /// <summary>
    /// async void is the event-handler form; exceptions from Install still reach the catch below
    /// because they come back through the awaited Task.
    /// </summary>
    private async void InstallButton_Click(object sender, EventArgs e)
    {
        string target = locationInput.Text.Trim();
        // An empty or whitespace-only path returns before any UI change.
        if (target.Length == 0) return;
        // Buttons are disabled and the progress view shown before the work starts, so a second
        // click can't start a parallel install and the close button stops closing.
        browseButton.Enabled = false;
        installButton.Enabled = false;
        selectionPanel.Visible = false;
        progressPanel.Visible = true;
        try
        {
            // Task.Run moves the blocking process waits, deletion and extraction off the UI
            // thread; Install reaches the labels only through Report.
            await Task.Run(() => Install(target));
            statusLabel.Text = "Installation Complete!";
            detailLabel.Text = "AeriaCore installed successfully.";
            // The install's own reports stop at 92, so the bar jumps to 100 here, and the
            // 1.2-second pause keeps the completion text visible before the window closes.
            SetProgress(100);
            await Task.Delay(1200);
            Close();
        }
        catch (Exception ex)
        {
            // On failure the selection view comes back with its buttons enabled, so the user can
            // pick another folder and retry; the message box shows only the exception message.
            selectionPanel.Visible = true;
            progressPanel.Visible = false;
            browseButton.Enabled = true;
            installButton.Enabled = true;
            MessageBox.Show(this, ex.Message, "AeriaCore Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs on a pool thread. It first gives a running main application up to 8 seconds to exit on
    /// its own, then force-ends the known helpers and anything running from the target, and only
    /// then installs, with Report as the progress sink.
    /// </summary>
    private void Install(string target)
    {
        WaitForProcessExit("AeriaCore", 8);
        TerminateAllAeriaProcesses(target);
        PerformInstall(target, Report);
    }

    /// <summary>
    /// Ends each process with the given image name in two passes, each swallowing all errors.
    /// taskkill's /F forces the kill and /T takes child processes too, with the wait capped at 1.5
    /// seconds; then the Process API kills whatever is left, skipping this installer's own process.
    /// Foo becomes Foo.exe for taskkill, while GetProcessesByName gets the bare name Foo.
    /// </summary>
    private static void TerminateProcess(string name)
    {
        try
        {
            string execName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
            ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe", string.Format("/F /T /IM \"{0}\"", execName))
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (Process tkProc = Process.Start(psi))
            {
                if (tkProc != null) tkProc.WaitForExit(1500);
            }
        }
        catch { }

        try
        {
            string procName = Path.GetFileNameWithoutExtension(name);
            int currentPid = Process.GetCurrentProcess().Id;
            // Each Process is disposed in finally whether Kill worked or threw, for example
            // because the process had already exited.
            foreach (Process p in Process.GetProcessesByName(procName))
            {
                try
                {
                    if (p.Id != currentPid)
                    {
                        p.Kill();
                        p.WaitForExit(1000);
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs the name pass for each entry in KnownProcessNames, then the folder pass, then sleeps
    /// 800 ms so ended processes can release their file handles before deletion or extraction
    /// starts. A null or empty target skips the folder pass.
    /// </summary>
    private static void TerminateAllAeriaProcesses(string target = null)
    {
        foreach (string proc in KnownProcessNames)
        {
            TerminateProcess(proc);
        }

        // This second pass kills any process whose executable lies under the target folder,
        // whatever its name, once the folder holds an earlier install's AeriaCore.exe; a folder of
        // the user's own keeps its programs running. The appended separator stops C:\App from
        // matching C:\AppData.
        if (!string.IsNullOrEmpty(target) && File.Exists(Path.Combine(target, "AeriaCore.exe")))
        {
            try
            {
                // GetFullPath resolves relative or dotted forms, so the prefix test compares the
                // same kind of absolute path that MainModule.FileName returns.
                string targetFull = Path.GetFullPath(target);
                if (!targetFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    targetFull += Path.DirectorySeparatorChar;
                }

                int currentPid = Process.GetCurrentProcess().Id;
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.Id == currentPid) continue;

                        string exePath = null;
                        try
                        {
                            // MainModule throws for processes this one may not inspect, such as
                            // elevated ones or, from a 32-bit process, 64-bit ones; those keep a
                            // null path and are left running.
                            exePath = p.MainModule != null ? p.MainModule.FileName : null;
                        }
                        catch { }

                        if (!string.IsNullOrEmpty(exePath) && exePath.StartsWith(targetFull, StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                            p.WaitForExit(1000);
                        }
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }

        System.Threading.Thread.Sleep(800);
    }

    /// <summary>
    /// Deletes one file in up to four attempts. Each attempt stops at once if the file is gone,
    /// clears attributes such as read-only that would block File.Delete, and deletes it. If that
    /// throws, the file is moved to a uniquely named temp path and deleted there, which ends the
    /// loop even if that last delete fails. If the move fails too, it waits 200 ms and tries again.
    /// All errors are swallowed, so the file may survive.
    /// </summary>
    private static void SafeDeleteFile(string filePath)
    {
        for (int i = 0; i < 4; i++)
        {
            try
            {
                if (!File.Exists(filePath)) break;
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }
            catch
            {
                // Fallback: move the file to the temp directory and delete it there
                try
                {
                    string tempTarget = Path.Combine(Path.GetTempPath(), "aeriacore_trash_" + Guid.NewGuid().ToString("N"));
                    File.Move(filePath, tempTarget);
                    try { File.Delete(tempTarget); } catch { }
                    break;
                }
                catch
                {
                    System.Threading.Thread.Sleep(200);
                }
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Deletes a folder tree without throwing. Attributes are reset first because a recursive
    /// Directory.Delete fails on read-only entries. If the delete still fails, the tree is moved to
    /// a unique temp folder and deleted there, and any error from that is swallowed as well.
    /// </summary>
    private static void SafeDeleteDirectory(string dirPath)
    {
        try
        {
            if (Directory.Exists(dirPath))
            {
                ResetFileAttributes(new DirectoryInfo(dirPath));
                Directory.Delete(dirPath, true);
            }
        }
        catch
        {
            // Fallback: move the directory to the temp directory and delete it there
            try
            {
                string tempTarget = Path.Combine(Path.GetTempPath(), "aeriacore_trash_dir_" + Guid.NewGuid().ToString("N"));
                Directory.Move(dirPath, tempTarget);
                Directory.Delete(tempTarget, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Recursively sets the folder, its files and its subfolders to Normal. A failing file is
    /// skipped on its own, while a failure listing a folder skips the rest of that folder.
    /// </summary>
    private static void ResetFileAttributes(DirectoryInfo dir)
    {
        try
        {
            dir.Attributes = FileAttributes.Normal;
            foreach (var file in dir.GetFiles())
            {
                try { file.Attributes = FileAttributes.Normal; } catch { }
            }
            foreach (var subdir in dir.GetDirectories())
            {
                ResetFileAttributes(subdir);
            }
        }
        catch { }
    }

    /// <summary>
    /// Clears an earlier install out of target before extraction, keeping user files and the
    /// excluded module folders. It reports 5% and ends running processes. It then deletes the
    /// resources and locales folders, each modules folder the manifest ships, leftover work folders
    /// by prefix, and top-level binaries and temp files by extension.
    /// </summary>
    private static void RemoveExistingInstallation(string target, IntegrityManifest manifest, HashSet<string> excludedModules, Action<int, string, string> report)
    {
        // Only a folder that holds AeriaCore.exe is an earlier install. Any other folder, such as
        // one of the user's own, keeps its files.
        if (string.IsNullOrEmpty(target) || !File.Exists(Path.Combine(target, "AeriaCore.exe"))) return;

        if (report != null)
        {
            report(5, "Cleaning previous installation...", "Removing older application files...");
        }

        // Ending processes before deleting keeps their open handles from making
        // SafeDeleteDirectory and SafeDeleteFile fail.
        TerminateAllAeriaProcesses(target);

        // These two folders are deleted whole, whatever they contain.
        string[] payloadDirs = new string[] { "resources", "locales" };
        foreach (string payloadDir in payloadDirs)
        {
            string p = Path.Combine(target, payloadDir);
            if (Directory.Exists(p))
            {
                SafeDeleteDirectory(p);
            }
        }

        // Module folders are deleted only when the manifest ships files for them, so modules the
        // payload does not carry stay in place.
        string modulesRoot = Path.GetFullPath(Path.Combine(target, "modules")) + Path.DirectorySeparatorChar;
        HashSet<string> payloadModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (IntegrityFile file in manifest.files)
        {
            string moduleDirectory = GetPayloadModuleDirectory(file.path);
            // Skips paths outside modules, modules kept because they are newer or were
            // uninstalled, and modules already handled; modules/foo/a.js and modules/foo/b.js
            // delete modules\foo once.
            if (moduleDirectory == null || excludedModules.Contains(moduleDirectory) || !payloadModules.Add(moduleDirectory)) continue;
            string moduleDirectoryPath = Path.GetFullPath(Path.Combine(modulesRoot, moduleDirectory));
            // A manifest folder name of . or .., or one that resolves outside modules, aborts the
            // whole install with an exception instead of deleting anything outside that root.
            if (moduleDirectory == "." || moduleDirectory == ".." || !moduleDirectoryPath.StartsWith(modulesRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Installer manifest contains an invalid module path.");
            }
            if (Directory.Exists(moduleDirectoryPath)) SafeDeleteDirectory(moduleDirectoryPath);
        }

        try
        {
            // Top-level folders whose lower-cased names start with these prefixes are deleted; a
            // failure listing the folder skips this step silently.
            string[] subdirs = Directory.GetDirectories(target);
            foreach (string sub in subdirs)
            {
                string name = Path.GetFileName(sub);
                if (name == null) continue;

                string lower = name.ToLowerInvariant();
                if (lower.StartsWith("resources_old") ||
                    lower.StartsWith("win-unpacked") ||
                    lower.StartsWith("app_tmp") ||
                    lower.StartsWith("aeriacore_stale") ||
                    lower.StartsWith("aeriacore_trash") ||
                    lower.StartsWith("~"))
                {
                    SafeDeleteDirectory(sub);
                }
            }
        }
        catch { }

        try
        {
            // Top-level files are sorted by extension and name, and anything not matched below
            // stays.
            string[] files = Directory.GetFiles(target);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                if (name == null) continue;

                string lower = name.ToLowerInvariant();
                string ext = Path.GetExtension(file).ToLowerInvariant();

                // JSON files are kept, except for this one file name, so settings stored as JSON
                // beside the executable survive.
                if (ext == ".json")
                {
                    if (lower == "vk_swiftshader_icd.json")
                    {
                        SafeDeleteFile(file);
                    }
                    continue;
                }

                // Program binaries and packed data are removed so that no file from the older
                // version mixes with the new ones.
                if (ext == ".exe" || ext == ".dll" || ext == ".pak" || ext == ".bin" || ext == ".dat")
                {
                    SafeDeleteFile(file);
                    continue;
                }

                if (ext == ".bak" || ext == ".old" || ext == ".tmp" || lower.StartsWith("~"))
                {
                    SafeDeleteFile(file);
                    continue;
                }

                if (lower == "license.electron.txt" || lower == "licenses.chromium.html" || lower == "version.json")
                {
                    SafeDeleteFile(file);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Throws when the drive holding target has less free space than requiredBytes. The default
    /// 2,500,000,000 bytes shows as 2384 MB, since 2500000000 / 1048576 = 2384.18 and integer
    /// division drops the fraction. Other failures, such as a root DriveInfo cannot take, skip the
    /// check instead of blocking the install, and a drive that is not ready is not checked.
    /// </summary>
    private static void CheckDiskSpace(string targetPath, long requiredBytes = 2500000000L)
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(targetPath));
            if (string.IsNullOrEmpty(root)) return;

            DriveInfo drive = new DriveInfo(root);
            if (drive.IsReady && drive.AvailableFreeSpace < requiredBytes)
            {
                long availableMB = drive.AvailableFreeSpace / (1024 * 1024);
                long requiredMB = requiredBytes / (1024 * 1024);
                throw new InvalidOperationException(string.Format("Insufficient free disk space on drive {0} ({1} MB available). At least {2} MB of free disk space is required to install AeriaCore.", root, availableMB, requiredMB));
            }
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch { }
    }

    /// <summary>
    /// Returns the first folder below modules for a manifest or archive path, accepting either
    /// slash and any case of modules. modules/foo/dist/x.js and Modules\foo give foo, while
    /// modules/, modules//x and resources/app.pak give null.
    /// </summary>
    private static string GetPayloadModuleDirectory(string relative)
    {
        string[] segments = relative.Replace('\\', '/').Split('/');
        if (segments.Length < 2 || segments[1].Length == 0 || !string.Equals(segments[0], "modules", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return segments[1];
    }

    /// <summary>
    /// Lower-cases an id and strips whitespace, underscores and hyphens, so My_Module-X and
    /// mymodulex compare equal; null becomes an empty string.
    /// </summary>
    private static string NormalizeModuleId(string id)
    {
        return System.Text.RegularExpressions.Regex.Replace((id ?? "").ToLowerInvariant(), @"[\s_-]", "");
    }

    private static bool TryReadModuleVersion(string raw, out Version version)
    {
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(raw ?? "", @"^\s*v?(\d+\.\d+\.\d+)(?:[-+].*)?\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return Version.TryParse(match.Groups[1].Value, out version);
    }

    /// <summary>
    /// True only when the folder already holds a newer build of the same module that this host can
    /// load, so the bundled copy must not replace it. module.json must declare host_api 1 and the
    /// same normalized id, and both versions must parse with the installed one strictly higher.
    /// dist/renderer.js must exist, and a module with electron/plugin.ts must also have
    /// dist/plugin.js. Installed 1.4.0 against bundled 1.3.9 qualifies; equal versions do not.
    /// </summary>
    private static bool HasNewerCompatibleModule(string directory, PayloadModule bundled)
    {
        try
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            PayloadModule installed = ser.Deserialize<PayloadModule>(File.ReadAllText(Path.Combine(directory, "module.json")));
            Version installedVersion, bundledVersion;
            return installed != null && installed.host_api == 1 && NormalizeModuleId(installed.id) == NormalizeModuleId(bundled.id)
                && TryReadModuleVersion(installed.version, out installedVersion) && TryReadModuleVersion(bundled.version, out bundledVersion)
                && installedVersion > bundledVersion && File.Exists(Path.Combine(directory, "dist", "renderer.js"))
                && (!File.Exists(Path.Combine(directory, "electron", "plugin.ts")) || File.Exists(Path.Combine(directory, "dist", "plugin.js")));
        }
        catch (IOException) {}
        catch (ArgumentException) {}
        catch (InvalidOperationException) {}
        // A missing module.json raises an IOException subtype and lands here as false; exception
        // types other than the three caught ones pass through.
        return false;
    }

    private static HashSet<string> GetExcludedPayloadModules(string target, string userData, IntegrityManifest manifest)
    {
        HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (manifest.modules == null) return excluded;
        foreach (var entry in manifest.modules)
        {
            string dir = entry.Key;
            // Keys holding anything but letters, digits, underscore or hyphen, such as dots or
            // slashes, are never excluded, so they can't form a path outside modules or break the
            // -x! switch built from them.
            if (!System.Text.RegularExpressions.Regex.IsMatch(dir, @"\A[a-zA-Z0-9_-]+\z") || entry.Value == null) continue;
            // The id falls back to the folder name: folder my_tool with no id gives mytool, and
            // the marker checked is mytool.removed.
            string moduleId = NormalizeModuleId(entry.Value.id ?? dir);
            // After normalization the id must hold only lower-case letters, digits and dots before
            // it is used in a file name.
            bool removed = System.Text.RegularExpressions.Regex.IsMatch(moduleId, @"\A[a-z0-9.]+\z") && File.Exists(Path.Combine(userData, "uninstalled-modules", moduleId + ".removed"));
            if (removed || HasNewerCompatibleModule(Path.Combine(target, "modules", dir), entry.Value)) excluded.Add(dir);
        }
        return excluded;
    }

    /// <summary>
    /// One manifest entry: a path relative to the install folder, its expected SHA-256 as hex
    /// (compared without regard to case) and its size in bytes.
    /// </summary>
    public class IntegrityFile
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long sizeBytes { get; set; }
    }

    public class IntegrityManifest
    {
        public string version { get; set; }
        public IntegrityFile[] files { get; set; }
        /// <summary>
        /// Maps a modules folder name to the module metadata bundled in the payload; it may be
        /// null.
        /// </summary>
        public Dictionary<string, PayloadModule> modules { get; set; }
    }

    public class PayloadModule
    {
        public string id { get; set; }
        public string version { get; set; }
        /// <summary>
        /// Nullable, so a module.json without host_api reads as null and fails the host_api == 1
        /// check.
        /// </summary>
        public int? host_api { get; set; }
    }

    /// <summary>
    /// Loads the manifest embedded as a resource. The length limit is lifted so the serializer's
    /// default maximum can't reject a long file list. A missing resource or an empty file list
    /// throws, and because PerformInstall reads it first, that happens before any deletion.
    /// </summary>
    private static IntegrityManifest ReadIntegrityManifest()
    {
        System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        using (Stream manifestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AeriaCoreIntegrity"))
        {
            if (manifestStream == null) throw new InvalidOperationException("The installer integrity manifest is missing.");
            using (StreamReader reader = new StreamReader(manifestStream))
            {
                IntegrityManifest manifest = serializer.Deserialize<IntegrityManifest>(reader.ReadToEnd());
                if (manifest == null || manifest.files == null || manifest.files.Length == 0)
                {
                    throw new InvalidOperationException("Empty installation integrity manifest.");
                }
                return manifest;
            }
        }
    }

    /// <summary>
    /// Checks each manifest file outside the excluded modules: it must resolve inside target,
    /// exist, match sizeBytes and hash to sha256, and the first failure throws with the relative
    /// path. Returns a new manifest with the same version and only the checked files, without the
    /// modules map, which the silent path writes to its receipt.
    /// </summary>
    private static IntegrityManifest VerifyInstallation(string target, IntegrityManifest manifest, HashSet<string> excludedModules)
    {
        // Trims any trailing separators and adds exactly one, so D:\App\ and D:\App both become
        // D:\App\ for the prefix test.
        string targetRoot = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        List<IntegrityFile> installed = new List<IntegrityFile>();
        foreach (IntegrityFile file in manifest.files)
        {
            if (excludedModules.Contains(GetPayloadModuleDirectory(file.path))) continue;
            string installedPath = Path.GetFullPath(Path.Combine(targetRoot, file.path));
            // A path that resolves outside target, such as ..\x, is reported as missing instead of
            // being read.
            if (!installedPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(installedPath))
            {
                throw new InvalidOperationException("Missing installed file: " + file.path);
            }
            if (new FileInfo(installedPath).Length != file.sizeBytes)
            {
                throw new InvalidOperationException("Installed file size mismatch: " + file.path);
            }
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream fileStream = File.OpenRead(installedPath))
            {
                // BitConverter gives AB-12-..., so the dashes are removed and the letters
                // lower-cased before the case-insensitive compare.
                string actual = BitConverter.ToString(sha.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, file.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Installed file checksum mismatch: " + file.path);
                }
            }
            installed.Add(file);
        }
        return new IntegrityManifest { version = manifest.version, files = installed.ToArray() };
    }

    /// <summary>
    /// Writes value as JSON to receipt, creating its folder first and replacing any earlier
    /// content; a null or empty receipt does nothing.
    /// </summary>
    private static void SaveUpdateReceipt(string receipt, object value)
    {
        if (string.IsNullOrEmpty(receipt)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(receipt)));
        File.WriteAllText(receipt, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value));
    }

    /// <summary>
    /// The order matters. Disk space and manifest checks run before anything is deleted. Excluded
    /// modules are computed before removal, since HasNewerCompatibleModule reads the module.json
    /// files that removal would otherwise delete. Verification follows extraction, and shortcuts
    /// and the uninstall entry come last, so an earlier failure leaves neither behind. Returns the
    /// verified manifest; report may be null.
    /// </summary>
    private static IntegrityManifest PerformInstall(string target, Action<int, string, string> report = null)
    {
        CheckDiskSpace(target);
        IntegrityManifest manifest = ReadIntegrityManifest();
        // LOCALAPPDATA comes from the environment first, with the special-folder lookup only as a
        // fallback; user data lives there whatever target was chosen.
        string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrEmpty(localAppData)) localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string userData = Path.Combine(localAppData, AeriaCoreProductName);
        HashSet<string> excludedModules = GetExcludedPayloadModules(target, userData, manifest);
        RemoveExistingInstallation(target, manifest, excludedModules, report);
        // Created after removal so extraction has a folder to write into; nothing changes when it
        // already exists.
        Directory.CreateDirectory(target);

        if (report != null)
        {
            report(8, "Preparing installation folder...", target);
        }

        // The payload is read from an embedded resource as a stream; extraction copies it to a
        // temp file before running the extractor.
        using (Stream payloadStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AeriaCorePayload"))
        {
            if (payloadStream == null)
            {
                throw new InvalidOperationException("The embedded AeriaCore payload is missing.");
            }

            ExtractSevenZipPayload(payloadStream, target, report, excludedModules);
        }

        IntegrityManifest installedManifest = VerifyInstallation(target, manifest, excludedModules);

        if (report != null)
        {
            report(92, "Creating shortcuts...", "Adding AeriaCore to Desktop and Start Menu.");
        }
        // Both shortcuts point at the executable in target; the Start Menu one sits in its own
        // product folder, created first so the shortcut has a folder to be saved in.
        CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AeriaCore.lnk"),
            Path.Combine(target, "AeriaCore.exe")
        );
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AeriaCoreProductName);
        Directory.CreateDirectory(startMenu);
        CreateShortcut(
            Path.Combine(startMenu, "AeriaCore.lnk"),
            Path.Combine(target, "AeriaCore.exe")
        );

        RegisterInstallation(target);
        return installedManifest;
    }

    private static void ExtractZipPayload(Stream stream, string target, string root, Action<int, string, string> report, HashSet<string> excludedModules)
    {
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            int total = archive.Entries.Count;
            for (int i = 0; i < total; i++)
            {
                ZipArchiveEntry entry = archive.Entries[i];
                if (excludedModules.Contains(GetPayloadModuleDirectory(entry.FullName))) continue;
                string entryTarget = Path.GetFullPath(Path.Combine(target, entry.FullName));
                if (!entryTarget.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Installer payload contains an invalid path.");
                }

                bool isDirectory = entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
                if (isDirectory)
                {
                    Directory.CreateDirectory(entryTarget);
                }
                else
                {
                    string parent = Path.GetDirectoryName(entryTarget);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    entry.ExtractToFile(entryTarget, true);
                }

                if (report != null)
                {
                    report(10 + (int)((78.0 * (i + 1)) / total), "Installing AeriaCore application files...", entry.FullName);
                }
            }
        }
    }

    /// <summary>
    /// Picks the extractor resource matching the OS bitness, then tries the generic one and both
    /// specific ones in turn. It returns null when none is embedded, and the caller turns that into
    /// an error.
    /// </summary>
    private static Stream GetExtractorStream()
    {
        System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
        Stream s = null;
        if (Environment.Is64BitOperatingSystem)
        {
            s = asm.GetManifestResourceStream("SevenZipExtractorX64");
        }
        else
        {
            s = asm.GetManifestResourceStream("SevenZipExtractorX86");
        }
        if (s == null) s = asm.GetManifestResourceStream("SevenZipExtractor");
        if (s == null) s = asm.GetManifestResourceStream("SevenZipExtractorX64");
        if (s == null) s = asm.GetManifestResourceStream("SevenZipExtractorX86");
        return s;
    }

    /// <summary>
    /// Runs the extractor and waits for it, turning its output into progress and its failure into a
    /// readable exception. x keeps folder paths, -y answers prompts, -bsp1 sends percentages to
    /// standard output, -xr! skips each themes and assets entry at any depth, and each excluded
    /// module adds -x!modules\&lt;name&gt;.
    /// </summary>
    private static void RunSevenZipExtract(string extractorPath, string archivePath, string targetDir, Action<int, string, string> report, HashSet<string> excludedModules)
    {
        System.Text.StringBuilder stdout = new System.Text.StringBuilder();
        System.Text.StringBuilder stderr = new System.Text.StringBuilder();
        System.Text.StringBuilder exclusions = new System.Text.StringBuilder();
        // Names come from GetExcludedPayloadModules, which allows only letters, digits, underscore
        // and hyphen, so each one forms a single switch without quoting.
        foreach (string moduleDir in excludedModules) exclusions.Append(" -x!modules\\").Append(moduleDir);
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = extractorPath,
            // -aoa overwrites existing files during updates.
            Arguments = "x -aoa -y -bsp1 -xr!themes -xr!assets" + exclusions + " -o\"" + targetDir + "\" \"" + archivePath + "\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        using (Process proc = new Process { StartInfo = startInfo })
        {
            // Runs on a pool thread for each output line. The digits just before the first % are
            // taken as the percentage: in "  45% 12 - file" the walk back from % stops at the
            // space and gives 45, which maps to 18 + 72*45/100 = 50. 0% gives 18 and 100% gives
            // 90, filling the band between the unpacking report and the extracted report.
            proc.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                stdout.AppendLine(e.Data);
                int pIndex = e.Data.IndexOf('%');
                // pIndex > 0 skips a line that starts with %, which has no digits before it.
                if (pIndex > 0)
                {
                    int start = pIndex - 1;
                    while (start >= 0 && char.IsDigit(e.Data[start]))
                    {
                        start--;
                    }
                    string pStr = e.Data.Substring(start + 1, pIndex - start - 1);
                    int percent;
                    if (int.TryParse(pStr, out percent))
                    {
                        int progress = 18 + (int)((72.0 * percent) / 100.0);
                        if (report != null)
                        {
                            report(progress, "Installing AeriaCore application files...", "Extracting files: " + percent + "%");
                        }
                    }
                }
            };
            proc.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data)) stderr.AppendLine(e.Data);
            };

            // Both streams are read asynchronously so neither pipe fills up and stalls the
            // extractor, and the parameterless WaitForExit also waits for the redirected output to
            // be drained.
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            proc.WaitForExit();

            // Exit code 1 is 7-Zip's warning code and counts as success; VerifyInstallation
            // afterwards still catches any file that did not arrive intact.
            if (proc.ExitCode != 0 && proc.ExitCode != 1)
            {
                // Standard error is used for the message, falling back to standard output when it
                // is empty; the text is then matched against known 7-Zip messages to choose a
                // hint.
                string msg = stderr.ToString().Trim();
                if (string.IsNullOrEmpty(msg))
                {
                    msg = stdout.ToString().Trim();
                }

                // ExtractSevenZipPayload looks for the words corrupted or incomplete in this
                // message to skip its retry, so they must stay in it.
                if (msg.IndexOf("Cannot open the file as archive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("Unexpected end of archive", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Details are cut to 200 characters so the message box stays readable.
                    throw new InvalidOperationException("The installer package is corrupted or incomplete.\n\nPlease download AeriaCoreSetup.exe again and retry.\n\n[Details: " + (msg.Length > 200 ? msg.Substring(0, 200) : msg) + "]");
                }

                if (msg.IndexOf("Cannot delete output file", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("used by another process", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InvalidOperationException("Cannot overwrite files in the destination folder because they are currently locked or in use.\n\nPlease close AeriaCore or restart your PC, and ensure your user account has write permission to the folder.\n\n[Details: " + (msg.Length > 200 ? msg.Substring(0, 200) : msg) + "]");
                }

                string cleanMsg = msg.Length > 300 ? msg.Substring(0, 300) + "..." : msg;
                throw new InvalidOperationException("AeriaCore payload extraction failed (Exit code " + proc.ExitCode + ").\n\n" + cleanMsg);
            }
        }
    }

    /// <summary>
    /// Writes the payload and the extractor into a fresh temp folder and runs the extraction into
    /// target, retrying once unless the archive itself is bad. It reports 12 before copying and 90
    /// at the end, and deletes the temp folder in finally whether extraction worked or not.
    /// </summary>
    private static void ExtractSevenZipPayload(Stream stream, string target, Action<int, string, string> report, HashSet<string> excludedModules)
    {
        string tempDir = Path.Combine(Path.GetTempPath(), "AeriaCoreSetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        string archivePath = Path.Combine(tempDir, "payload.7z");
        string extractorPath = Path.Combine(tempDir, "7za.exe");

        try
        {
            if (report != null)
            {
                report(12, "Installing AeriaCore application files...", "Unpacking installer payload...");
            }

            using (FileStream fs = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.CopyTo(fs);
                fs.Flush(true); // Force complete flush to disk
            }

            // Wait until the payload file can be opened and is not empty
            for (int retry = 0; retry < 20; retry++)
            {
                // Up to 20 tries, and a failed open sleeps 250 ms, so this waits about 5 seconds
                // at most for the copied file.
                try
                {
                    using (FileStream tmp = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (tmp.Length > 0) break;
                    }
                }
                catch
                {
                    System.Threading.Thread.Sleep(250);
                }
            }

            using (Stream extractorStream = GetExtractorStream())
            {
                if (extractorStream == null)
                {
                    throw new InvalidOperationException("The bundled 7z extractor is missing.");
                }

                using (FileStream fsEx = new FileStream(extractorPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    extractorStream.CopyTo(fsEx);
                    fsEx.Flush(true); // Force complete flush to disk
                }
            }

            // Trailing separators are removed because the path is written as -o"dir": a trailing
            // backslash before the closing quote would escape that quote under the usual Windows
            // command-line parsing.
            string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            try
            {
                RunSevenZipExtract(extractorPath, archivePath, root, report, excludedModules);
            }
            catch (Exception ex)
            {
                // A bad archive would fail the same way again, so that error goes straight to the
                // caller.
                if (ex.Message.IndexOf("corrupted or incomplete", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw;
                }

                // Retry once for transient file locks
                if (report != null)
                {
                    report(18, "Retrying installation...", "Clearing lingering file locks and retrying...");
                }

                // Stop running application processes and processes started from the target folder
                TerminateAllAeriaProcesses(target);
                System.Threading.Thread.Sleep(1500);

                // Retry with a copy of the extractor in local application data when possible
                string retryExtractorPath = extractorPath;
                // If copying to the local application data helper folder fails, the retry reuses
                // the temp extractor; an exception from the second RunSevenZipExtract is not
                // caught here and ends the install.
                try
                {
                    string stableDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AeriaCoreSetupHelper");
                    if (!Directory.Exists(stableDir)) Directory.CreateDirectory(stableDir);
                    string stableExtractorPath = Path.Combine(stableDir, "7za.exe");
                    File.Copy(extractorPath, stableExtractorPath, true);
                    retryExtractorPath = stableExtractorPath;
                }
                catch { }

                RunSevenZipExtract(retryExtractorPath, archivePath, root, report, excludedModules);
            }

            if (report != null)
            {
                report(90, "Installing AeriaCore application files...", "AeriaCore files extracted.");
            }
        }
        finally
        {
            try
            {
                // Errors are swallowed so that cleanup can't replace the extraction result or its
                // exception.
                Directory.Delete(tempDir, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Progress sink for the install steps, called from worker threads. BeginInvoke posts the label
    /// and bar update to the UI thread and returns without waiting, so the install never blocks on
    /// painting.
    /// </summary>
    private void Report(int progress, string status, string detail)
    {
        BeginInvoke(new Action(delegate
        {
            statusLabel.Text = status;
            detailLabel.Text = detail;
            SetProgress(progress);
        }));
    }

    /// <summary>
    /// Clamps to the bar's 0 to 100 range, so 120 shows 100% and -5 shows 0%, since
    /// ProgressBar.Value throws outside its range; the label shows the clamped value.
    /// </summary>
    private void SetProgress(int value)
    {
        progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value));
        percentLabel.Text = progressBar.Value + "%";
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object with late binding; the working folder
    /// and the icon (index 0) come from the target executable. COM errors are not caught, so a
    /// failure stops PerformInstall before RegisterInstallation.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Save();
    }

    /// <summary>
    /// Writes a per-user uninstall entry under HKEY_CURRENT_USER, which needs no administrator
    /// rights; CreateSubKey opens the key when it already exists, so a reinstall overwrites the
    /// values.
    /// </summary>
    private static void RegisterInstallation(string target)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AeriaCore"))
        {
            key.SetValue("DisplayName", AeriaCoreProductName);
            key.SetValue("DisplayIcon", Path.Combine(target, "AeriaCore.exe"));
            key.SetValue("InstallLocation", target);
            key.SetValue("Publisher", "GalvaRia");
        }
    }

    /// <summary>
    /// Polls every 300 ms for a process of that name other than this one and returns as soon as
    /// none is left; with timeoutSeconds 8 that is about 27 checks. After the timeout, any
    /// remaining copies are killed, each given up to 2 seconds to exit.
    /// </summary>
    internal static void WaitForProcessExit(string processName, int timeoutSeconds)
    {
        int currentPid = Process.GetCurrentProcess().Id;
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed.TotalSeconds < timeoutSeconds)
        {
            bool hasProcess = false;
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    if (process.Id != currentPid)
                    {
                        hasProcess = true;
                        break;
                    }
                }
            }
            if (!hasProcess) return;
            System.Threading.Thread.Sleep(300);
        }

        foreach (Process process in Process.GetProcessesByName(processName))
        {
            try
            {
                if (process.Id != currentPid)
                {
                    process.Kill();
                    process.WaitForExit(2000);
                }
            }
            catch { }
            finally { process.Dispose(); }
        }
    }

    /// <summary>
    /// Installs without a window when --silent or a synonym is passed. On success it writes a
    /// verified receipt with the manifest version, an ISO 8601 UTC time from the o format and the
    /// verified file list, then starts the installed executable through the shell. Any exception is
    /// caught: the receipt records failed with the message, and the full exception is appended to a
    /// log in the temp folder, so nothing reaches Main.
    /// </summary>
    internal static void RunSilentInstall(string target, string receipt = null)
    {
        try
        {
            WaitForProcessExit("AeriaCore", 8);
            TerminateAllAeriaProcesses(target);
            IntegrityManifest manifest = PerformInstall(target);
            // The anonymous object's property names become the receipt's JSON keys, so renaming
            // them changes what readers of the receipt see.
            SaveUpdateReceipt(receipt, new { status = "verified", version = manifest.version, verifiedAt = DateTime.UtcNow.ToString("o"), directories = new[] { new { name = "directory", path = target, files = manifest.files } } });
            string exe = Path.Combine(target, "AeriaCore.exe");
            if (File.Exists(exe))
            {
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = target, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            try {
                SaveUpdateReceipt(receipt, new { status = "failed", reason = ex.Message });
                string logPath = Path.Combine(Path.GetTempPath(), "aeriacore-setup-error.log");
                // Errors writing the receipt or the log are swallowed; because both share one try,
                // a failed receipt write skips the log line too.
                File.AppendAllText(logPath, "[" + DateTime.Now + "] Silent install error: " + ex.ToString() + Environment.NewLine);
            } catch { }
        }
    }

    /// <summary>
    /// STAThread is needed for the form and the folder dialog, which rely on COM.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Switches match without regard to case and in any order; a later target replaces an
        // earlier one, and unknown arguments are ignored.
        bool silent = false;
        string receipt = null;
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AeriaCoreProductName);

        if (args != null)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].Trim();
                if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
                else if (arg.Equals("--receipt", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    receipt = args[++i];
                }
                else if (arg.Equals("--target", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("-t", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        // Stray quote characters are trimmed from both ends, so "D:\Apps" becomes
                        // D:\Apps.
                        target = args[++i].Trim(new char[] { '"', '\'' });
                    }
                }
                else if (arg.StartsWith("--target=", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(9) drops the nine characters of --target=, so --target=D:\Apps
                    // gives D:\Apps; an empty value makes the form fall back to its default
                    // folder.
                    target = arg.Substring(9).Trim(new char[] { '"', '\'' });
                }
            }
        }

        if (silent)
        {
            // The silent path runs on this thread without a message loop and returns when the
            // install has finished or failed.
            RunSilentInstall(target, receipt);
            return;
        }

        // Visual styles must be enabled before the first form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new NativeInstallerForm(target));
    }
}
