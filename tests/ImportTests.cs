/*
 * Tests BaseImportExcel through the Importer double. They cover cell conversion by property type
 * with per-cell errors, skipped unconfigured columns, and refusal of bad arguments and unusable
 * uploads. They also cover the business-check error helpers and the comparison of an upload
 * against a template workbook.
 */
using System.Globalization;
using NPOI.SS.UserModel;

namespace BribeVik.Framework.Excel.Tests;

public class ImportTests
{
    /// <summary>按模板填写数据行：以 "=" 开头的值写为公式。</summary>
    private static IWorkbook Filled(IWorkbook wb, params string[][] rows)
    {
        for (int r = 0; r < rows.Length; r++)
        {
            var row = wb.GetSheetAt(0).CreateRow(2 + r);
            for (int c = 0; c < rows[r].Length; c++)
                if (rows[r][c].StartsWith('='))
                    row.CreateCell(c).SetCellFormula(rows[r][c].Substring(1));
                else
                    row.CreateCell(c).SetCellValue(rows[r][c]);
        }
        return wb;
    }

    [Fact]
    public async Task Import_converts_rows_and_collects_cell_errors()
    {
        // Values are trimmed, "2.50" reads as 2.5 and "1,200" as 1200, while "abc" in the int
        // column gives 0 and one error.
        var upload = Filled(Tpl.Build("Name", "Qty", "Price", "Date"),
            new[] { " 苹果 ", "3", "2.50", "2026-01-02" },
            new[] { "梨", "abc", "1", "2026-03-04" },
            new[] { "桃", "1,200", "-0.5", "2026-05-06" });
        var importer = new Importer();

        var data = await importer.ImportAsync(Tpl.Upload(upload), "公司A");

        var rows = data.Cast<Row>().ToList();
        Assert.Equal(new[] { "苹果", "梨", "桃" }, rows.Select(r => r.Name));
        Assert.Equal(new[] { 3, 0, 1200 }, rows.Select(r => r.Qty));
        Assert.Equal(new[] { 2.5m, 1m, -0.5m }, rows.Select(r => r.Price));
        Assert.Equal(new DateTime(2026, 5, 6), rows[2].Date);
        // RowIndex is the sheet row of the item, 2 for the first data row.
        Assert.Equal((2, 0), (rows[0].RowIndex, rows[0].SheetIndex));
        // The raw text stays in ExcelStringValueDictionary even when conversion fails.
        Assert.Equal("abc", rows[1].ExcelStringValueDictionary["Qty"]);
        var error = Assert.Single(importer.ErrorData);
        // The error points at row 3, column 1 and names the field by its Chinese name, Qty名.
        Assert.Equal((0, 3, 1, "【Qty名】格式错误，正确格式样式:1"), (error.SheetIndex, error.RowIndex, error.ColumnIndex, error.ErrorInfo));
        // Any error keeps Passed false; the clean upload below sets it.
        Assert.False(importer.Passed);

        var clean = new Importer();
        await clean.ImportAsync(Tpl.Upload(Filled(Tpl.Build("Name", "Qty"), new[] { "梨", "2" })), "公司A");
        Assert.True(clean.Passed);
    }

    [Fact]
    public async Task Import_skips_unconfigured_column_inside_header()
    {
        var upload = Tpl.Build("Name", "Qty");
        // Header column 1 is renamed, and config row 6, the Qty field, is moved to column 2. Qty
        // is therefore read from column 2, and the text in the unconfigured column 1 is ignored
        // without an error.
        upload.GetSheetAt(0).GetRow(1).GetCell(1).SetCellValue("备注");
        upload.GetSheetAt(0).GetRow(1).CreateCell(3).SetCellValue("错误信息");
        upload.GetSheetAt(1).GetRow(6).GetCell(2).SetCellValue("2");
        Filled(upload, new[] { "梨", "随便写", "5" });
        var importer = new Importer();

        var row = (Row)Assert.Single(await importer.ImportAsync(Tpl.Upload(upload), "公司A"));

        Assert.Equal(("梨", 5), (row.Name, row.Qty));
        Assert.Empty(importer.ErrorData);
    }

