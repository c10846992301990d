namespace BribeVik.Framework.Excel.Dtos;

/// <summary>
/// 业务行数据的基类：导入时按行创建子类，导出时跳过此处声明的属性。
/// </summary>
public class BaseSheetRowDataDto
{
    /// <summary>
    /// 配置工作表索引
    /// </summary>
    public int ConfigIndex { get; set; }
    /// <summary>
    /// 数据工作表索引
    /// </summary>
    public int SheetIndex { get; set; }
    /// <summary>
    /// 行号
    /// </summary>
    public int RowIndex { get; set; }
    /// <summary>
    /// 单元格原始文本，键为字段英文名
    /// </summary>
    public Dictionary<string, string> ExcelStringValueDictionary { get; set; }
}
