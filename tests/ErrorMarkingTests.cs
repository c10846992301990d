/*
 * Tests UpdloadErrorInfoAsync, which takes an uploaded workbook from the store and writes each
 * error into the error column of its row. It also fills the erroneous cells yellow, grows row
 * heights and saves the result as a new stored file.
 */
using BribeVik.Framework.Excel.Files;
using BribeVik.Framework.Excel.Files.Dtos;
using NPOI.SS.UserModel;
using Newtonsoft.Json;

namespace BribeVik.Framework.Excel.Tests;

public class ErrorMarkingTests
{
    private static ExcelImportsError Error(int row, int column, string info, int sheet = 0) =>
        new() { SheetIndex = sheet, RowIndex = row, ColumnIndex = column, ErrorInfo = info };

    [Fact]
    public async Task Upload_errors_are_marked_and_saved_as_new_file()
    {
        var template = Tpl.Build("Name", "Qty");
        // The template hides the error column; the marked upload must still show it.
        template.GetSheetAt(0).SetColumnHidden(2, true);
        var upload = Tpl.Build("Name", "Qty");
        for (int r = 2; r <= 4; r++)
        {
            var row = upload.GetSheetAt(0).CreateRow(r);
            row.CreateCell(0).SetCellValue("名" + r);
            row.CreateCell(1).SetCellValue(r);
        }
        var uploadInfo = Tpl.Upload(upload);
        // Row 2 has two errors and row 3 one long error. The sheet-5 error matches no sheet, so
        // row 4 is left unmarked.
        var errors = new List<ExcelImportsError>
        {
            Error(2, 0, "名称必填"),
            Error(2, 1, "数量错误"),
            Error(3, 1, new string('x', 120)),
            Error(4, 0, "别的工作表", sheet: 5),
        };
        var exporter = new Exporter { Template = Tpl.Save(template) };

        var json = await exporter.UpdloadErrorInfoAsync(uploadInfo, errors);

        var saved = JsonConvert.DeserializeObject<FileInfoDto>(json);
        Assert.NotEqual(JsonConvert.DeserializeObject<FileInfoDto>(uploadInfo).FileID, saved.FileID);
        Assert.Equal("upload.xlsx", saved.OrgName);
        var sheet = Tpl.Open(await ExcelFileStore.Current.ReadAsync(saved)).GetSheetAt(0);
        Assert.False(sheet.IsColumnHidden(2));
        // Messages for one row are joined in order with a semicolon and a new line.
        Assert.Equal("名称必填;" + Environment.NewLine + "数量错误", sheet.GetRow(2).GetCell(2).StringCellValue);
        Assert.Equal("", sheet.GetRow(4).GetCell(2).StringCellValue);
        bool Yellow(int r, int c) => sheet.GetRow(r).GetCell(c).CellStyle.FillForegroundColor == IndexedColors.Yellow.Index;
        Assert.Equal(new[] { true, true, false, true, false, false }, new[] { Yellow(2, 0), Yellow(2, 1), Yellow(3, 0), Yellow(3, 1), Yellow(4, 0), Yellow(4, 1) });
        // 每条错误按 56 个宽度单位一行、每行 14 磅；行高只增不减
        Assert.Equal(new[] { 28f, 42f, 15f }, new[] { 2, 3, 4 }.Select(r => sheet.GetRow(r).HeightInPoints));
        Assert.Equal("名3", sheet.GetRow(3).GetCell(0).StringCellValue);
    }

    [Fact]
    public async Task Null_upload_is_refused()
    {
        var exporter = new Exporter { Template = Tpl.Save(Tpl.Build("Name")) };
        // The JSON literal null deserializes to no FileInfoDto, which is refused.
        var ex = await Assert.ThrowsAsync<EBizException>(() => exporter.UpdloadErrorInfoAsync("null", new()));
        Assert.Equal("上传的文件为空", ex.Message);
    }
}
