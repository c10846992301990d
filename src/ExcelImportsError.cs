namespace BribeVik.Framework.Excel;

/// <summary>
/// One validation failure, located by config sheet, data sheet, row and column.
/// </summary>
public class ExcelImportsError
{
    /// <summary>
    /// 配置表格 
    /// </summary>
    public virtual int ConfigIndex { get; set; }
    /// <summary>
    /// 数据表 
    /// </summary>
    public virtual int SheetIndex { get; set; }
    /// <summary>
    /// 行号 
    /// </summary>
    public virtual int RowIndex { get; set; }
    /// <summary>
    /// 列号 
    /// </summary>
    public virtual int ColumnIndex { get; set; }
    /// <summary>
    /// 错误描述 
    /// </summary>
    public virtual string ErrorInfo { get; set; }
}
