/*
 * Exports orders by reading the rows from a JSON file whose path arrives as ExportInfo. It fills
 * the shared order template, whose config sheet is sheet 1, and saves the result to the file store
 * because IsExport is true. After the configs are read it adds a Status dropdown to data sheet 0.
 * As each cell is written, it gives DateTime columns a date format.
 */
using System.Reflection;
using BribeVik.Framework.Excel.Dtos;
using Newtonsoft.Json;
using NPOI.SS.UserModel;

namespace BribeVik.Framework.Excel.Example;

/// <summary>
/// 订单导出：导出条件为行数据 JSON 文件的路径，代替宿主的查询。
/// </summary>
public class OrderExporter : BaseExportExcel
{
    /// <summary>
    /// Shared with OrderImporter, so uploads are checked against the same file that the export
    /// fills.
    /// </summary>
    public static readonly string TemplatePath = Path.Combine(AppContext.BaseDirectory, "OrderTemplate.xlsx");

    private ICellStyle _dateStyle;

    public override string GetTempletPath() => TemplatePath;
    public override string GetFileName() => "订单导出.xlsx";
    public override bool IsExport => true;
    public override List<int> GetSheetConfigIndex() => new() { 1 };

    /// <summary>
    /// 查询数据，并像宿主的查询一样给出总条数（进度在写入数据行时按它计算）。
    /// </summary>
    public override async Task<List<BaseSheetRowDataDto>> GetExportDataAsync()
    {
        var rows = JsonConvert.DeserializeObject<List<OrderRow>>(await File.ReadAllTextAsync(ExportInfo));
        TotalCount = rows.Count;
        return rows.Cast<BaseSheetRowDataDto>().ToList();
    }

    public override Task AfterReadConfigsAsync()
    {
        AddValidationData(0, nameof(OrderRow.Status), new[] { "待发货", "已发货", "已签收" });
        return Task.CompletedTask;
    }

    /// <summary>
    /// 日期列按日期格式显示。
    /// </summary>
    public override void AfterWriteCellData(ISheet dataSheet, int rowIndex, int cellIndex, object value, PropertyInfo property)
    {
        if (property.PropertyType != typeof(DateTime)) return;
        // Created once and reused for every date cell, so the workbook gets one style rather than
        // one per cell. Only exact DateTime properties reach this point, so a DateTime? column
        // keeps its default style.
        if (_dateStyle == null)
        {
            _dateStyle = Workbook.CreateCellStyle();
            _dateStyle.DataFormat = Workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
        }
        dataSheet.GetRow(rowIndex).GetCell(cellIndex).CellStyle = _dateStyle;
    }
}
