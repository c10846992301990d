/*
 * Tests ConfigReader against Tpl workbooks. They cover what Read collects from the config sheets,
 * how the lookups answer by data sheet or config sheet index, and which bad configurations throw
 * EBizException with which message.
 */
using NPOI.SS.UserModel;

namespace BribeVik.Framework.Excel.Tests;

public class ConfigReaderTests
{
    private static readonly List<int> ConfigSheets = new() { 1 };

    [Fact]
    public void Read_gives_lookups_by_data_sheet_and_config_sheet()
    {
        var wb = Tpl.Build("Name", "Qty", "Price");
        var reader = new ConfigReader();

        var configs = reader.Read(wb, ConfigSheets);
        reader.CheckConfigs(configs, wb, ConfigSheets);

        // One entry per config sheet row, header row included: 1 header + 4 settings + 3 fields =
        // 8. This matches the two-row sheets in the next test, which give two entries each.
        Assert.Equal(8, configs.Count);
        Assert.All(configs, c => Assert.Equal((1, 0), (c.ConfigIndex, c.SheetIndex)));
        // The data sheet index 0 and the config sheet index 1 both reach the same entries; an
        // unknown key gives 0 instead of throwing.
        Assert.Equal((2, 2), (reader.GetIntConfig(0, "FirstDataRowIndex"), reader.GetIntConfig(1, "FirstDataRowIndex")));
        Assert.Equal(0, reader.GetIntConfig(0, "Missing"));
        Assert.Equal(typeof(Row).AssemblyQualifiedName, reader.GetStringConfig(1, "DtoClassName"));
        Assert.Equal("Qty名", reader.GetFieldConfig(0, "Qty").ChnName);
        Assert.Equal("Name", reader.GetFieldConfig(1, 0).EngName);
        Assert.Equal("Price", reader.GetFieldConfig(0, 2).EngName);
        // Column 3 is the error column and has no field config, so the lookup gives null.
        Assert.Null(reader.GetFieldConfig(0, 3));
        Assert.Equal(2, reader.GetMaxColumnIndex(0));
        // Index 1 names no data sheet with fields, so the highest field column comes back as -1.
        Assert.Equal(-1, reader.GetMaxColumnIndex(1));
    }

    [Fact]
    public void Read_sets_each_config_sheets_own_data_index_when_one_is_sheet_0()
    {
        var wb = new NPOI.XSSF.UserModel.XSSFWorkbook();
        foreach (var dataIndex in new[] { "2", "3" })
        {
            var sheet = wb.CreateSheet("配置" + dataIndex);
            Tpl.Add(sheet, "中文名", "英文名", "值");
            Tpl.Add(sheet, "数据表", "SheetDataIndex", dataIndex);
        }

        // Config sheets 0 and 1 point at data sheets 2 and 3; the two rows of each sheet carry
        // that sheet's own SheetDataIndex.
        var configs = new ConfigReader().Read(wb, new() { 0, 1 });

        Assert.Equal(new[] { 2, 2, 3, 3 }, configs.Select(c => c.SheetIndex));
    }

    [Theory]
    [InlineData("SheetDataIndex", "x", "配置【SheetDataIndex】不为整数")]
    [InlineData("SheetDataIndex", null, "不存在配置【SheetDataIndex】")]
    [InlineData("DtoClassName", null, "配置工作表【配置】不存在【对应的类】配置")]
    [InlineData("FirstDataRowIndex", null, "配置工作表【配置】不存在【起始数据行】配置")]
    [InlineData("FirstDataRowIndex", "x", "配置【FirstDataRowIndex】不为整数")]
    public void Bad_config_entry_is_refused_with_its_message(string engName, string? value, string message)
    {
        var wb = Tpl.Build("Name");
        var sheet = wb.GetSheetAt(1);
        var row = Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).First(r => r.GetCell(1).StringCellValue == engName);
        // A null value removes the whole config row; otherwise only the value column 2 is
        // overwritten.
        if (value == null) sheet.RemoveRow(row); else row.GetCell(2).SetCellValue(value);

        // Read, CheckConfigs and the lookup all sit inside the lambda, so the message may come
        // from any of the three.
        var ex = Assert.Throws<EBizException>(() =>
        {
            var reader = new ConfigReader();
            reader.CheckConfigs(reader.Read(wb, ConfigSheets), wb, ConfigSheets);
            reader.GetIntConfig(0, engName);
        });

        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void Config_sheet_without_three_columns_and_missing_lookups_are_refused()
    {
        var wb = Tpl.Build("Name");
        var reader = new ConfigReader();
        reader.Read(wb, ConfigSheets);
        Assert.Equal("属性【Other】不存在配置信息", Assert.Throws<EBizException>(() => reader.GetFieldConfig(0, "Other")).Message);
        Assert.Throws<EBizException>(() => reader.GetStringConfig(0, "Other"));

        // A fourth header cell makes Read refuse the sheet, even on a reader that read it
        // successfully before.
        wb.GetSheetAt(1).GetRow(0).CreateCell(3).SetCellValue("备注");
        var ex = Assert.Throws<EBizException>(() => reader.Read(wb, ConfigSheets));
        Assert.Equal("工作表:【配置】配置错误，应该是【中文名，英文名,值】三列", ex.Message);
    }
}
