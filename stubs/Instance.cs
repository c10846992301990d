// 框架替身：代替厂商框架的依赖注入入口，从宿主启动时交来的 IServiceProvider 解析服务。
namespace BribeVik.Framework.Dependency;

/// <summary>
/// 宿主启动时交入的服务容器。
/// </summary>
public static class Instance
{
    public static IServiceProvider ServiceProvider { get; set; }
}

/// <summary>
/// 从 <see cref="Instance.ServiceProvider"/> 解析 <typeparamref name="T"/>；宿主未交入容器或未注册时为 null。
/// </summary>
public static class Instance<T> where T : class
{
    public static T Value => Instance.ServiceProvider?.GetService(typeof(T)) as T;
}
