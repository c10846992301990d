/*
 * Tests that TemplateStreamingFactory.Build turns a loaded XSSF template into a streaming
 * workbook. The result must keep the template's values, error cells, styles, merges, column
 * widths, freeze pane, print setup and hidden sheets, while still letting new rows be written. The
 * template is built in memory and round-tripped through bytes. It is then streamed, saved and
 * reopened for the checks.
 */
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace BribeVik.Framework.Excel.Tests;

public class TemplateStreamingFactoryTests
{
    [Fact]
    public void Build_keeps_template_layout_and_streams_rows_after_trim()
    {
        var source = new XSSFWorkbook();
        var sheet = source.CreateSheet("数据");
        sheet.CreateRow(0).CreateCell(0).SetCellValue("标题");
        sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, 2));
        sheet.GetRow(0).CreateCell(3).SetCellErrorValue(FormulaError.DIV0.Code);
        var header = sheet.CreateRow(1).CreateCell(1);
        header.SetCellValue("列名");
        var bold = source.CreateCellStyle();
        bold.BorderBottom = BorderStyle.Thick;
        header.CellStyle = bold;
        sheet.CreateRow(2).CreateCell(0).SetCellValue("模板示例行");
        // Column widths are in units of 1/256 of a character, so this is 20 characters.
        sheet.SetColumnWidth(1, 20 * 256);
        // Freezes the first two rows, which is checked later through HorizontalSplitPosition.
        sheet.CreateFreezePane(0, 2);
        sheet.PrintSetup.Landscape = true;
        source.CreateSheet("配置");
        source.SetSheetHidden(1, SheetState.Hidden);
        // The round-trip through bytes means Build works on a workbook read back from saved bytes.
        var template = (XSSFWorkbook)Tpl.Open(Tpl.Bytes(source));

        // The map gives sheet 0 the index 2, and the next line writes row 2 there, expecting it to
        // replace the template's sample row.
        using var streaming = TemplateStreamingFactory.Build(template, out var skeleton, 10, new Dictionary<int, int> { [0] = 2 });
        streaming.GetSheetAt(0).CreateRow(2).CreateCell(0).SetCellValue("数据");

        // The out skeleton is the XSSF workbook behind the streaming one.
        Assert.Same(skeleton, streaming.XssfWorkbook);
        var result = Tpl.Open(Tpl.Bytes(streaming));
        var data = result.GetSheetAt(0);
        Assert.Equal(("标题", "列名", "数据"), (data.GetRow(0).GetCell(0).StringCellValue, data.GetRow(1).GetCell(1).StringCellValue, data.GetRow(2).GetCell(0).StringCellValue));
        // The error cell must survive with its original error code.
        Assert.Equal(FormulaError.DIV0.Code, data.GetRow(0).GetCell(3).ErrorCellValue);
        Assert.Equal(BorderStyle.Thick, data.GetRow(1).GetCell(1).CellStyle.BorderBottom);
        Assert.Equal("A1:C1", data.GetMergedRegion(0).FormatAsString());
        Assert.Equal(20 * 256, data.GetColumnWidth(1));
        Assert.Equal(2, data.PaneInformation.HorizontalSplitPosition);
        Assert.True(data.PrintSetup.Landscape);
        Assert.True(result.IsSheetHidden(1));
        Assert.Equal("配置", result.GetSheetName(1));
    }
}
