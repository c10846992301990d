/*
 * Console host for the order example. It registers the console progress reporter, hands the built
 * container to Instance.ServiceProvider, and then dispatches on the arguments. Export reads rows
 * from JSON and writes the returned bytes to the output path. Import stores the upload in
 * ExcelFileStore, reads it under an ImportTypeGate lease and prints the rows and errors; only when
 * errors exist does it write a marked copy of the upload back to the store.
 */
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Excel;
using BribeVik.Framework.Excel.Example;
using BribeVik.Framework.Excel.Files;
using BribeVik.Framework.Excel.Files.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

// 宿主启动：注册进度接收者，把服务容器交给框架
var services = new ServiceCollection();
services.AddSingleton<IExcelProgressReporter, ConsoleProgressReporter>();
Instance.ServiceProvider = services.BuildServiceProvider();

// The list patterns need exactly three or two arguments; anything else prints the usage text and
// exits with 2.
switch (args)
{
    case ["export", var rowsPath, var outPath]:
        await ExportAsync(rowsPath, outPath);
        return 0;
    case ["import", var filledPath]:
        await ImportAsync(filledPath);
        return 0;
    default:
        Console.Error.WriteLine("用法: export ROWS.json OUT.xlsx | import FILLED.xlsx");
        return 2;
}

static async Task ExportAsync(string rowsPath, string outPath)
{
    var exporter = new OrderExporter { ExportTaskID = Guid.NewGuid() };
    var result = await exporter.ExportAsync(rowsPath);
    Console.WriteLine($"导出文件: {result.FileName}，{result.Data.Length} 字节");
    Console.WriteLine($"已保存: {JsonConvert.SerializeObject(exporter.FileInfo)}");
    await File.WriteAllBytesAsync(outPath, result.Data);
}

static async Task ImportAsync(string filledPath)
{
    // 像宿主接收上传一样先保存文件
    var upload = await ExcelFileStore.Current.SaveAsync(await File.ReadAllBytesAsync(filledPath), Path.GetFileName(filledPath));
    var uploadInfo = JsonConvert.SerializeObject(upload);
    // Holds the OrderRow slot until the method returns; any other import of the same type that
    // tries to enter meanwhile is refused.
    using var lease = ImportTypeGate.Enter(nameof(OrderRow));
    using var importer = new OrderImporter();
    var rows = await importer.ImportAsync(uploadInfo, "示例公司");
    // RowIndex is the zero-based sheet row, so the first data row, at index 2, prints as row 3.
    foreach (OrderRow row in rows)
        Console.WriteLine($"第 {row.RowIndex + 1} 行{(importer.ErrorData.Exists(e => e.RowIndex == row.RowIndex) ? "（有误）" : "")}: {row.OrderNo} | {row.Qty} | {row.Amount} | {row.OrderDate:yyyy-MM-dd} | {row.Status}");
    foreach (var error in importer.ErrorData)
        Console.WriteLine($"错误: 工作表 {error.SheetIndex} 第 {error.RowIndex + 1} 行 第 {error.ColumnIndex + 1} 列: {error.ErrorInfo}");
    if (importer.ErrorData.Count == 0) return;

    using var exporter = new OrderExporter();
    // Takes the same uploadInfo JSON as the import and returns the JSON of a newly stored file,
    // which is parsed below for its FileName.
    var marked = await exporter.UpdloadErrorInfoAsync(uploadInfo, importer.ErrorData);
    Console.WriteLine($"已标记错误: {marked}");
    var markedFile = JsonConvert.DeserializeObject<FileInfoDto>(marked).FileName;
    Console.WriteLine($"位置: {Path.Combine(ExcelFileStore.Folder, markedFile)}");
}
