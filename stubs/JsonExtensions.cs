// 框架替身：代替厂商框架的 JSON 扩展，经 Newtonsoft.Json 序列化。
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BribeVik.Framework.Json;

public static class JsonExtensions
{
    /// <summary>
    /// 序列化为 JSON；<paramref name="camelCase"/> 为 true 时属性名转为 camelCase，否则保持声明的名称。
    /// </summary>
    public static string ToJsonString(this object obj, bool camelCase)
    {
        var settings = new JsonSerializerSettings();
        if (camelCase)
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        return JsonConvert.SerializeObject(obj, settings);
    }
}
