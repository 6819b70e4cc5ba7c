// Stand-in for Windows Script Host's WScript.Shell COM object, of which the setup uses only
// CreateShortcut. Mono has no COM: Microsoft.VisualBasic.Interaction.CreateObject finds this class
// by its ProgId among the assemblies beside the setup exe. A shortcut is saved as a small text
// file holding its three values, not as a Windows .lnk.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public WshShortcut CreateShortcut(string path)
    {
        return new WshShortcut(path);
    }
}

public class WshShortcut
{
    private readonly string path;

    public WshShortcut(string path)
    {
        this.path = path;
    }

    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }

    public void Save()
    {
        // Windows always has a Desktop folder; a new Linux home may not.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, new string[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
    }
}
