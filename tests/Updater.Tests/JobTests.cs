/*
 * Runs the built Updater.exe under Mono against a local python3 http.server and checks what it
 * downloads, writes, starts and records. The constructor copies the build output into a fresh temp
 * folder, points the self-update setting at the local server, and waits for the server to accept
 * connections. Tests then place update descriptions and payloads under the served folder with
 * Serve or ServeZip. They run the program with Run or Start, and inspect the copied folder, the
 * server's request log and the [LastUpdate] section of Updater.ini. Dispose stops the server and
 * deletes everything.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Updater.Tests;

/// <summary>Each test runs the built Updater.exe under Mono, as the calling program does, in a fresh
/// copy of the output folder, against its own folder served by python3 -m http.server.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Walks up from the test binaries to the first folder holding a stubs directory; both the
    /// Updater build output and the stub commands are found relative to it.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Name of the folder above the target-framework folder, e.g. ".../bin/Debug/net8.0/" becomes
    /// "Debug", so the Updater build of the same configuration is used.
    /// </summary>
    static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!;

    /// <summary>
    /// Each test instance gets its own temp folder holding app (the program copy), www (served
    /// files) and server.log.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("updater-").FullName;
    readonly string app, www;
    readonly int port;
    readonly Process server;

    public JobTests()
    {
        app = Path.Combine(dir, "app");
        www = Path.Combine(dir, "www");
        var output = Path.Combine(Root, "src", "Updater", "bin", Configuration, "net48");
        // Copies the whole output tree, keeping subfolders, so each test can change files and
        // config without touching the build.
        foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(app, Path.GetRelativePath(output, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Binding port 0 makes the OS pick a free port; the listener is stopped at once so python
        // can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = Path.Combine(app, "Updater.exe.config");
        // Rewrites every single-line <value>…</value> element in the config to the local
        // self-update address.
        File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "<value>.*</value>", $"<value>{Uri("Tools/Updater/Update.php?version=")}</value>"));
        // Default self-update answer with version 0.9 and an empty Uri.
        // NewerUpdaterIsUnpackedAndCopiedOverItself overwrites this file with 9.9 to force a
        // self-update.
        Serve("Tools/Updater/Update.php", "<Update Version=\"0.9\" Uri=\"\"/>");
        // The server's stderr, where http.server logs each request line such as "GET /update.xml",
        // goes to server.log, which Requests reads.
        server = Process.Start("sh", ["-c", $"exec python3 -m http.server --bind 127.0.0.1 {port} --directory '{www}' 2>'{dir}/server.log'"]);
        // Polls for up to about ten seconds. On the 101st failure the exception filter is false,
        // so the SocketException escapes and the test fails.
        for (var i = 0; ; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // Waiting for the server to exit before the delete keeps the folder from being removed
        // while python still has files open in it.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(dir, true);
    }

    static string FindRoot(string path) =>
        Directory.Exists(Path.Combine(path, "stubs")) ? path : FindRoot(Path.GetDirectoryName(path.TrimEnd('/'))!);

    string Uri(string name) => $"http://127.0.0.1:{port}/{name}";

    string Serve(string name, string text)
    {
        var path = Path.Combine(www, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return Uri(name);
    }

    /// <summary>Serves a .zip holding one executable file.</summary>
    string ServeZip(string name, string entryName, string text)
    {
        Directory.CreateDirectory(www);
        using (var zip = ZipFile.Open(Path.Combine(www, name), ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry(entryName);
            // Stores Unix mode 100755 (regular file, rwxr-xr-x) in the high 16 bits, so the
            // extracted script can be executed.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
        return Uri(name);
    }

    string Requests => File.ReadAllText(Path.Combine(dir, "server.log"));

    string InApp(string name) => Path.Combine(app, name);

    /// <summary>
    /// Uppercase hex MD5 of the UTF-8 URI, the key under which a check of that URI is recorded.
    /// </summary>
    static string Key(string uri) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(uri)));

    /// <summary>
    /// Looks from the [LastUpdate] header onward for a line "KEY=…"; false when Updater.ini does
    /// not exist.
    /// </summary>
    bool Recorded(string uri) => File.Exists(InApp("Updater.ini")) &&
        File.ReadAllLines(InApp("Updater.ini")).SkipWhile(l => l != "[LastUpdate]").Any(l => l.StartsWith(Key(uri) + "="));

    Process Start(string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = app, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("Updater.exe");
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // The stubs folder comes first on PATH, so commands found there are used in place of
        // system ones.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        info.Environment["MONO_IOMAP"] = "all";
        // Preloads the library shipped in the copied output into the Mono process.
        info.Environment["LD_PRELOAD"] = InApp("kernel32.so");
        return Process.Start(info)!;
    }

    (int Code, string Errors) Run(params string[] args)
    {
        using var updater = Start(args);
        // Both streams are drained asynchronously before waiting, so a full pipe cannot block the
        // child and make the 60-second wait time out.
        var output = updater.StandardOutput.ReadToEndAsync();
        var errors = updater.StandardError.ReadToEndAsync();
        if (!updater.WaitForExit(60000))
        {
            // Kill(true) also ends child processes the updater started.
            updater.Kill(true);
            Assert.Fail("Updater.exe did not end: its window stays open");
        }
        Task.WaitAll(output, errors);
        return (updater.ExitCode, errors.Result);
    }

    string ServeReplacement()
    {
        // target.txt starts as "old"; a test that sees "new" afterwards proves new.txt was
        // downloaded and copied over it.
        File.WriteAllText(InApp("target.txt"), "old");
        return Serve("new.txt", "new");
    }

    [Fact]
    public void RunFormatUnpacksTheArchiveAndStartsItsExe()
    {
        var zip = ServeZip("setup.zip", "setup.exe", "#!/bin/sh\ntouch started\n");
        var info = Serve("update.xml", $"<?xml version=\"1.0\" encoding=\"utf-8\"?><Update Version=\"2.0\" Uri=\"{zip}\"/>");
        Assert.Equal(0, Run("/Uri:" + info, "/Version:1.0").Code);
        Assert.True(File.Exists(InApp("Resources/setup/setup.exe")));
        // The served script ran with app as working directory, which is where touch left
        // "started".
        Assert.True(File.Exists(InApp("started")));
        Assert.True(Recorded(info));
    }

    [Fact]
    public void ReplaceFormatCopiesOverDestFileNameAndEndsTheCaller()
    {
        // A sleeping process stands in for the caller that the replace path must end, identified
        // by /PID.
        using var caller = Process.Start("sleep", "60");
        var info = Serve("update.ini", $"[Update]\r\nVersion=3.1.0.0\r\nUri={ServeReplacement()}\r\n");
        Run("/Uri:" + info, "/Version:1.0", "/PID:" + caller.Id, "/DestFileName:target.txt");
        Assert.Equal("new", File.ReadAllText(InApp("target.txt")));
        Assert.True(caller.WaitForExit(5000));
        Assert.True(Recorded(info));
    }

    [Fact]
    public void ReplaceFormatCopiesTheExeOfAnArchive()
    {
        File.WriteAllText(InApp("target.exe"), "old");
        var info = Serve("update.ini", $"[Update]\r\nVersion=3.1.0.0\r\nUri={ServeZip("app.zip", "app.exe", "new")}\r\n");
        Run("/Uri:" + info, "/Version:1.0", "/DestFileName:target.exe");
        Assert.Equal("new", File.ReadAllText(InApp("target.exe")));
    }

    [Fact]
    public void AlreadyLatestDownloadsNothingAndRecordsTheCheck()
    {
        var info = Serve("update.xml", $"<Update Version=\"1.0\"><Uri>{ServeReplacement()}</Uri></Update>");
        Run("/Uri:" + info, "/Version:1.0", "/DestFileName:target.txt");
        // A version equal to /Version must leave the payload unrequested, yet the check is still
        // recorded.
        Assert.DoesNotContain("new.txt", Requests);
        Assert.Equal("old", File.ReadAllText(InApp("target.txt")));
        Assert.True(Recorded(info));
    }

    [Fact]
    public void ChecksOnlyOutsideTheUpdateInterval()
    {
        var info = Serve("update.xml", "<Update Version=\"1.0\" Uri=\"\"/>");
        var lastUpdate = DateTime.Now.AddDays(-6);
        // Records a check six days ago, written in UTF-16 with the "yyyy-M-d H:mm:ss" format. The
        // first run expects no request at all, so the default interval must exceed six days. With
        // /UpdateInterval:5, six days is past the interval and update.xml is fetched.
        File.WriteAllText(InApp("Updater.ini"), $"[LastUpdate]\r\n{Key(info)}={lastUpdate:yyyy-M-d H:mm:ss}\r\n", Encoding.Unicode);
        Assert.Equal(0, Run("/Uri:" + info, "/Version:1.0").Code);
        Assert.DoesNotContain("GET", Requests);

        Run("/Uri:" + info, "/Version:1.0", "/UpdateInterval:5");
        Assert.Contains("GET /update.xml", Requests);
    }

    [Fact]
    public void WithoutUriItSaysTheArgumentsAreWrong()
    {
        var (code, errors) = Run("/Version:1.0");
        Assert.Equal(0, code);
        // Only the stderr text is checked, so the message is seen through the stub's output rather
        // than a real window.
        Assert.Contains("mshta vbscript:msgbox(参数错误。", errors);
        Assert.DoesNotContain("GET", Requests);
    }

    [Fact]
    public void MinFindsTheInfoFormatFromItsContent()
    {
        // The name "info" has no extension, so the format must be found from the content.
        var info = Serve("info", $"[Update]\r\nVersion=3.1.0.0\r\nUri={ServeReplacement()}\r\n");
        Run("/Min", "/Uri:" + info, "/Version:1.0", "/DestFileName:target.txt");
        Assert.Equal("new", File.ReadAllText(InApp("target.txt")));
        Assert.True(Recorded(info));
    }

    [Fact]
    public void MinReadsAnIniInfo()
    {
        var info = Serve("update.ini", $"[Update]\r\nVersion=3.1.0.0\r\nUri={ServeReplacement()}\r\n");
        Run("/Min", "/Uri:" + info, "/Version:1.0", "/DestFileName:target.txt");
        Assert.Equal("new", File.ReadAllText(InApp("target.txt")));
        Assert.True(Recorded(info));
    }

    [Fact]
    public void AnIniInfoThatFailsToDownloadIsShownAsAnError()
    {
        void StaysOpenOnTheError(params string[] args)
        {
            using var updater = Start(args);
            // An empty INI must leave the program running, showing an error, for at least five
            // seconds instead of exiting as if up to date.
            Assert.False(updater.WaitForExit(5000), "it ended as if it were up to date");
            updater.Kill(true);
        }
        StaysOpenOnTheError("/Uri:" + Serve("update.ini", ""), "/Version:1.0");
        StaysOpenOnTheError("/Min", "/Uri:" + Serve("min.ini", ""), "/Version:1.0");
        Assert.Contains("GET /update.ini", Requests);
        Assert.Contains("GET /min.ini", Requests);
    }

    [Fact]
    public void NormalReadsAJsonInfo()
    {
        var info = Serve("update.json", $"{{\"Version\":\"2.0.0.0\",\"Uri\":\"{ServeReplacement()}\"}}");
        Run("/Uri:" + info, "/Version:1.0", "/DestFileName:target.txt");
        Assert.Equal("new", File.ReadAllText(InApp("target.txt")));
    }

    [Fact]
    public void MinReadsAJsonInfoFoundFromItsContent()
    {
        var info = Serve("info", $"{{\"Version\":\"2.0.0.0\",\"Uri\":\"{ServeReplacement()}\"}}");
        Run("/Min", "/Uri:" + info, "/Version:1.0", "/DestFileName:target.txt");
        Assert.Equal("new", File.ReadAllText(InApp("target.txt")));
    }

    [Fact]
    public void NewerUpdaterIsUnpackedAndCopiedOverItself()
    {
        var zip = ServeZip("self.zip", "Updater.exe", "new Updater");
        Serve("Tools/Updater/Update.php", $"<Update Version=\"9.9\" Uri=\"{zip}\"/>");
        // update.xml is never served or requested, because the self-update ends the run with exit
        // code 254 first.
        var (code, errors) = Run("/Uri:" + Uri("update.xml"), "/Version:1.0");
        Assert.Equal(254, code);
        Assert.Equal("new Updater", File.ReadAllText(InApp("Resources/Updater/Updater.exe")));
        // Stderr must show a copy of the unpacked Updater.exe from Resources/Updater.
        Assert.Contains("&COPY Resources/Updater/Updater.exe", errors);
        Assert.DoesNotContain("update.xml", Requests);
    }

    [Fact]
    public void FailedDownloadRecordsNothing()
    {
        var info = Serve("update.xml", $"<Update Version=\"2.0\" Uri=\"{Uri("missing.zip")}\"/>");
        // A 404 for the payload still exits with 0 but must leave no [LastUpdate] entry, so the
        // next run checks again.
        Assert.Equal(0, Run("/Uri:" + info, "/Version:1.0").Code);
        Assert.Contains("GET /missing.zip", Requests);
        Assert.False(Recorded(info));
    }
}
