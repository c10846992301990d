/*
 * Stores Excel files in a local folder. SaveAsync writes the bytes under a fresh FileID plus the
 * original extension and returns the FileInfoDto, and ReadAsync finds the bytes again by that
 * FileName.
 */
using BribeVik.Framework.Excel.Files.Dtos;

namespace BribeVik.Framework.Excel.Files;

/// <summary>
/// 文件存储：文件落盘到上传目录 <see cref="ImportConst.UpLoadPath"/>。
/// </summary>
public class ExcelFileStore
{
    public static ExcelFileStore Current { get; } = new ExcelFileStore();

    /// <summary>
    /// 文件所在目录（上传目录换成本机路径分隔符）。
    /// </summary>
    public static string Folder => ImportConst.UpLoadPath.Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>
    /// 读取 <see cref="SaveAsync"/> 保存的文件。
    /// </summary>
    public Task<byte[]> ReadAsync(FileInfoDto file)
    {
        // Looks up by FileName, not OrgName, so two uploads with the same original name never
        // collide.
        return File.ReadAllBytesAsync(Path.Combine(Folder, file.FileName));
    }

    /// <summary>
    /// 以新的 FileID 保存为新文件，<paramref name="fileName"/> 记为原始文件名。
    /// </summary>
    public async Task<FileInfoDto> SaveAsync(byte[] bytes, string fileName)
    {
        var extentionName = Path.GetExtension(fileName);
        var file = new FileInfoDto
        {
            FileID = Guid.NewGuid(),
            OrgName = fileName,
            ExtentionName = extentionName,
        };
        // For a.xlsx this gives "<FileID>.xlsx"; a name without an extension gives just the
        // FileID.
        file.FileName = file.FileID + extentionName;
        Directory.CreateDirectory(Folder);
        await File.WriteAllBytesAsync(Path.Combine(Folder, file.FileName), bytes);
        return file;
    }
}
