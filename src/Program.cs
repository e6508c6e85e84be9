/*
 * Unpacks a zip embedded in the program into a per-user release folder named after the zip's
 * SHA-256 hash, then runs Start-Agent-Army.cmd from that folder and returns its exit code. Main
 * calls Install, which reuses the folder if the launcher script is already there. Otherwise
 * Install extracts into a uniquely named pending folder and moves that folder into place. With
 * --install-only, Main stops after installing, and any exception makes it return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

internal static class WindowsSetup
{
    private static int Main(string[] arguments)
    {
        // The flag only counts as the sole argument; alongside other arguments the launcher still
        // runs.
        bool installOnly = arguments.Length == 1 && arguments[0] == "--install-only";
        try
        {
            string appPath = Install();
            Console.WriteLine("Agent Army installed to " + appPath);
            if (installOnly) return 0;

            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(
                Environment.SystemDirectory, "cmd.exe"), "/d /c Start-Agent-Army.cmd");
            start.WorkingDirectory = appPath;
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Setup could not finish. " + error.Message);
            // The pause keeps a double-clicked console window open so the error can be read.
            if (!installOnly && !Console.IsInputRedirected)
            {
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
            return 1;
        }
    }

    private static string Install()
    {
        string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(local))
            local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string releases = Path.Combine(local, "Agent Army", "releases");
        Directory.CreateDirectory(releases);

        using (Stream input = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("payload.zip"))
        using (SHA256 sha = SHA256.Create())
        {
            // The first 20 hex digits name the folder, so identical payloads share one release
            // folder.
            string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "")
                .Substring(0, 20);
            string target = Path.Combine(releases, hash);
            if (File.Exists(Path.Combine(target, "Start-Agent-Army.cmd"))) return target;

            string pending = Path.Combine(releases, Guid.NewGuid().ToString("N") + ".pending");
            Directory.CreateDirectory(pending);
            try
            {
                // Hashing read the stream to its end, so it is rewound before extraction.
                input.Position = 0;
                using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, true))
                    archive.ExtractToDirectory(pending);
                // Moving a completed pending folder keeps the target from ever appearing
                // half-extracted.
                try { Directory.Move(pending, target); }
                catch (IOException)
                {
                    // A failed move is accepted only if the launcher now exists, as when another
                    // run installed the same release.
                    if (!File.Exists(Path.Combine(target, "Start-Agent-Army.cmd"))) throw;
                }
            }
            finally
            {
                // The pending folder is left over after a failure or an accepted failed move;
                // after a successful move it is gone.
                if (Directory.Exists(pending)) Directory.Delete(pending, true);
            }
            return target;
        }
    }
}
