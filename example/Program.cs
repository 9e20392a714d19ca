// 扮演 AutoCAD 宿主一侧（AutoCAD 本身不在这里重建）：启动时清理、会话中检查并下载更新、退出时启动安装。
using GALRANO.Host;

HostUpdater.CleanupIfApplied();
Console.WriteLine($"当前版本 v{HostUpdater.Current}，待安装：{(HostUpdater.Pending() is { } p ? "v" + p.Version : "无")}");

try
{
    var rel = await HostUpdater.CheckAsync();
    // CheckAsync returns null when host.json carries an unparsable version, so that case prints
    // the up-to-date message.
    if (rel != null && HostUpdater.IsNewer(rel.Version))
        await HostUpdater.DownloadAndStageAsync(rel, Console.WriteLine);
    else
        Console.WriteLine("已是最新版本。");
}
catch (Exception e)
{
    // A failed check is only reported, so a package staged in an earlier session can still be
    // launched at exit.
    Console.WriteLine("检查更新失败：" + e.Message);
}

Console.WriteLine(HostUpdater.LaunchApplierIfPending() ? "退出：已启动更新安装程序。" : "退出：没有要安装的更新。");
