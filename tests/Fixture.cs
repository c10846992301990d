/*
 * Shared fixtures for the tests: the Row and TypedRow DTOs, and Tpl, which builds, saves, opens
 * and uploads template workbooks. It also holds the Exporter and Importer doubles, which expose
 * the base classes' hooks and protected helpers to the tests. A test builds a workbook with Tpl,
 * saves it as a template or uploads it through ExcelFileStore, and then runs a double on it.
 */
using BribeVik.Framework.Excel.Dtos;
using BribeVik.Framework.Excel.Files;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;

namespace BribeVik.Framework.Excel.Tests;

/// <summary>
/// Default DTO of Tpl templates: its AssemblyQualifiedName goes into DtoClassName, and its property
/// names are the field names the tests pass.
/// </summary>
public class Row : BaseSheetRowDataDto
{
    public string Name { get; set; }
    public int Qty { get; set; }
    public decimal Price { get; set; }
    public DateTime Date { get; set; }
}

/// <summary>
/// 各类型字段：导入转换与导出按类型写入。
/// </summary>
public class TypedRow : BaseSheetRowDataDto
{
    public Guid Id { get; set; }
    public DateTime Day { get; set; }
    public DateTime? Maybe { get; set; }
    public int Count { get; set; }
    public long Big { get; set; }
    public string Text { get; set; }
    public decimal Amount { get; set; }
    public bool Flag { get; set; }
    public double Ratio { get; set; }
    public int? Optional { get; set; }
}

/// <summary>
/// 测试模板：数据表 0（标题行 0、列名行 1、数据自第 2 行起，错误列在字段之后），配置表 1。
/// </summary>
internal static class Tpl
{
    /// <summary>
    /// Config rows are appended in a fixed order. For Build("Name", "Qty") they are 0 header, 1
    /// SheetDataIndex, 2 FirstDataRowIndex, 3 DtoClassName, 4 ErrorCoumnIndex, 5 Name and 6 Qty,
    /// and tests edit value column 2 of those rows by number. Each field's Chinese name is its
    /// English name plus 名, which shows up in error messages. The error column is the one after the
    /// last field.
    /// </summary>
    public static IWorkbook Build(Type dto, bool xls, params string[] fields)
    {
        IWorkbook wb = xls ? new HSSFWorkbook() : new XSSFWorkbook();
        var data = wb.CreateSheet("数据");
        data.CreateRow(0).CreateCell(0).SetCellValue("标题");
        var header = data.CreateRow(1);
        for (int i = 0; i < fields.Length; i++)
            header.CreateCell(i).SetCellValue(fields[i]);
        header.CreateCell(fields.Length).SetCellValue("错误信息");
        var config = wb.CreateSheet("配置");
        Add(config, "中文名", "英文名", "值");
        Add(config, "数据表", "SheetDataIndex", "0");
        Add(config, "起始数据行", "FirstDataRowIndex", "2");
        Add(config, "对应的类", "DtoClassName", dto.AssemblyQualifiedName);
        Add(config, "错误列", "ErrorCoumnIndex", fields.Length.ToString());
        for (int i = 0; i < fields.Length; i++)
            Add(config, fields[i] + "名", fields[i], i.ToString());
        return wb;
    }

    public static IWorkbook Build(params string[] fields) => Build(typeof(Row), false, fields);

    public static void Add(ISheet sheet, params string[] values)
    {
        // PhysicalNumberOfRows is the next free index only while rows were added without gaps,
        // which holds for the sheets this class builds.
        var row = sheet.CreateRow(sheet.PhysicalNumberOfRows);
        for (int i = 0; i < values.Length; i++)
            row.CreateCell(i).SetCellValue(values[i]);
    }

    public static byte[] Bytes(IWorkbook wb)
    {
        using var ms = new MemoryStream();
        wb.Write(ms);
        return ms.ToArray();
    }

    public static string Save(IWorkbook wb)
    {
        // The extension matches the workbook format, so Exporter derives .xls or .xlsx from the
        // template path.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + (wb is HSSFWorkbook ? ".xls" : ".xlsx"));
        File.WriteAllBytes(path, Bytes(wb));
        return path;
    }

    /// <summary>
    /// WorkbookFactory tells xls from xlsx by the bytes.
    /// </summary>
    public static IWorkbook Open(byte[] bytes) => WorkbookFactory.Create(new MemoryStream(bytes));

    /// <summary>像宿主上传一样保存文件，返回 uploadInfo JSON。</summary>
    public static string Upload(IWorkbook wb) =>
        JsonConvert.SerializeObject(ExcelFileStore.Current.SaveAsync(Bytes(wb), "upload.xlsx").Result);
}

/// <summary>
/// Export double whose fields the tests set. Configure runs after the configs are read, so helpers
/// that look up fields by property name can be called there; Exported runs after the export.
/// </summary>
public class Exporter : BaseExportExcel
{
    public string Template;
    public List<BaseSheetRowDataDto> Rows = new();
    public bool Save;
    public Action<Exporter> Configure;
    public Action<Exporter> Exported;
    public override string GetTempletPath() => Template;
    public override string GetFileName() => "导出" + Path.GetExtension(Template);
    public override bool IsExport => Save;
    public override List<int> GetSheetConfigIndex() => new() { 1 };
    public override Task<List<BaseSheetRowDataDto>> GetExportDataAsync() => Task.FromResult(Rows);
    public override Task AfterReadConfigsAsync()
    {
        Configure?.Invoke(this);
        return Task.CompletedTask;
    }
    public override Task AfterExportAsync()
    {
        Exported?.Invoke(this);
        return Task.CompletedTask;
    }
    /// <summary>
    /// These new members re-expose protected base members so the tests can call them directly.
    /// </summary>
    public new string DefaultFinishRemark => base.DefaultFinishRemark;
    public new void ReportPageWritten(int pageRowCount) => base.ReportPageWritten(pageRowCount);
    public new void AddValidationData(int sheetIndex, string propertyString, string[] validationDataList, bool allowMultiple = false) =>
        base.AddValidationData(sheetIndex, propertyString, validationDataList, allowMultiple);
    public new void SetHeaderColumnName(int sheetIndex, string propertyString, string columnName, bool isValid, bool isHidden) =>
        base.SetHeaderColumnName(sheetIndex, propertyString, columnName, isValid, isHidden);
    public new void HiddenHeaderColumn(int sheetIndex, string propertyString, bool isHidden) =>
        base.HiddenHeaderColumn(sheetIndex, propertyString, isHidden);
    public new void WriteSheetValue(int sheetIndex, string propertyString, int rowIndex, object value) =>
        base.WriteSheetValue(sheetIndex, propertyString, rowIndex, value);
    public new void WriteSheetValue(int sheetIndex, int rowIndex, int cellIndex, object value) =>
        base.WriteSheetValue(sheetIndex, rowIndex, cellIndex, value);
}

/// <summary>
/// Import double. Template is the reference workbook for TemplatePath and is left null in most
/// tests. Check runs after all rows are read, and Passed turns true only when
/// AfterCheckDataPassedAsync is called.
/// </summary>
public class Importer : BaseImportExcel
{
    public string Template;
    public bool Passed;
    public Action<Importer> Check;
    public override List<int> GetSheetConfigIndex() => new() { 1 };
    public override Task SaveDataAsync() => Task.CompletedTask;
    protected override string TemplatePath => Template;
    public override Task AfterReadAllDataAsync()
    {
        Check?.Invoke(this);
        return Task.CompletedTask;
    }
    public override Task AfterCheckDataPassedAsync()
    {
        Passed = true;
        return Task.CompletedTask;
    }
}
