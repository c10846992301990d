/*
 * Tests check three things: that an export reports progress percentages to a host receiver, that a
 * cancelled export calls its failure callback, and how the Conditions and DefaultFinishRemark
 * texts are derived. The test class registers itself as Instance.ServiceProvider in its
 * constructor. It hands out a Reporter that records every percent into a list, and each test
 * asserts against that list.
 */
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Excel.Dtos;

namespace BribeVik.Framework.Excel.Tests;

/// <summary>
/// 宿主的进度接收者经 Instance&lt;T&gt; 解析；同一类内的测试顺序执行，共用容器。
/// </summary>
public class ProgressTests : IServiceProvider
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this list starts empty in every test.
    /// </summary>
    private readonly List<int> _percents = new();
    private readonly Reporter _reporter;

    public ProgressTests()
    {
        _reporter = new Reporter(_percents);
        // Registering here makes GetService below the source from which the tests expect the
        // reporter to be resolved.
        Instance.ServiceProvider = this;
    }

    /// <summary>
    /// Any service type other than IExcelProgressReporter yields null.
    /// </summary>
    public object GetService(Type serviceType) => serviceType == typeof(IExcelProgressReporter) ? _reporter : null;

    private sealed class Reporter(List<int> percents) : IExcelProgressReporter
    {
        /// <summary>
        /// Keeps only the last task id passed in, which the first test compares with ExportTaskID.
        /// </summary>
        public Guid TaskId;
        public void ReportProgress(Guid exportTaskId, int percent)
        {
            TaskId = exportTaskId;
            percents.Add(percent);
        }
    }

    /// <summary>按页读取数据、每页调用 ReportPageWritten 的导出。</summary>
    private sealed class PagedExporter : Exporter
    {
        public override Task<List<BaseSheetRowDataDto>> GetExportDataAsync()
        {
            // With 250 rows and PageSize 100 this reports pages of 100, 100 and 50, which the
            // first test expects as 40, 80 and 100 percent. With 30 rows and PageSize 10 it
            // reports 10 per page.
            for (int i = 0; i < Rows.Count; i += PageSize)
                ReportPageWritten(Math.Min(PageSize, Rows.Count - i));
            return Task.FromResult(Rows);
        }
    }

    private static List<BaseSheetRowDataDto> Rows(int count) =>
        Enumerable.Range(0, count).Select(i => (BaseSheetRowDataDto)new Row { Name = "行" + i }).ToList();

    private static string Template() => Tpl.Save(Tpl.Build("Name", "Qty", "Price", "Date"));

    [Fact]
    public async Task Export_reports_strictly_rising_progress_to_host()
    {
        var taskId = Guid.NewGuid();
        string remark = null;
        var exporter = new PagedExporter
        {
            Template = Template(), Rows = Rows(250), PageSize = 100, ExportTaskID = taskId, TotalCount = 250,
            Exported = e => remark = e.DefaultFinishRemark,
        };

        await exporter.ExportAsync("{}");

        // 分页上报 40/80/100 之后，写入阶段的 40/80/100 不再重复上报
        Assert.Equal(new[] { 40, 80, 100 }, _percents);
        Assert.Equal(taskId, _reporter.TaskId);
        // The count in the remark comes from the 250 rows written.
        Assert.Equal("导出完成（共 250 行）", remark);
        // No ExportRange is set, so Conditions falls back to the all-data text.
        Assert.Equal("全部数据", exporter.Conditions);
    }

    [Fact]
    public async Task Export_without_task_id_reports_nothing_and_without_data_reports_100()
    {
        // No ExportTaskID is set here, so nothing may reach the list.
        await new Exporter { Template = Template(), Rows = Rows(150), TotalCount = 150 }.ExportAsync("{}");
        Assert.Empty(_percents);

        string remark = null;
        // Rows is left unset, so the single 100 and the no-data remark both come from this second
        // export.
        await new Exporter { Template = Template(), ExportTaskID = Guid.NewGuid(), TotalCount = 5, Exported = e => remark = e.DefaultFinishRemark }.ExportAsync("{}");
        Assert.Equal(new[] { 100 }, _percents);
        Assert.Equal("导出完成（无符合条件的数据）", remark);
    }

    [Fact]
    public async Task Cancelled_export_stops_after_a_page_and_calls_failure_callback()
    {
        Exception failure = null;
        var exporter = new PagedExporter
        {
            Template = Template(), Rows = Rows(30), PageSize = 10, ExportTaskID = Guid.NewGuid(), TotalCount = 30,
            ExportCancellationToken = new CancellationToken(true),
            ExportFailedCallback = ex => { failure = ex; return Task.CompletedTask; },
        };

        // The token is already cancelled, yet one page is still reported first, 10 of 30 rows
        // giving 33, and the export then throws.
        var thrown = await Assert.ThrowsAsync<OperationCanceledException>(() => exporter.ExportAsync("{}"));

        // The callback must receive the very exception that ExportAsync throws.
        Assert.Same(thrown, failure);
        Assert.Equal(new[] { 33 }, _percents);
    }

    [Theory]
    [InlineData(null, null, "全部数据")]
    [InlineData("PageSize", null, "第 3 页（每页 50 条）")]
    [InlineData("PageSize", "仅本月", "仅本月")]
    public void Conditions_follow_range_unless_given(string? range, string? given, string expected)
    {
        // With ExportRange "PageSize", PageIndex 3 and PageSize 50 build the default text, and an
        // explicit Conditions value overrides it.
        var exporter = new Exporter { ExportRange = range, PageIndex = 3, PageSize = 50 };
        if (given != null) exporter.Conditions = given;
        Assert.Equal(expected, exporter.Conditions);
    }

    [Fact]
    public void Finish_remark_without_written_rows_follows_total_count()
    {
        // Without TotalCount and without written rows, the remark has no count suffix.
        Assert.Equal("导出完成", new Exporter().DefaultFinishRemark);
        Assert.Equal("导出完成（共 8 行）", new Exporter { TotalCount = 8 }.DefaultFinishRemark);
    }
}
