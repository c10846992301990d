namespace BribeVik.Framework.Excel.Dtos;

/// <summary>
/// 配置工作表中的一行配置：中文名、英文名、值。
/// </summary>
public class SheetConfigDto
{
    /// <summary>
    /// 配置工作表索引
    /// </summary>
    public int ConfigIndex { get; set; }
    /// <summary>
    /// 数据工作表索引（来自 SheetDataIndex 配置）
    /// </summary>
    public int SheetIndex { get; set; }
    /// <summary>
    /// 中文名
    /// </summary>
    public string ChnName { get; set; }
    /// <summary>
    /// 英文名
    /// </summary>
    public string EngName { get; set; }
    /// <summary>
    /// 值
    /// </summary>
    public string Value { get; set; }
}
