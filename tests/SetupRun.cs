using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// Every run ends the processes named AeriaCore and those under its target, so runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One run of the built setup exe under Mono, in a temporary folder that is its working folder and
/// holds its home, LOCALAPPDATA and temp folder, so that nothing it writes lands outside.
/// </summary>
internal sealed class SetupRun : IDisposable
{
    public static readonly string[] PayloadFiles = new string[]
    {
        "AeriaCore.exe", "locales/en-US.pak", "modules/sample-module/dist/renderer.js", "modules/sample-module/module.json", "resources/app.asar"
    };

    private static readonly string SetupExe = typeof(SetupRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "SetupExe").Value;

    public SetupRun()
    {
        Root = Directory.CreateTempSubdirectory("aeriacore-test-").FullName;
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(LocalAppData);
        Directory.CreateDirectory(Temp);
    }

    public string Root { get; }
    public string Home => Path.Combine(Root, "home");
    public string LocalAppData => Path.Combine(Root, "localappdata");
    public string Temp => Path.Combine(Root, "tmp");
    public string Target => Path.Combine(Root, "target");
    public string Receipt => Path.Combine(Root, "receipt.json");

    public Process Start(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", args.Prepend(SetupExe)) { WorkingDirectory = Root, RedirectStandardOutput = true };
        info.Environment["HOME"] = Home;
        info.Environment["LOCALAPPDATA"] = LocalAppData;
        info.Environment["TMPDIR"] = Temp;
        return Process.Start(info);
    }

    /// <summary>
    /// Returns all that was printed, including the output of the application that the setup starts,
    /// which holds the output pipe until it ends.
    /// </summary>
    public string Run(params string[] args)
    {
        using (Process setup = Start(args))
        {
            string output = setup.StandardOutput.ReadToEnd();
            Assert.True(setup.WaitForExit(120000));
            return output;
        }
    }

    public string RunSilent()
    {
        return Run("--silent", "--target", Target, "--receipt", Receipt);
    }

    public JsonElement ReadReceipt()
    {
        return JsonDocument.Parse(File.ReadAllText(Receipt)).RootElement;
    }

    /// <summary>
    /// The receipt's file list as path to sha256, after checking that it says "verified".
    /// </summary>
    public Dictionary<string, string> ReadVerifiedFiles()
    {
        JsonElement receipt = ReadReceipt();
        Assert.Equal("verified", receipt.GetProperty("status").GetString());
        return receipt.GetProperty("directories")[0].GetProperty("files").EnumerateArray()
            .ToDictionary(file => file.GetProperty("path").GetString(), file => file.GetProperty("sha256").GetString());
    }

    public static string Sha256(string path)
    {
        return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}
