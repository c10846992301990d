// 框架替身：代替厂商框架的业务异常，本库只用到带消息的构造。
namespace BribeVik.Framework;

/// <summary>
/// 业务异常：消息直接展示给用户。
/// </summary>
public class EBizException : Exception
{
    public EBizException(string message) : base(message)
    {
    }
}
