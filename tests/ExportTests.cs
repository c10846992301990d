/*
 * Tests BaseExportExcel through the Exporter double. Rows are written under the template's title
 * and header rows, and xls templates keep their formulas, repointed to each row. IsExport saves
 * the file before AfterExportAsync runs. The protected helpers shape the sheet from
 * AfterReadConfigsAsync, and values are typed by their content and property type.
 */
using BribeVik.Framework.Excel.Dtos;
using BribeVik.Framework.Excel.Files;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace BribeVik.Framework.Excel.Tests;

public class ExportTests
{
    private static List<BaseSheetRowDataDto> TwoRows() => new()
    {
        new Row { Name = "苹果", Qty = 3, Price = 2.5m, Date = new DateTime(2026, 1, 2) },
        new Row { Name = "梨", Qty = 7, Price = 1.25m, Date = new DateTime(2026, 3, 4) },
    };

    [Fact]
    public async Task Export_xlsx_writes_rows_under_template_header()
    {
        var exporter = new Exporter { Template = Tpl.Save(Tpl.Build("Name", "Qty", "Price", "Date")), Rows = TwoRows() };

        var result = await exporter.ExportAsync("{}");

        // The extension follows the template path, and the name comes from GetFileName.
        Assert.Equal((".xlsx", "导出.xlsx"), (result.ExtensionName, result.FileName));
        var sheet = Tpl.Open(result.Data).GetSheetAt(0);
        Assert.Equal("标题", sheet.GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal("Qty", sheet.GetRow(1).GetCell(1).StringCellValue);
        // FirstDataRowIndex is 2, so the second item lands on row 3, below title row 0 and header
        // row 1.
        Assert.Equal("梨", sheet.GetRow(3).GetCell(0).StringCellValue);
        Assert.Equal(7, sheet.GetRow(3).GetCell(1).NumericCellValue);
        Assert.Equal(1.25, sheet.GetRow(3).GetCell(2).NumericCellValue);
        // A DateTime property is written so that it reads back as a date cell.
        Assert.Equal(new DateTime(2026, 1, 2), sheet.GetRow(2).GetCell(3).DateCellValue);
    }

    [Fact]
    public async Task Export_xls_repoints_template_formula_to_its_row()
    {
        var template = Tpl.Build(typeof(Row), true, "Name", "Qty", "Price", "Date");
        // A formula already sits in the template at row 3, column 2, which is where the second
        // item's Price goes.
        template.GetSheetAt(0).CreateRow(3).CreateCell(2).SetCellFormula("LOG10(B1)*2+C10");
        var exporter = new Exporter { Template = Tpl.Save(template), Rows = TwoRows(), Configure = e => e.AddValidationData(0, "Qty", new[] { "1", "2" }) };

        var result = await exporter.ExportAsync("{}");

        Assert.Equal(".xls", result.ExtensionName);
        var sheet = Tpl.Open(result.Data).GetSheetAt(0);
        Assert.Equal("Price", sheet.GetRow(1).GetCell(2).StringCellValue);
        Assert.Equal(2.5, sheet.GetRow(2).GetCell(2).NumericCellValue);
        Assert.Equal("梨", sheet.GetRow(3).GetCell(0).StringCellValue);
        // The template formula wins over the Price value for that row. Both of its row numbers, 1
        // and 10, are pointed at row 4, the one-based number of row index 3.
        Assert.Equal("LOG10(B4)*2+C4", sheet.GetRow(3).GetCell(2).CellFormula);
        var dropdown = Assert.Single(sheet.GetDataValidations());
        // On data sheet 0 the list is referenced by the name made of the property, the sheet index
        // and "Range", here Qty0Range.
        Assert.Equal("Qty0Range", dropdown.ValidationConstraint.Formula1);
        Assert.False(dropdown.SuppressDropDownArrow);
    }

    [Fact]
    public async Task Export_with_IsExport_saves_file_to_store_before_AfterExport()
    {
        string savedInHook = null;
        var exporter = new Exporter
        {
            Template = Tpl.Save(Tpl.Build("Name", "Qty", "Price", "Date")),
            Rows = TwoRows(),
            Save = true,
            Exported = e => savedInHook = e.FileInfo?.OrgName,
        };

        var result = await exporter.ExportAsync("{}");

        // The hook already sees FileInfo, so the store save happens before AfterExportAsync.
        Assert.Equal("导出.xlsx", savedInHook);
        Assert.Equal((".xlsx", "导出.xlsx"), (exporter.FileInfo.ExtentionName, exporter.FileInfo.OrgName));
        Assert.NotEqual(Guid.Empty, exporter.FileInfo.FileID);
        // The stored copy matches the returned data byte for byte.
        Assert.Equal(result.Data, await ExcelFileStore.Current.ReadAsync(exporter.FileInfo));
    }

    [Fact]
    public async Task Export_hooks_shape_template_and_write_bordered_values()
    {
        var exporter = new Exporter
        {
            Template = Tpl.Save(Tpl.Build("Name", "Qty", "Price", "Date")),
            Configure = e =>
            {
                e.AddValidationData(0, "Qty", new[] { "1", "2", "3" });
                // 同一属性在第二个工作表上再加一次：区域名带工作表序号，不冲突
                e.AddValidationData(1, "Qty", new[] { "4", "5" }, allowMultiple: true);
                // isValid makes the header read 名称* in a red font. The data rows are empty, so the
                // two writes below create rows 2 and 3.
                e.SetHeaderColumnName(0, "Name", "名称", isValid: true, isHidden: false);
                e.HiddenHeaderColumn(0, "Price", true);
                e.WriteSheetValue(0, "Name", 2, "手写");
                // Written by row and column index; the text "12" comes back as the number 12.
                e.WriteSheetValue(0, 3, 1, "12");
            },
        };

        var book = Tpl.Open((await exporter.ExportAsync("{}")).Data);

        var sheet = book.GetSheetAt(0);
        var header = sheet.GetRow(1).GetCell(0);
        Assert.Equal("名称*", header.StringCellValue);
        Assert.Equal(IndexedColors.Red.Index, book.GetFontAt(header.CellStyle.FontIndex).Color);
        Assert.True(sheet.IsColumnHidden(2));
        Assert.Equal("手写", sheet.GetRow(2).GetCell(0).StringCellValue);
        Assert.Equal(12, sheet.GetRow(3).GetCell(1).NumericCellValue);
        // Every written row is bordered from column 0 through the error column 4, even where only
        // one cell was written. Column 5 is left without a border.
        foreach (var row in new[] { 2, 3 })
            for (int col = 0; col <= 5; col++)
                Assert.Equal(col < 5 ? BorderStyle.Thin : BorderStyle.None, sheet.GetRow(row).GetCell(col)?.CellStyle.BorderBottom ?? BorderStyle.None);
        var dropdown = Assert.Single(sheet.GetDataValidations());
        Assert.Equal("Qty0Range", dropdown.ValidationConstraint.Formula1);
        Assert.Equal(1, dropdown.Regions.CellRangeAddresses[0].FirstColumn);
        // The sheet-1 dropdown, added with allowMultiple, carries its values inline instead of
        // through a named range.
        Assert.Equal(new[] { "4", "5" }, Assert.Single(book.GetSheetAt(1).GetDataValidations()).ValidationConstraint.ExplicitListValues);
        // The sheet-0 list lives on a hidden sheet named Qty0, one value per row of column A, with
        // Qty0Range covering $A$1:$A$3.
        var listSheet = book.GetSheetIndex("Qty0");
        Assert.True(book.IsSheetHidden(listSheet));
        Assert.Equal("3", book.GetSheetAt(listSheet).GetRow(2).GetCell(0).StringCellValue);
        Assert.Equal("Qty0!$A$1:$A$3", book.GetName("Qty0Range").RefersToFormula);
    }

    /// <summary>
    /// A thousands separator or a minus sign still gives a number, and so does the negative
    /// 12-digit value. The positive 12-digit and 15-digit values and mixed text stay strings.
    /// </summary>
    [Theory]
    [InlineData("1,234.50", 1234.5)]
    [InlineData("-123456789012", -123456789012.0)]
    [InlineData(2.5, 2.5)]
    [InlineData("123456789012", "123456789012")]
    [InlineData(123456789012345L, "123456789012345")]
    [InlineData("12ab", "12ab")]
    public async Task WriteSheetValue_writes_numbers_unless_text_or_long_id(object value, object expected)
    {
        var exporter = new Exporter
        {
            Template = Tpl.Save(Tpl.Build("Name")),
            Configure = e => e.WriteSheetValue(0, 2, 0, value),
        };

        var cell = Tpl.Open((await exporter.ExportAsync("{}")).Data).GetSheetAt(0).GetRow(2).GetCell(0);

        // Reads back whichever value the cell type holds, so the expected type also checks number
        // versus text.
        Assert.Equal(expected, cell.CellType == CellType.Numeric ? cell.NumericCellValue : cell.StringCellValue);
    }

    [Fact]
    public async Task Export_types_cells_by_property_type()
    {
        string[] fields = { "Id", "Day", "Maybe", "Count", "Big", "Text", "Amount", "Flag", "Ratio", "Optional" };
        var exporter = new Exporter
        {
            Template = Tpl.Save(Tpl.Build(typeof(TypedRow), false, fields)),
            Rows = new List<BaseSheetRowDataDto>
            {
                new TypedRow { Day = new DateTime(2026, 5, 6), Count = 4, Big = 3000000000, Text = "文字", Amount = 9.5m, Flag = true, Ratio = 0.25, Optional = 7 },
            },
        };

        var row = Tpl.Open((await exporter.ExportAsync("{}")).Data).GetSheetAt(0).GetRow(2);

        // Guid properties are written as text.
        Assert.Equal(Guid.Empty.ToString(), row.GetCell(0).StringCellValue);
        Assert.Equal(new DateTime(2026, 5, 6), row.GetCell(1).DateCellValue);
        // A null DateTime? leaves a string cell, not an empty date.
        Assert.Equal(CellType.String, row.GetCell(2).CellType);
        // int, long, decimal and double all become numeric cells, 3000000000 included.
        Assert.Equal(new[] { 4, 3000000000, 9.5, 0.25 }, new[] { 3, 4, 6, 8 }.Select(c => row.GetCell(c).NumericCellValue));
        Assert.Equal("文字", row.GetCell(5).StringCellValue);
        Assert.True(row.GetCell(7).BooleanCellValue);
        // The int? value 7 is written as text, unlike the plain int column.
        Assert.Equal("7", row.GetCell(9).StringCellValue);
    }
}
