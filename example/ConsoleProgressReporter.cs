/*
 * Host-side IExcelProgressReporter for the example; it prints each task id and percent to the
 * console.
 */
namespace BribeVik.Framework.Excel.Example;

/// <summary>
/// 宿主的进度接收者：打印每次上报。
/// </summary>
public class ConsoleProgressReporter : IExcelProgressReporter
{
    public void ReportProgress(Guid exportTaskId, int percent)
    {
        Console.WriteLine($"进度 {exportTaskId}: {percent}%");
    }
}
