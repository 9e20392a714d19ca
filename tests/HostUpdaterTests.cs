/*
 * Exercises the updater against a local HTTP server. Each test publishes a host.json and a zip
 * under rel/, then checks version parsing, comparison with Current, download and staging into
 * UpdatesDir, the pending.json record and its cleanup, and launching the apply script with its
 * full argument list. Other tests run the embedded PowerShell script itself under pwsh. The
 * constructor moves Store.Root into a temp folder and writes a config.json that points at the
 * server, so each updater call reads only that test's files. Dispose stops the server and deletes
 * the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// 各测试共用进程环境（XDG_CONFIG_HOME、PATH），不能并行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALRANO.Host.Tests;

/// <summary>每个测试一个临时 Store.Root（经 XDG_CONFIG_HOME）和一个 127.0.0.1 上的更新服务器。</summary>
public sealed class HostUpdaterTests : IDisposable
{
    /// <summary>
    /// The DLL entries in every test package carry HostUpdater's own assembly bytes.
    /// </summary>
    private static readonly byte[] Dll = File.ReadAllBytes(typeof(HostUpdater).Assembly.Location);
    /// <summary>
    /// A complete package holds the manifest plus one DLL in each of the net48 and net8 folders,
    /// the two values AcadInfo.Fx can take.
    /// </summary>
    private static readonly string[] FullPackage =
        ["PackageContents.xml", "Contents/net48/GALRANO.Acad.dll", "Contents/net8/GALRANO.Acad.dll"];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp home.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Maps a request path without its leading slash, such as rel/host.json, to its response body;
    /// Publish fills this map and ServeAsync reads it.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new();
    private readonly HttpListener server = new();

    public HostUpdaterTests()
    {
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so Store.Root becomes
        // home/GALRANO.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // Binding port 0 lets the OS pick a free loopback port; the socket is then stopped so
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        server.Prefixes.Add(url);
        server.Start();
        // The serve loop runs unawaited and ends when Dispose closes the listener.
        _ = ServeAsync();
        Directory.CreateDirectory(Store.Root);
        // The manifest URL ends in rel/host.json, so the relative asset URL pkg.zip resolves to
        // rel/pkg.zip, which Publish serves.
        File.WriteAllText(Path.Combine(Store.Root, "config.json"), $$"""{"hostUpdateUrl":"{{url}}rel/host.json"}""");
    }

    public void Dispose()
    {
        server.Close();
        Directory.Delete(home, true);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, and that is the loop's only
            // exit.
            try { ctx = await server.GetContextAsync(); } catch { return; }
            if (files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                await ctx.Response.OutputStream.WriteAsync(body);
            else
                ctx.Response.StatusCode = 404;
            // Closing the response sends it, carrying either the 404 status or the written body.
            ctx.Response.Close();
        }
    }

    private static byte[] Zip(IEnumerable<string> entries)
    {
        using var ms = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written to the
        // stream; reading the stream earlier would give an unreadable zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var name in entries)
                using (var e = zip.CreateEntry(name).Open())
                    e.Write(name.EndsWith(".dll") ? Dll : "<ApplicationPackage/>"u8.ToArray());
        return ms.ToArray();
    }

    /// <summary>发布 rel/host.json 与相对它的 pkg.zip；sha 默认是 zip 的大写 SHA256。</summary>
    private void Publish(string version, byte[] zip, string? sha = null)
    {
        // Both entries are overwritten, so a second Publish in the same test replaces the earlier
        // release.
        files["rel/pkg.zip"] = zip;
        files["rel/host.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            assets = new { acad = new { url = "pkg.zip", sha256 = sha ?? Convert.ToHexString(SHA256.HashData(zip)) } },
        });
    }

    private static string PendingPath => Path.Combine(HostUpdater.UpdatesDir, "pending.json");

    private static string WriteRecord(string version)
    {
        // The staging folder really exists, because a record whose folder is missing counts as no
        // pending update.
        var staging = Directory.CreateDirectory(Path.Combine(HostUpdater.UpdatesDir, "host-" + version)).FullName;
        File.WriteAllText(PendingPath, JsonSerializer.Serialize(new PendingUpdate { Version = version, Staging = staging }));
        return staging;
    }

    [Fact]
    public async Task Check_ReadsHostJsonFromConfigUrl_NullForBadVersion()
    {
        Publish("1.2.0", Zip(FullPackage));
        // CheckAsync reads config.json, fetches host.json, and leaves the asset URL unresolved as
        // pkg.zip.
        var rel = await HostUpdater.CheckAsync();
        Assert.Equal("1.2.0", rel!.Version);
        Assert.Equal("pkg.zip", rel.Assets["acad"].Url);

        // A version that does not parse makes CheckAsync return null instead of throwing.
        Publish("1.x", Zip(FullPackage));
        Assert.Null(await HostUpdater.CheckAsync());
    }

    /// <summary>
    /// Current is 1.0.0, so 0.9 and 1.0 are not newer while 1.0.1 is; an unparsable string such as
    /// latest is never newer.
    /// </summary>
    [Theory]
    [InlineData("0.9", false)]
    [InlineData("1.0", false)]
    [InlineData("1.0.1", true)]
    [InlineData("latest", false)]
    public void IsNewer_ComparesWithCurrent(string remote, bool newer) =>
        Assert.Equal(newer, HostUpdater.IsNewer(remote));

    [Fact]
    public async Task DownloadAndStage_StagesPackageAndWritesPending()
    {
        // Publishing Current's own version keeps host.json in agreement with the package's DLLs.
        // The staging folder name joins host-, the version and the asset key, giving
        // host-1.0.0-acad.
        Publish(HostUpdater.Current.ToString(), Zip(FullPackage));
        var staged = await HostUpdater.DownloadAndStageAsync((await HostUpdater.CheckAsync())!);

        Assert.Equal(Path.Combine(HostUpdater.UpdatesDir, "host-1.0.0-acad"), staged.Staging);
        Assert.All(FullPackage, f => Assert.True(File.Exists(Path.Combine(staged.Staging, f))));
        Assert.Equal("1.0.0", HostUpdater.Pending()!.Version);
    }

    [Theory]
    [InlineData("sha256")]
    [InlineData("path")]
    [InlineData("incomplete")]
    [InlineData("version")]
    public async Task DownloadAndStage_Refuses_LeavingNothing(string fault)
    {
        // The path fault adds an entry that climbs out of the staging folder, and the incomplete
        // fault drops the net48 DLL.
        var zip = Zip(fault switch
        {
            "path" => FullPackage.Append("../x"),
            "incomplete" => FullPackage.Where(f => !f.Contains("net48")),
            _ => FullPackage,
        });
        // The sha256 fault publishes a digest that differs from the zip's. The version fault
        // announces 1.2.0 over DLLs that are HostUpdater's own assembly.
        Publish(fault == "version" ? "1.2.0" : "1.0.0", zip, fault == "sha256" ? new string('0', 64) : null);
        var rel = (await HostUpdater.CheckAsync())!;

        // Every fault must throw InvalidDataException and leave no pending.json and no entry at
        // all under UpdatesDir, including no partial staging folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => HostUpdater.DownloadAndStageAsync(rel));
        Assert.False(File.Exists(PendingPath));
        Assert.Empty(Directory.Exists(HostUpdater.UpdatesDir) ? Directory.GetFileSystemEntries(HostUpdater.UpdatesDir) : []);
    }

    [Fact]
    public void PendingRecord_VoidWithoutStaging_ClearedAtOrBelowCurrent()
    {
        // Deleting the staging folder voids the record, so Pending returns null.
        Directory.Delete(WriteRecord("2.0.0"));
        Assert.Null(HostUpdater.Pending());

        var staging = WriteRecord("2.0.0");
        // A 2.0.0 record is above Current, so CleanupIfApplied keeps it; ClearPending then removes
        // both the folder and pending.json.
        HostUpdater.CleanupIfApplied();
        Assert.Equal("2.0.0", HostUpdater.Pending()!.Version);
        HostUpdater.ClearPending();
        Assert.False(Directory.Exists(staging) || File.Exists(PendingPath));

        staging = WriteRecord("1.0");
        // 1.0 compares equal to Current 1.0.0, so the record counts as applied and cleanup deletes
        // it together with its staging folder.
        HostUpdater.CleanupIfApplied();
        Assert.False(Directory.Exists(staging) || File.Exists(PendingPath));
    }

    [Fact]
    public void LaunchApplier_StartsPowerShellOnlyForNewerRecord()
    {
        // With no record, and then with a record equal to Current, nothing is started and the
        // result is false.
        Assert.False(HostUpdater.LaunchApplierIfPending());
        WriteRecord("1.0.0");
        Assert.False(HostUpdater.LaunchApplierIfPending());

        // 只记录参数的 powershell.exe：真的链条会等测试进程退出后替换测试输出目录。
        var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
        var args = Path.Combine(bin, "args.txt");
        // The script writes to a temp file and then renames it with mv, so the polling loop never
        // reads a half-written argument list.
        File.WriteAllText(Path.Combine(bin, "powershell.exe"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > {args}.tmp && mv {args}.tmp {args}\n");
        File.SetUnixFileMode(Path.Combine(bin, "powershell.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first on PATH makes the updater's process start find this powershell.exe
        // before any other.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var staging = WriteRecord("2.0.0");
            Assert.True(HostUpdater.LaunchApplierIfPending());
            // Polls up to 100 times at 100 ms, about ten seconds, waiting for the argument file.
            for (var i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);

            var script = Path.Combine(HostUpdater.UpdatesDir, "apply-update.ps1");
            // The apply-update.ps1 written to UpdatesDir must begin with the UTF-8 byte order mark
            // EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(script)[..3]);
            // The arguments must be, in order: profile skipped, execution policy bypassed, hidden
            // window, then the script and its named parameters. -RevitPid is this test's own
            // process ID, and the log, backup and pending paths lie under Store.Root and
            // UpdatesDir.
            Assert.Equal(["-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script,
                "-RevitPid", Environment.ProcessId.ToString(), "-Staging", staging, "-Target", HostUpdater.TargetDir,
                "-Version", "2.0.0", "-Log", Path.Combine(Store.Root, "logs", "update.log"),
                "-Backup", Path.Combine(HostUpdater.UpdatesDir, "backup"), "-Pending", PendingPath], File.ReadAllLines(args));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>在旧加载包上用 pwsh 跑内置脚本，RevitPid 是一个已经结束的进程。</summary>
    private int ApplyScript(string staging)
    {
        // Builds an old bundle holding an extra file and a net8 DLL whose content is 1.0, so
        // leftover and backed-up files are easy to spot.
        Directory.CreateDirectory(Path.Combine(home, "bundle", "Contents", "net8"));
        File.WriteAllText(Path.Combine(home, "bundle", "old.txt"), "1.0");
        File.WriteAllText(Path.Combine(home, "bundle", "Contents", "net8", "GALRANO.Acad.dll"), "1.0");
        var script = Path.Combine(home, "apply-update.ps1");
        // Copies the embedded resource GALRANO.Host.apply-update.ps1 into a file that pwsh can
        // run.
        using (var s = typeof(HostUpdater).Assembly.GetManifestResourceStream("GALRANO.Host.apply-update.ps1")!)
        using (var f = File.Create(script))
            s.CopyTo(f);
        using var ended = Process.Start("true");
        ended.WaitForExit();
        // These are the same named parameters as in the launch test, but the target, log and
        // backup paths point into the temp home.
        using var pwsh = Process.Start("pwsh", ["-NoProfile", "-File", script, "-RevitPid", ended.Id.ToString(),
            "-Staging", staging, "-Target", Path.Combine(home, "bundle"), "-Version", "2.0.0",
            "-Log", Path.Combine(home, "logs", "update.log"), "-Backup", Path.Combine(home, "backup"), "-Pending", PendingPath]);
        pwsh.WaitForExit();
        // The exit code is the script's verdict: the success test expects 0 and the failure test
        // expects anything else.
        return pwsh.ExitCode;
    }

    /// <summary>
    /// Lists every file under dir as a sorted relative path, so a whole tree compares as one array,
    /// for example Contents/net8/GALRANO.Acad.dll and old.txt.
    /// </summary>
    private static string[] Tree(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f)).Order().ToArray();

    [Fact]
    public void ApplyScript_ReplacesBundleWithStagedPackage()
    {
        var staging = WriteRecord("2.0.0");
        // Fills the staging folder with the full package, as a finished download would leave it.
        ZipFile.ExtractToDirectory(new MemoryStream(Zip(FullPackage)), staging);

        Assert.Equal(0, ApplyScript(staging));
        // The bundle must match the package exactly, so old.txt must be gone rather than left
        // beside the new files.
        Assert.Equal(FullPackage.Order(), Tree(Path.Combine(home, "bundle")));
        // The backup must hold exactly the two files of the old bundle.
        Assert.Equal(["Contents/net8/GALRANO.Acad.dll", "old.txt"], Tree(Path.Combine(home, "backup")));
        // On success the script also deletes pending.json and the staging folder.
        Assert.False(File.Exists(PendingPath) || Directory.Exists(staging));
        Assert.Contains("v2.0.0 安装完成", File.ReadAllText(Path.Combine(home, "logs", "update.log")));
    }

    [Fact]
    public void ApplyScript_Failure_LeavesBundleAndLogs()
    {
        // The staging folder does not exist, so the script must exit with a non-zero code.
        Assert.NotEqual(0, ApplyScript(Path.Combine(home, "missing")));
        // The failed run must leave the old bundle's two files in place and write its failure to
        // the log.
        Assert.Equal(["Contents/net8/GALRANO.Acad.dll", "old.txt"], Tree(Path.Combine(home, "bundle")));
        Assert.Contains("安装失败", File.ReadAllText(Path.Combine(home, "logs", "update.log")));
    }
}
