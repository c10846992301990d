using BribeVik.Framework.Excel.Dtos;

namespace BribeVik.Framework.Excel.Tests;

public class ExportTests
{
    [Fact]
    public async Task Export_xlsx_writes_rows_under_template_header()
    {
        var exporter = new Exporter
        {
            Template = Tpl.Save(Tpl.Build("Name", "Qty", "Price", "Date")),
            Rows = new List<BaseSheetRowDataDto>
            {
                new Row { Name = "苹果", Qty = 3, Price = 2.5m, Date = new DateTime(2026, 1, 2) },
                new Row { Name = "梨", Qty = 7, Price = 1.25m, Date = new DateTime(2026, 3, 4) },
            },
        };

        var result = await exporter.ExportAsync("{}");

        Assert.Equal((".xlsx", "导出.xlsx"), (result.ExtensionName, result.FileName));
        var sheet = Tpl.Open(result.Data).GetSheetAt(0);
        Assert.Equal("标题", sheet.GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal("Qty", sheet.GetRow(1).GetCell(1).StringCellValue);
        Assert.Equal("梨", sheet.GetRow(3).GetCell(0).StringCellValue);
        Assert.Equal(7, sheet.GetRow(3).GetCell(1).NumericCellValue);
        Assert.Equal(1.25, sheet.GetRow(3).GetCell(2).NumericCellValue);
        Assert.Equal(new DateTime(2026, 1, 2), sheet.GetRow(2).GetCell(3).DateCellValue);
    }
}