    /// <summary>
    /// Each case fills one column and checks the converted property, formatted as a date or as
    /// invariant text, plus the error text if any. Empty text gives the type's default without an
    /// error, except for DateTime: there it falls back to the earliest date in the table with 值不合理,
    /// and so do dates before that one. DateTime? stays null.
    /// </summary>
    [Theory]
    [InlineData("Id", "84B0DE6B-8726-4734-83EE-E12B3AC6129F", "84b0de6b-8726-4734-83ee-e12b3ac6129f", null)]
    [InlineData("Id", "", "00000000-0000-0000-0000-000000000000", null)]
    [InlineData("Id", "x", "00000000-0000-0000-0000-000000000000", "格式错误")]
    [InlineData("Day", "2024-04-23", "2024-04-23", null)]
    [InlineData("Day", "", "1753-01-01", "值不合理")]
    [InlineData("Day", "1700-01-01", "1753-01-01", "值不合理")]
    [InlineData("Day", "abc", "1753-01-01", "格式错误")]
    [InlineData("Maybe", "2024-04-23", "2024-04-23", null)]
    [InlineData("Maybe", "", "", null)]
    [InlineData("Maybe", "abc", "", "格式错误")]
    [InlineData("Count", "1,200", "1200", null)]
    [InlineData("Count", "", "0", null)]
    [InlineData("Count", "2.5", "0", "格式错误")]
    [InlineData("Count", "3000000000", "0", "格式错误")]
    [InlineData("Big", "3000000000", "3000000000", null)]
    [InlineData("Big", "", "0", null)]
    [InlineData("Big", "x", "0", "格式错误")]
    [InlineData("Text", "  甲 乙  ", "甲 乙", null)]
    [InlineData("Amount", "99999999999999.00", "99999999999999.00", null)]
    [InlineData("Amount", "=10/3", "3.3333333333333335", null)]
    [InlineData("Amount", "", "0.00", null)]
    [InlineData("Amount", "123456789012345", "0.00", "超出最大范围")]
    [InlineData("Amount", "abc", "0.00", "格式错误")]
    public async Task Import_converts_each_type_and_records_bad_values(string field, string cell, string expected, string? error)
    {
        var importer = new Importer();

        // int refuses decimals and values beyond its range, while long takes 3000000000. decimal
        // allows 14 integer digits but not 15. A formula cell is evaluated, so 10/3 gives the
        // double 3.3333333333333335.
        var data = await importer.ImportAsync(Tpl.Upload(Filled(Tpl.Build(typeof(TypedRow), false, field), new[] { cell })), "公司A");

        var value = typeof(TypedRow).GetProperty(field).GetValue(Assert.Single(data));
        Assert.Equal(expected, value is DateTime d ? d.ToString("yyyy-MM-dd") : Convert.ToString(value, CultureInfo.InvariantCulture));
        if (error == null)
            Assert.Empty(importer.ErrorData);
        else
        {
            var entry = Assert.Single(importer.ErrorData);
            // The single field sits in column 0 and the single data row at index 2.
            Assert.Equal((0, 2, 0), (entry.SheetIndex, entry.RowIndex, entry.ColumnIndex));
            Assert.Contains(error, entry.ErrorInfo);
        }
    }

    [Fact]
    public async Task Import_refuses_missing_arguments_and_unusable_uploads()
    {
        var upload = Tpl.Upload(Tpl.Build("Name"));
        // An empty uploadInfo or empty business info throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Importer().ImportAsync("", "公司A"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Importer().ImportAsync(upload, ""));

        // Stored bytes that are not a workbook, a workbook with one sheet, and an importer without
        // config sheets each give their own EBizException.
        var notExcel = Newtonsoft.Json.JsonConvert.SerializeObject(await Files.ExcelFileStore.Current.SaveAsync(new byte[] { 1, 2, 3 }, "a.xlsx"));
        Assert.Contains("无法打开", (await Assert.ThrowsAsync<EBizException>(() => new Importer().ImportAsync(notExcel, "公司A"))).Message);

        var oneSheet = new NPOI.XSSF.UserModel.XSSFWorkbook();
        oneSheet.CreateSheet("数据");
        Assert.Contains("应至少有 2 个工作表", (await Assert.ThrowsAsync<EBizException>(() => new Importer().ImportAsync(Tpl.Upload(oneSheet), "公司A"))).Message);

        var noConfig = new NoConfigImporter();
        Assert.Contains("导入配置缺失", (await Assert.ThrowsAsync<EBizException>(() => noConfig.ImportAsync(upload, "公司A"))).Message);
    }

