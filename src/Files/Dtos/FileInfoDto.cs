namespace BribeVik.Framework.Excel.Files.Dtos;

/// <summary>
/// 文件信息
/// </summary>
public class FileInfoDto
{
    /// <summary>
    /// 文件ID
    /// </summary>
    public Guid FileID { get; set; }
    /// <summary>
    /// 存储文件名(带后缀)
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// 原始文件名(带后缀)
    /// </summary>
    public string OrgName { get; set; }
    /// <summary>
    /// 文件后缀(带“.”)
    /// </summary>
    public string ExtentionName { get; set; }
}
