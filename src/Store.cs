/*
 * Finds the per-user data folder, reads config.json from it, and supplies the helpers an update
 * check needs. They fetch text or bytes over HTTP, resolve an asset URL against the manifest URL,
 * and hash downloaded bytes. For example, pkg.zip resolved against a base ending in rel/host.json
 * gives rel/pkg.zip on the same host, while an absolute asset URL is returned unchanged. HTTP
 * errors from the fetch helpers propagate to the caller.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALRANO.Host;

/// <summary>config.json：更新服务器上 host.json 的地址。</summary>
public sealed class StoreConfig
{
    [JsonPropertyName("hostUpdateUrl")] public string HostUpdateUrl { get; set; } = "";
}

/// <summary>本程序的数据目录、配置与下载。</summary>
public static class Store
{
    /// <summary>
    /// One shared HttpClient serves every request for the life of the process.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>数据目录（用户应用数据目录下的 GALRANO），config.json 与 updates/ 都在这里。</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "GALRANO");

    /// <summary>读 Root 下的 config.json。</summary>
    public static StoreConfig LoadConfig() =>
        JsonSerializer.Deserialize<StoreConfig>(File.ReadAllText(Path.Combine(Root, "config.json")))
        ?? throw new InvalidDataException("config.json 为空");

    /// <summary>GET 文本；出错直接抛给调用方。</summary>
    public static Task<string> ReadTextAsync(string url) => Http.GetStringAsync(url);

    /// <summary>GET 字节；出错直接抛给调用方。</summary>
    public static Task<byte[]> ReadBytesAsync(string url) => Http.GetByteArrayAsync(url);

    /// <summary>相对地址按 baseUrl 所在目录解析；绝对地址原样返回。</summary>
    public static string ResolveUrl(string baseUrl, string url) => new Uri(new Uri(baseUrl), url).ToString();

    /// <summary>SHA256 的小写十六进制。</summary>
    public static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Each byte becomes two lowercase hex digits, for example 0x0A gives 0a, so a 32-byte
        // digest yields 64 characters.
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }
}
