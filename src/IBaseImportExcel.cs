using BribeVik.Framework.Excel.Dtos;

namespace BribeVik.Framework.Excel;

/// <summary>
/// Excel导入
/// </summary>
public interface IBaseImportExcel
{
    /// <summary>导入入口.</summary>
    Task<List<BaseSheetRowDataDto>> ImportAsync(string uploadInfo, string importBussinesInfo);

    /// <summary>保存导入数据.</summary>
    Task SaveDataAsync();
}
