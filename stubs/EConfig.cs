// 框架替身：代替厂商框架的配置读取，经 Microsoft.Extensions.Configuration 读取宿主配置。
using Microsoft.Extensions.Configuration;

namespace BribeVik.Framework.Config;

/// <summary>
/// 宿主配置：当前目录下的 appsettings.json（可选）与环境变量（Excel__AttachmentAppCode 即 "Excel:AttachmentAppCode"）。
/// 每次读取都重新加载，配置改动即时生效。
/// </summary>
public static class EConfig
{
    public static T GetAppSetting<T>(string key) => GetAppSetting<T>(key, default);

    /// <summary>
    /// 键不存在时返回 <paramref name="defaultValue"/>。
    /// </summary>
    public static T GetAppSetting<T>(string key, T defaultValue)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        return configuration.GetValue(key, defaultValue);
    }
}
