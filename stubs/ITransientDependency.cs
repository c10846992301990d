// 框架替身：代替厂商框架的瞬时生命周期标记接口。
namespace BribeVik.Framework.Dependency;

/// <summary>
/// 标记：实现类按瞬时生命周期注册。
/// </summary>
public interface ITransientDependency
{
}
