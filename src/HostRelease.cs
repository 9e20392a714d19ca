/*
 * Models the host.json release manifest: a version string plus per-platform assets, each holding a
 * zip URL, which may be relative to host.json, and that zip's SHA256 digest.
 */
using System.Text.Json.Serialization;

namespace GALRANO.Host;

/// <summary>服务器上的 host.json：最新版本号与各平台的更新包。</summary>
public sealed class HostRelease
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>按平台（acad）分的更新包。</summary>
    [JsonPropertyName("assets")] public Dictionary<string, HostAsset> Assets { get; set; } = new();
}

/// <summary>一个平台的更新包：zip 地址（可相对 host.json）与 SHA256。</summary>
public sealed class HostAsset
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}
