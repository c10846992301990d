namespace BribeVik.Framework.Excel;
/// <summary>
/// 文件流
/// </summary>
public class StreamResult
{
    /// <summary>
    /// 文件字节流
    /// </summary>
    public byte[] Data { get; private set; }

    /// <summary>
    /// 文件后缀(带“.”)
    /// </summary>
    public string ExtensionName { get; private set; }

    /// <summary>
    /// 文件名(带后缀)
    /// </summary>
    public string FileName { get; private set; }

    /// <summary>
    /// Keeps the array reference as given; later changes by the caller show through Data.
    /// </summary>
    public StreamResult(byte[] bytes, string extensionName, string fileName)
    {
        Data = bytes;
        ExtensionName = extensionName;
        FileName = fileName;
    }
}
