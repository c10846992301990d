/*
 * Imports filled order sheets, using config sheet 1 and the exporter's template as the reference;
 * SaveDataAsync does nothing.
 */
namespace BribeVik.Framework.Excel.Example;

/// <summary>
/// 订单导入：上传文件须与订单模板一致。
/// </summary>
public class OrderImporter : BaseImportExcel
{
    public override List<int> GetSheetConfigIndex() => new() { 1 };

    protected override string TemplatePath => OrderExporter.TemplatePath;

    /// <summary>
    /// 示例不落库：行数据由调用方打印。
    /// </summary>
    public override Task SaveDataAsync() => Task.CompletedTask;
}
