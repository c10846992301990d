namespace BribeVik.Framework.Excel;

/// <summary>
/// Excel导出
/// </summary>
public interface IBaseExportExcel
{
    /// <summary>导出入口.</summary>
    Task<StreamResult> ExportAsync(string exportInfo);

    /// <summary>标记上传文件中的错误并保存，返回保存后文件信息的 JSON.</summary>
    Task<string> UpdloadErrorInfoAsync(string uploadInfo, List<ExcelImportsError> resultDetails);
}
