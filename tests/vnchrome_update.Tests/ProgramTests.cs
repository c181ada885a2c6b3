/*
 * Runs the built vnchrome_update program end to end in an empty temp folder against a local Python
 * snapshot server, then checks what it printed and what it left on disk. xUnit builds a new
 * instance for each test, so every test gets its own program and snapshot folders from the
 * constructor. Run starts the server, waits until it accepts connections, points the program at it
 * through environment variables, and kills the server afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class ProgramTests
{
    // The program in a fresh folder of its own, and the stand-in's snapshots with revision 1234
    readonly String dir = Directory.CreateTempSubdirectory().FullName;
    readonly String snapshots = Directory.CreateTempSubdirectory().FullName;

    public ProgramTests()
    {
        // The dll and its runtimeconfig.json are all that `dotnet` needs to start the program from
        // another folder.
        foreach (String name in new[] { "/vnchrome_update.dll", "/vnchrome_update.runtimeconfig.json" })
            File.Copy(AppContext.BaseDirectory + name, dir + name);
        Directory.CreateDirectory(snapshots + "/1234/chrome-win/locales");
        File.WriteAllText(snapshots + "/1234/chrome-win/chrome.exe", "new");
        File.WriteAllText(snapshots + "/1234/chrome-win/locales/en-US.pak", "new");
    }

    // Runs the program against the stand-in on a free port and returns what it printed
    String Run()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped so the server can bind
        // that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using Process server = Process.Start("python3", new[] { AppContext.BaseDirectory + "../../../../../stubs/snapshot_server.py", port.ToString(), snapshots });
        try
        {
            // Tries to connect up to 100 times, 100 ms apart (about 10 seconds); after the last
            // try the program runs anyway.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            ProcessStartInfo info = new ProcessStartInfo("dotnet", dir + "/vnchrome_update.dll") { RedirectStandardOutput = true };
            info.Environment["CHROMIUM_VERSION_URL"] = "http://127.0.0.1:" + port + "/LAST_CHANGE";
            info.Environment["CHROMIUM_DOWNLOAD_URL"] = "http://127.0.0.1:" + port + "/dl/Win_x64";
            using Process program = Process.Start(info);
            // Reading all output before WaitForExit keeps a full stdout pipe from blocking the
            // child process.
            String output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output;
        }
        finally
        {
            // Inside finally, so the server also stops when the program fails to start or reading
            // its output throws.
            server.Kill();
        }
    }

    [Fact]
    public void FirstRunFetchesAndUnpacksTheLatestSnapshot()
    {
        String output = Run();

        Assert.Contains("New version: 1234", output);
        // Trim allows for the trailing newline the program may write.
        Assert.Equal("1234", File.ReadAllText(dir + "/Version.txt").Trim());
        Assert.True(File.Exists(dir + "/chrome-win/chrome.exe"));
        Assert.True(File.Exists(dir + "/chrome-win/locales/en-US.pak"));
        Assert.False(File.Exists(dir + "/chrome_win.zip"));
    }

    [Fact]
    public void UpdateReplacesAnOlderRevision()
    {
        File.WriteAllText(dir + "/Version.txt", "1000" + Environment.NewLine);
        Directory.CreateDirectory(dir + "/chrome-win/old");
        // Neither old.dll nor the old directory exists in the snapshot, so their removal shows the
        // folder was replaced, not merged.
        File.WriteAllText(dir + "/chrome-win/old.dll", "old");

        Run();

        Assert.False(File.Exists(dir + "/chrome-win/old.dll"));
        Assert.False(Directory.Exists(dir + "/chrome-win/old"));
        Assert.True(File.Exists(dir + "/chrome-win/locales/en-US.pak"));
        Assert.Equal("1234", File.ReadAllText(dir + "/Version.txt").Trim());
    }

    [Fact]
    public void UpToDateChangesNothing()
    {
        File.WriteAllText(dir + "/Version.txt", "1234" + Environment.NewLine);
        Directory.CreateDirectory(dir + "/chrome-win");
        File.WriteAllText(dir + "/chrome-win/marker", "old");

        String output = Run();

        Assert.Contains("Old version: 1234 New version: 1234", output);
        Assert.DoesNotContain("Downloading", output);
        Assert.True(File.Exists(dir + "/chrome-win/marker"));
        // Comparing the exact text, newline included, shows Version.txt was left unchanged.
        Assert.Equal("1234" + Environment.NewLine, File.ReadAllText(dir + "/Version.txt"));
    }
}
