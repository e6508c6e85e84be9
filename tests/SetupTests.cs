/*
 * Runs the built setup program end to end in a child process, with LOCALAPPDATA pointed at a
 * chosen path, then checks its exit code, standard output and standard error. All three tests go
 * through Run, and each passes a fresh temporary path, so no test sees another's install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class SetupTests
{
    // Starts the built setup as a user runs it, with stubs/ on PATH and input redirected and closed.
    private static (int Code, string Output, string Error) Run(string local, params string[] arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WindowsSetup.dll"));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["LOCALAPPDATA"] = local;
        // The stubs folder sits four levels above the test output folder, and putting it first on
        // PATH makes its commands win over any real ones with the same name.
        start.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../stubs")) + Path.PathSeparator + start.Environment["PATH"];
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using (Process process = Process.Start(start))
        {
            // With input closed, any read of standard input hits end of stream at once, so setup
            // cannot wait on a prompt.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            // Waiting after both streams reach their end makes ExitCode available.
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }
    }

    [Fact]
    public void InstallOnlyExtractsIntoTheHashFolderAndReusesIt()
    {
        string local = Directory.CreateTempSubdirectory().FullName;
        string releases = Path.Combine(local, "Agent Army", "releases");
        string hash;
        using (Stream payload = Assembly.Load("WindowsSetup").GetManifestResourceStream("payload.zip"))
            hash = Convert.ToHexString(SHA256.HashData(payload)).Substring(0, 20);
        string target = Path.Combine(releases, hash);

        (int code, string output, string error) = Run(local, "--install-only");
        Assert.Equal((0, "Agent Army installed to " + target + "\n", ""), (code, output, error));
        Assert.True(File.Exists(Path.Combine(target, "Start-Agent-Army.cmd")));
        // A second run must give the same result and leave just the one folder, so the install is
        // reused rather than copied again.
        Assert.Equal((code, output, error), Run(local, "--install-only"));
        Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(releases));
    }

    [Fact]
    public void InstallAndStartRunsTheStartScriptThroughCmd()
    {
        (int code, string output, _) = Run(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(0, code);
        Assert.Matches("^Agent Army installed to .+\nThe application has started.\n$", output);
    }

    [Fact]
    public void FailureIsReportedWithoutPausingWhenInputIsRedirected()
    {
        (int code, string output, string error) = Run(Path.GetTempFileName());
        Assert.Equal(1, code);
        Assert.StartsWith("Setup could not finish. ", error);
        Assert.DoesNotContain("Press Enter to close.", output);
    }
}
