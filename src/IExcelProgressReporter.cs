namespace BribeVik.Framework.Excel;

/// <summary>
/// 导出进度上报，由宿主实现并注册。
/// </summary>
public interface IExcelProgressReporter
{
    /// <summary>上报导出任务的进度百分比（0~100）.</summary>
    void ReportProgress(Guid exportTaskId, int percent);
}
