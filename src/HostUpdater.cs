/*
 * Downloads, checks and stages a new add-in package, and records it as pending until the CAD
 * program exits. CheckAsync reads the release description, and DownloadAndStageAsync fetches this
 * platform's zip, compares its SHA256, unpacks it into a per-version folder under UpdatesDir and
 * writes pending.json. Pending, CleanupIfApplied and LaunchApplierIfPending all read that record
 * again and compare its version with the running assembly's. At exit, LaunchApplierIfPending
 * writes out the embedded script and starts it hidden, passing it the staging, target and pending
 * paths.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALRANO.Host;

/// <summary>自更新的一个待安装包（updates/pending.json）。</summary>
public sealed class PendingUpdate
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("build")] public string Build { get; set; } = "";
    /// <summary>
    /// Holds the absolute staging folder path; Pending() treats the record as void once this folder
    /// no longer exists.
    /// </summary>
    [JsonPropertyName("staging")] public string Staging { get; set; } = "";
    /// <summary>
    /// Stored as a round-trip ("o") UTC timestamp string.
    /// </summary>
    [JsonPropertyName("created")] public string Created { get; set; } = "";
}

/// <summary>
/// 自更新。整个加载包（PackageContents.xml + Contents/net48|net8）一个 zip，
/// 托管在服务器、与 config.json 同目录。下载并校验后解到暂存目录，
/// 退出 AutoCAD 时由内置 PowerShell 脚本替换加载包目录。AutoCAD 运行中无法覆盖 dll ——
/// 会话中下载，退出后生效。
/// </summary>
public static class HostUpdater
{
    /// <summary>
    /// Shared for reading and writing pending.json and host.json; WriteIndented only affects what
    /// is written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static Version Current => Norm(typeof(HostUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>本程序的平台（恒 acad）。更新包按平台分发，只下载自己平台的那个。</summary>
    public static string Build => "acad";

    /// <summary>更新包暂存目录（Store.Root 下的 updates）。</summary>
    public static string UpdatesDir => Path.Combine(Store.Root, "updates");
    private static string PendingPath => Path.Combine(UpdatesDir, "pending.json");

    /// <summary>本次会话正在使用的程序目录（本程序集所在目录）。</summary>
    public static string HostDir => Path.GetDirectoryName(typeof(HostUpdater).Assembly.Location)!;

    /// <summary>更新要替换的整个加载包目录（程序目录的上两级）。</summary>
    public static string TargetDir => Directory.GetParent(HostDir)!.Parent!.FullName;

    /// <summary>
    /// Drops the revision and turns a missing build (-1) into 0, so "1.2" and "1.2.0" compare
    /// equal.
    /// </summary>
    public static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// An unparsable remote string returns false rather than throwing; "1.3" becomes 1.3.0 before
    /// the comparison.
    /// </summary>
    public static bool IsNewer(string remote) =>
        Version.TryParse(remote, out var r) && Norm(r) > Current;

    /// <summary>取 host.json（与 config.json 同源）；版本号无效时返回 null。</summary>
    public static async Task<HostRelease?> CheckAsync()
    {
        var cfg = Store.LoadConfig();
        var json = await Store.ReadTextAsync(cfg.HostUpdateUrl);
        var rel = JsonSerializer.Deserialize<HostRelease>(json, Json);
        // Only an unparsable version yields null; download and JSON errors propagate to the
        // caller.
        return rel != null && Version.TryParse(rel.Version, out _) ? rel : null;
    }

    /// <summary>下载本平台的包、校验 SHA256、解到 updates/ 暂存、记待安装。
    /// 返回暂存后的 PendingUpdate。</summary>
    public static async Task<PendingUpdate> DownloadAndStageAsync(HostRelease rel, Action<string>? progress = null)
    {
        if (!Version.TryParse(rel.Version, out _))
            throw new InvalidDataException("host.json 的版本号无效");
        // Assets is looked up by the fixed key "acad", so a release without that key is refused.
        if (!rel.Assets.TryGetValue(Build, out var asset) || string.IsNullOrWhiteSpace(asset.Url))
            throw new InvalidDataException($"这个版本没有提供 {Build} 的更新包");
        if (string.IsNullOrWhiteSpace(asset.Sha256))
            throw new InvalidDataException("更新包缺少 SHA256 校验值，已拒绝安装");

        // Resolves the asset URL against the host.json URL, so a relative asset path is taken to
        // be next to it.
        var url = Store.ResolveUrl(Store.LoadConfig().HostUpdateUrl, asset.Url);
        progress?.Invoke($"正在下载 v{rel.Version}（{Build}）…");
        var bytes = await Store.ReadBytesAsync(url);

        progress?.Invoke("正在校验…");
        // The expected hash is trimmed and compared case-insensitively, so uppercase or padded hex
        // still matches.
        if (!string.Equals(Store.Sha256Hex(bytes), asset.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包校验失败（SHA256 不一致），已放弃。可能是下载损坏或被篡改。");

        Directory.CreateDirectory(UpdatesDir);
        var staging = Path.Combine(UpdatesDir, $"host-{rel.Version}-{Build}");
        // Deletes the folder left by an earlier attempt at the same version, so stale files never
        // mix with the new ones.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        try
        {
            using var ms = new MemoryStream(bytes);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            // The trailing separator means a sibling folder such as "host-1.2.0-acadX" cannot pass
            // the prefix test.
            var stagingFull = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            foreach (var e in zip.Entries)
            {
                if (string.IsNullOrEmpty(e.Name)) continue; // 目录条目
                // An entry like "../x.dll" resolves outside stagingFull and is rejected by the
                // next check.
                var dest = Path.GetFullPath(Path.Combine(staging, e.FullName));
                if (!dest.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新包含非法路径：" + e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                e.ExtractToFile(dest, overwrite: true);
            }

            // 安装前验证内容：清单与 net48/net8 两份运行包必须在，且版本与声明一致。
            var dll = Path.Combine(staging, "Contents", AcadInfo.Fx, "GALRANO.Acad.dll");
            if (!File.Exists(dll) || !File.Exists(Path.Combine(staging, "PackageContents.xml"))
                || !File.Exists(Path.Combine(staging, "Contents", "net48", "GALRANO.Acad.dll"))
                || !File.Exists(Path.Combine(staging, "Contents", "net8", "GALRANO.Acad.dll")))
                throw new InvalidDataException("更新包内容不完整（缺少 PackageContents.xml 或 net48/net8 的 GALRANO.Acad.dll）");
            // Only the copy under Contents/AcadInfo.Fx is version-checked; the other framework's
            // dll is only required to exist.
            var dlVer = Norm(AssemblyName.GetAssemblyName(dll).Version ?? new Version(0, 0, 0));
            if (dlVer != Norm(Version.Parse(rel.Version)))
                throw new InvalidDataException($"更新包里的程序版本（{dlVer}）与 host.json 声明（{rel.Version}）不一致");
        }
        catch
        {
            // Any failure removes the partly filled staging folder and rethrows, so pending.json
            // is never written for it.
            try { Directory.Delete(staging, true); } catch { }
            throw;
        }

        var pending = new PendingUpdate
        {
            Version = rel.Version, Build = Build, Staging = staging,
            Created = DateTime.UtcNow.ToString("o"),
        };
        // Written only after every check above passes; this file is what marks the update as
        // ready.
        File.WriteAllText(PendingPath, JsonSerializer.Serialize(pending, Json));
        progress?.Invoke($"v{rel.Version} 已下载，关闭 AutoCAD 后自动安装。");
        return pending;
    }

    /// <summary>待安装包（pending.json 可读且暂存目录存在），否则 null。</summary>
    public static PendingUpdate? Pending()
    {
        try
        {
            // Every read or parse failure below also yields null, so callers never see an
            // exception from here.
            if (!File.Exists(PendingPath)) return null;
            var p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingPath), Json);
            return p != null && Directory.Exists(p.Staging) ? p : null;
        }
        catch { return null; }
    }

    /// <summary>清掉暂存与 pending.json（安装完成 / 取消 / 版本不新时）。</summary>
    public static void ClearPending()
    {
        // Goes through Pending(), so when the staging folder is already gone only pending.json
        // gets deleted.
        try { if (Pending() is { } p && Directory.Exists(p.Staging)) Directory.Delete(p.Staging, true); } catch { }
        try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
    }

    /// <summary>当前版本已经 ≥ 待安装版本（或其版本号无效）时，清掉待安装记录。</summary>
    public static void CleanupIfApplied()
    {
        // A record that exists but is unreadable or points to a missing folder is deleted here.
        if (Pending() is not { } p) { try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { } return; }
        // For example, after a pending 1.4.0 is installed and Current is 1.4.0, the record and its
        // folder are cleared.
        if (!Version.TryParse(p.Version, out var v) || Norm(v) <= Current) ClearPending();
    }

    /// <summary>退出时调用：有更新的待安装包则启动一个隐藏的 PowerShell 进程替换目录。</summary>
    public static bool LaunchApplierIfPending()
    {
        try
        {
            var p = Pending();
            // Uses the same test as CleanupIfApplied, so a record at or below the running version
            // is never applied.
            if (p == null || !Version.TryParse(p.Version, out var v) || Norm(v) <= Current) return false;

            Directory.CreateDirectory(UpdatesDir);
            // 脚本内嵌在程序集资源里，先写到 updates/ 再执行。Windows PowerShell
            // 读无 BOM 的 UTF-8 脚本时中文会乱码，所以重新写成带 BOM 的 UTF-8。
            var scriptPath = Path.Combine(UpdatesDir, "apply-update.ps1");
            using (var s = typeof(HostUpdater).Assembly.GetManifestResourceStream("GALRANO.Host.apply-update.ps1")
                           ?? throw new InvalidOperationException("缺少内置的 apply-update.ps1"))
            using (var f = File.Create(scriptPath))
                s.CopyTo(f);
            var script = File.ReadAllText(scriptPath);
            File.WriteAllText(scriptPath, script, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            // Passes the current process id under the parameter name the script expects, together
            // with the staging, target, backup, log and pending paths.
            var args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\" " +
                       $"-RevitPid {Process.GetCurrentProcess().Id} -Staging \"{p.Staging}\" -Target \"{TargetDir}\" " +
                       $"-Version \"{p.Version}\" -Log \"{Path.Combine(Store.Root, "logs", "update.log")}\" " +
                       $"-Backup \"{Path.Combine(UpdatesDir, "backup")}\" -Pending \"{PendingPath}\"";
            Process.Start(new ProcessStartInfo("powershell.exe", args)
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Only means the process was started; whether the swap succeeds is left to the script.
            return true;
        }
        catch { return false; } // 拉起失败不影响关闭程序
    }
}