    private sealed class NoConfigImporter : Importer
    {
        public override List<int> GetSheetConfigIndex() => new();
    }

    [Fact]
    public async Task Business_checks_record_errors_at_row_and_field_column()
    {
        var importer = new Importer
        {
            Check = i =>
            {
                // The second row, index 3, has an empty name and quantity 0, so it gets both
                // errors.
                foreach (Row row in i.Data)
                {
                    i.SetIsNullOrEmptyCellErrorInfo(row.Name, 0, "名称必填", row);
                    if (row.Qty <= 0) i.SetCellErrorInfo(1, "数量须大于0", row);
                }
                // A field-level error takes the field's column, 1 for Qty, and any row number,
                // here 9.
                i.AddFieldErrorInfo(i.ConfigReader.GetFieldConfig(0, "Qty"), 9, "整表错误");
            },
        };

        await importer.ImportAsync(Tpl.Upload(Filled(Tpl.Build("Name", "Qty"), new[] { "梨", "2" }, new[] { "", "0" })), "公司A");

        // Errors keep the order in which they were recorded.
        Assert.Equal(new[] { (3, 0, "名称必填"), (3, 1, "数量须大于0"), (9, 1, "整表错误") },
            importer.ErrorData.Select(e => (e.RowIndex, e.ColumnIndex, e.ErrorInfo)));
        Assert.False(importer.Passed);
        // Column 7 has no field config, so recording an error there throws.
        Assert.Equal("列【7】不存在配置信息", Assert.Throws<EBizException>(() => importer.SetCellErrorInfo(7, "x", importer.Data[0])).Message);
        // ImportGeneralCheckAsync also refuses empty business info.
        await Assert.ThrowsAsync<ArgumentNullException>(() => importer.ImportGeneralCheckAsync("{}", ""));
    }

    [Fact]
    public async Task Upload_differing_from_template_lists_at_most_three_differences()
    {
        var importer = new Importer { Template = Tpl.Save(Tpl.Build("Name", "Qty", "Price")) };

        // Name and Qty are swapped and Price is replaced. The message lists the first three
        // differences with one-based column numbers, followed by the total count.
        var ex = await Assert.ThrowsAsync<EBizException>(() => importer.ImportAsync(Tpl.Upload(Tpl.Build("Qty", "Name", "Other")), "公司A"));

        Assert.StartsWith("导入文件与「数据」导入模板不匹配：列「Name」位置被调整（模板为第 1 列，上传文件为第 2 列）；列「Qty」位置被调整（模板为第 2 列，上传文件为第 1 列）；缺少列「Price」等 7 处。", ex.Message);
    }

    [Fact]
    public async Task Template_check_reports_renamed_header_on_first_row_and_renamed_sheet()
    {
        // 列名在第 0 行（FirstDataRowIndex 为 1）
        IWorkbook HeaderOnTop(string header)
        {
            // ShiftRows moves the header row onto row 0, over the title, and config row 2,
            // FirstDataRowIndex, is set to 1 to match.
            var wb = Tpl.Build("Name");
            wb.GetSheetAt(0).GetRow(1).GetCell(0).SetCellValue(header);
            wb.GetSheetAt(0).ShiftRows(1, 1, -1);
            wb.GetSheetAt(1).GetRow(2).GetCell(2).SetCellValue("1");
            return wb;
        }
        var importer = new Importer { Template = Tpl.Save(HeaderOnTop("Name")) };

        var ex = await Assert.ThrowsAsync<EBizException>(() => importer.ImportAsync(Tpl.Upload(HeaderOnTop("名字")), "公司A"));
        // The renamed header is reported with its one-based column number.
        Assert.Contains("：第 1 列标题应为「Name」，实际上传为「名字」。", ex.Message);

        var renamed = HeaderOnTop("Name");
        renamed.SetSheetName(1, "设置");
        ex = await Assert.ThrowsAsync<EBizException>(() => new Importer { Template = importer.Template }.ImportAsync(Tpl.Upload(renamed), "公司A"));
        // The renamed config sheet is reported by its one-based sheet position, 2.
        Assert.Contains("：第 2 个工作表应为「配置」，实际上传为「设置」。", ex.Message);
    }
}
