/*
 * Order row DTO; each property name must match an English name on the template's config sheet.
 */
using BribeVik.Framework.Excel.Dtos;

namespace BribeVik.Framework.Excel.Example;

/// <summary>
/// 订单行：与 OrderTemplate.xlsx 配置表的英文名一一对应。
/// </summary>
public class OrderRow : BaseSheetRowDataDto
{
    public string OrderNo { get; set; }
    public int Qty { get; set; }
    public decimal Amount { get; set; }
    public DateTime OrderDate { get; set; }
    public string Status { get; set; }
}
