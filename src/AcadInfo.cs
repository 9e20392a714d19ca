namespace GALRANO.Host;

/// <summary>本次编译的运行包信息。</summary>
public static class AcadInfo
{
    /// <summary>本程序所在的框架目录名（加载包 Contents 下的 net48 或 net8），编译时确定。</summary>
#if NETFRAMEWORK
    public const string Fx = "net48";
#else
    public const string Fx = "net8";
#endif
}
