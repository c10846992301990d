/*
 * Fills an Excel template with data and also marks import errors in a previously saved workbook.
 * ExportAsync opens the template, reads sheet settings through ConfigReader and gets rows from
 * GetExportDataAsync. For .xlsx templates it can swap in a streaming workbook built by
 * TemplateStreamingFactory, keeping the template as a skeleton. It then writes each configured
 * sheet's rows by reflection, serializes the result and, when IsExport is true, saves it through
 * ExcelFileStore. UpdloadErrorInfoAsync reopens a stored file, fills an error column and colours
 * faulty cells. Derived classes supply template, file name, sheet indices and data, and hook in
 * through the virtual After* methods; shared counters drive progress reports.
 */
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Excel.Dtos;
using BribeVik.Framework.Excel.Files;
using BribeVik.Framework.Excel.Files.Dtos;
using BribeVik.Framework.Json;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using System.Reflection;

namespace BribeVik.Framework.Excel
{
    /// <summary>
    /// Excel导出基类
    /// 基于配置，执行导出导出动作
    /// </summary>
    public abstract class BaseExportExcel : IBaseExportExcel, ITransientDependency, IDisposable
    {
        /// <summary>
        /// Cache key under which GetDataRowStyle keeps its single thin-border style in
        /// _templateStyleDictionary; no other key is stored there by this class.
        /// </summary>
        private const string DataRowStyleKey = "__DataRowStyle__";

        private readonly Dictionary<string, ICellStyle> _templateStyleDictionary = new Dictionary<string, ICellStyle>();
        /// <summary>
        /// Per sheet index, the row that ApplyDataRowBorder last styled. Only that one row is
        /// remembered, so writes that come back to an earlier row style it again.
        /// </summary>
        private readonly Dictionary<int, int> _borderedRowDictionary = new Dictionary<int, int>();

        /// <summary>全部数据模式下的分页读取页码（从 1 起）。</summary>
        public int PageIndex { get; set; } = 1;
        /// <summary>全部数据模式下每页读取条数。</summary>
        public int PageSize { get; set; } = 20;
        /// <summary>异步导出任务的取消令牌（可选）。</summary>
        public CancellationToken ExportCancellationToken { get; set; } = CancellationToken.None;

        /// <summary>抽象方法 - 获取文件路径.</summary>
        public abstract string GetTempletPath();
        /// <summary>
        /// 获取导出文件名.
        /// </summary>
        /// <returns></returns>
        public abstract string GetFileName();

        /// <summary>
        /// 是否导出
        /// 存在部分需求不需要导出未报错文件
        /// </summary>
        public abstract bool IsExport { get;}
        /// <summary>
        /// 导出工作簿索引.
        /// </summary>
        /// <returns></returns>
        public abstract List<int> GetSheetConfigIndex();
        /// <summary>
        /// 导出条件.
        /// </summary>
        public string ExportInfo { get; set; }
        /// <summary>
        /// 导出导出模式（如 PageSize 表示按当前页导出）。
        /// </summary>
        public string ExportRange { get; set; }
        /// <summary>
        /// 是否按分页导出（用于进度报告）。
        /// 当 ExportRange 为 PageSize 且 PageSize 大于 0 时为 true。
        /// </summary>
        public bool IsPageRange => string.Equals(ExportRange, "PageSize", StringComparison.OrdinalIgnoreCase) && PageSize > 0;
        /// <summary>
        /// 导出工作簿
        /// </summary>
        public IWorkbook Workbook { get; set; }
        /// <summary>
        /// 导出配置.
        /// </summary>
        public ConfigReader ConfigReader { get; set; }
        /// <summary>
        /// 导出配置.
        /// </summary>
        public List<SheetConfigDto> Configs { get; set; }
        /// <summary>
        /// 导出文件.
        /// </summary>
        public FileInfoDto FileInfo { get; set; }

        /// <summary>导出导出用的导出数据.</summary>
        public List<BaseSheetRowDataDto> Data;

        /// <summary>
        /// 是否启用 SXSSF 流式工作簿导出（仅对 .xlsx 模板生效）。
        /// 默认开启；模板为 .xls（HSSFWorkbook）时自动回退为整本行缓存。
        /// </summary>
        public virtual bool UseStreamingExport => true;

        /// <summary>
        /// SXSSF 行访问窗口大小（仅在 <see cref="UseStreamingExport"/> 为 true 时生效）。
        /// 默认 100 行；超出窗口后旧行刷新到临时文件，内存恒定。
        /// </summary>
        public virtual int RowAccessWindowSize => SXSSFWorkbook.DEFAULT_WINDOW_SIZE;

        /// <summary>
        /// 骨架工作簿：保留数据行之外的全部内容（标题 / 标题样式 / 模板列名 / 下拉公式 /
        /// 列宽）。仅流式导出时存在。
        /// </summary>
        private XSSFWorkbook _skeletonWorkbook;

        /// <summary>
        /// 骨架工作簿（未使用流式导出时返回 <see cref="Workbook"/> 本身）。
        /// </summary>
        private IWorkbook TemplateManipulationWorkbook => _skeletonWorkbook ?? Workbook;

        /// <summary>
        /// 导出条件描述（显式给出）。
        /// </summary>
        private string _conditions;

        /// <summary>
        /// 导出条件描述（用于进度展示）。
        /// 全部数据导出未显式给出时显示「全部数据」；
        /// 按当前页（ExportRange=PageSize）未给出时显示「第 N 页（每页 M 条）」。
        /// </summary>
        public string Conditions
        {
            // An explicit value always wins. Otherwise, with ExportRange "pagesize" (case
            // ignored), PageIndex 3 and PageSize 50, the text is "第 3 页（每页 50 条）"; a PageSize of 0
            // falls back to "全部数据".
            get
            {
                if (!string.IsNullOrWhiteSpace(_conditions)) return _conditions;
                if (!IsPageRange)
                    return "全部数据";
                return $"第 {PageIndex} 页（每页 {PageSize} 条）";
            }
            set => _conditions = value;
        }

        /// <summary>导出总条数（来自请求 TotalCount）。</summary>
        public int? TotalCount { get; set; }

        /// <summary>
        /// 导出完成时的默认说明（按已写入行数或总条数）。
        /// </summary>
        protected string DefaultFinishRemark
        {
            // Sampled row counts take precedence over TotalCount. For example, one
            // ReportProgress(0) call yields the no-data text even if TotalCount is 500; a null or
            // non-positive TotalCount with no sample gives the bare text.
            get
            {
                if (_writtenRowsSampled)
                {
                    if (_writtenRows <= 0)
                        return "导出完成（无符合条件的数据）";
                    return $"导出完成（共 {_writtenRows} 行）";
                }
                if (TotalCount is not > 0)
                    return "导出完成";
                return $"导出完成（共 {TotalCount} 行）";
            }
        }

        /// <summary>
        /// 已报告的已写入行数上限（0 表示未知）。
        /// </summary>
        private long _writtenRows;

        /// <summary>是否已经记录过写入行数。</summary>
        private bool _writtenRowsSampled;

        /// <summary>当前导出任务累计写出的数据行数（WriteSheetData 阶段），用于持续产出进度。</summary>
        private long _rowWriteCount;
        /// <summary>当前这一页累计导出的行数（PageSize 模式用于进度计算）。</summary>
        private long _pageWrittenRows;

        /// <summary>最近上报的进度值（避免重复上报相同或更低的进度）。</summary>
        private int? _lastReportedProgress;

        /// <summary>导出失败回调.</summary>
        public Func<System.Exception, System.Threading.Tasks.Task> ExportFailedCallback { get; set; }

        /// <summary>是否在后台运行任务.</summary>
        public bool RunInBackground { get; set; }
        /// <summary>后台任务ID.</summary>
        public Guid BackgroundTaskID { get; set; }

        /// <summary>导出任务类型.</summary>
        public virtual int AsyncTaskType => 0;
        /// <summary>当前导出任务ID（同步路径默认 Empty）。</summary>
        public Guid ExportTaskID { get; set; }
        /// <summary>调用方业务单元 ID.</summary>
        public Guid? BUID { get; set; }

        /// <summary>进度刷新服务（懒加载注入）。</summary>
        private IExcelProgressReporter _progressSvc;
        /// <summary>
        /// Resolved on first use and then reused, so the reporter is only looked up once a report
        /// is actually sent.
        /// </summary>
        private IExcelProgressReporter ProgressSvc => _progressSvc ?? (_progressSvc = Instance<IExcelProgressReporter>.Value);

        /// <summary>
        /// 业务导出代码在「每写完一页」时调用：累计已写行数，
        /// 并在 ExportTaskID 非空 + TotalCount 已知时按比例 ReportProgress。
        /// 同步路径 ExportTaskID 为空时不产出进度（避免误用）。
        /// </summary>
        protected void ReportPageWritten(int pageRowCount)
        {
            // The sum accumulates over every call on this instance. In page mode the method
            // returns early, so it neither reports a percentage nor checks for cancellation.
            _pageWrittenRows += pageRowCount;
            // ExportRange=PageSize 表示只导出当前页：只记录已写行数，不按全表比例上报进度。
            if (IsPageRange)
            {
                // Max keeps the count monotonic, so a smaller later value never lowers the figure
                // shown by DefaultFinishRemark.
                _writtenRows = Math.Max(_writtenRows, _pageWrittenRows);
                _writtenRowsSampled = true;
                return;
            }
            // The cumulative total is passed, not the page size. For example, pages of 200, 200
            // and 50 report 200, 400 and 450.
            ReportProgress(_pageWrittenRows);
            // 每页导出前检查取消（页间检查足够，兼顾大页的行级）
            ThrowIfExportCancelled();
        }

        /// <summary>
        /// 如果导出任务被取消则抛出 OperationCanceledException。
        /// 用于在每页/每 500 行的检查点调用。
        /// </summary>
        protected void ThrowIfExportCancelled()
        {
            // Only the token assigned to ExportCancellationToken is consulted; the default None
            // token never cancels.
            if (ExportCancellationToken.IsCancellationRequested)
                throw new OperationCanceledException(ExportCancellationToken);
        }

        /// <summary>
        /// 进度上报：仅在 ExportTaskID 非空（即异步导出场景）时才真上报。
        /// 这样导出代码可以在通用流程中调用本方法而不影响同步导出（同步路径 ExportTaskID=Empty 直接 noop）。
        /// 监控失败不影响业务（吞异常）。
        /// </summary>
        protected void ReportProgress(long writtenRows)
        {
            // The row count is recorded before the guards below, so DefaultFinishRemark has a
            // figure even for synchronous exports that never report a percentage.
            _writtenRows = Math.Max(_writtenRows, writtenRows);
            _writtenRowsSampled = true;
            // TotalCount 未知时无法计算进度
            if (TotalCount is not > 0 || ExportTaskID == Guid.Empty) return;
            // The multiplication is done in long before dividing. With TotalCount 250 and 100 rows
            // written, the result is 40; if rows exceed the total, the value is clamped to 100.
            int percent = (int)Math.Min(100, writtenRows * 100 / TotalCount.Value);
            // Only strictly rising percentages are sent. A second 40 after 40, or a 35 after 40,
            // is dropped.
            if (_lastReportedProgress.HasValue && percent <= _lastReportedProgress.Value) return;
            _lastReportedProgress = percent;
            // Reporter failures are swallowed, so progress monitoring can never abort the export.
            try { ProgressSvc.ReportProgress(ExportTaskID, percent); }
            catch { }
        }

        /// <summary>导出入口.</summary>
        public virtual async Task<StreamResult> ExportAsync(string exportInfo)
        {
            try
            {
                // An empty string is rejected with the same ArgumentNullException as null.
                if (string.IsNullOrEmpty(exportInfo))
                {
                    throw new ArgumentNullException("exportInfo");
                }
                ExportInfo = exportInfo;

                // Validation runs before the template file is opened, so an invalid request fails
                // without touching the file system.
                await CheckExportInfoAsync();

                // The template stream is disposed only when the method exits, after the workbook
                // built from it has been written.
                await using FileStream fStream = new FileStream(this.GetTempletPath(), FileMode.Open, FileAccess.Read);
                Workbook = WorkbookFactory.Create(fStream);
                string fileName = this.GetFileName();

                // Data is fetched before the sheet settings are read, so GetExportDataAsync cannot
                // rely on Configs or ConfigReader from this call.
                Data = await GetExportDataAsync();

                // Configs are read from the template workbook before any streaming swap, so
                // ConfigReader always reflects the template's own settings.
                List<int> configIndexs = this.GetSheetConfigIndex();
                this.ConfigReader = new ConfigReader();
                this.Configs = this.ConfigReader.Read(this.Workbook, configIndexs);

                // ---------- 流式导出：模板骨架留内存，数据行由 SXSSF 边写边刷盘 ----------
                if (UseStreamingExport && Workbook is XSSFWorkbook templateWorkbook)
                {
                    // 每个数据 sheet 取最小的首数据行作为写入起点
                    var dataStarts = new Dictionary<int, int>();
                    // For configs sharing a data sheet, the smallest first data row is kept. For
                    // example, configs on sheet 0 starting at rows 5 and 3 give dataStarts[0] = 3.
                    foreach (var configIndex in configIndexs)
                    {
                        var dataSheetIndex = this.ConfigReader.GetIntConfig(configIndex, ImportConst.SheetDataIndex);
                        var firstDataRow = this.ConfigReader.GetIntConfig(configIndex, ImportConst.FirstDataRowIndex);
                        if (!dataStarts.TryGetValue(dataSheetIndex, out var prev) || prev > firstDataRow)
                            dataStarts[dataSheetIndex] = firstDataRow;
                    }

                    // From here on, Workbook is the streaming workbook used for data rows. The
                    // original template is kept in _skeletonWorkbook, which
                    // TemplateManipulationWorkbook returns for header and dropdown edits.
                    Workbook = TemplateStreamingFactory.Build(templateWorkbook, out _skeletonWorkbook,
                        RowAccessWindowSize, dataStarts);
                }

                // The hook runs after the swap, so header and validation helpers it calls act on
                // the skeleton workbook rather than on the streaming one.
                await AfterReadConfigsAsync();

                //按数据格式写入
                foreach (var configIndex in configIndexs)
                {
                    // Sheets are written in the order GetSheetConfigIndex returned them.
                    // _rowWriteCount keeps counting across sheets, so progress is cumulative over
                    // the whole export.
                    this.WriteSheetData(configIndex);
                }

                await AfterWriteAllDataAsync();

                // 进度保证：Data 为空（无数据模式）时 WriteSheetData 没有上报过进度，此处追上报 100%。
                if (!_writtenRowsSampled && ExportTaskID != Guid.Empty && TotalCount > 0)
                {
                    _writtenRowsSampled = true;
                    try { ProgressSvc.ReportProgress(ExportTaskID, 100); }
                    catch { }
                }

                using MemoryStream ms = new MemoryStream();

                // 写出前统一修正字体 Charset
                FixFontCharsets(Workbook);
                // Writing goes into memory, so the whole file is held as one byte array before any
                // saving.
                Workbook.Write(ms);

                // The returned array may be the stream's own buffer; it stays valid after the
                // stream is disposed on the next line.
                byte[] result = ReadStreamBuffer(ms);
                ms.Dispose();

                // The extension includes the dot, e.g. "report.xlsx" gives ".xlsx"; a name without
                // an extension gives an empty string.
                string extentionsName = Path.GetExtension(fileName);

                // 需要上传文件
                if (IsExport)
                {
                    FileInfoDto fileInfo = new FileInfoDto
                    {
                        FileID = Guid.Empty,
                        FileName = fileName,
                        OrgName = fileName,
                        ExtentionName = extentionsName,
                    };

                    await this.UploadFileToServerAsync(result, fileInfo);
                }

                // 导出结束把当前导出数据等等给业务类，让业务类进行自定义业务操作
                await this.AfterExportAsync();

                // The same bytes are returned whether or not they were saved.
                return new StreamResult(result, extentionsName, fileName);
            }
            catch (Exception ex)
            {
                // Callback failures are swallowed so that the bare throw below rethrows the
                // original exception with its stack intact.
                if (this.ExportFailedCallback is not null)
                {
                    try { await this.ExportFailedCallback(ex); }
                    catch { }
                }
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, so Workbook and Data are null once
                // ExportAsync returns or throws.
                this.Dispose();
            }
        }

        /// <summary>
        /// 根据工作簿中各 条数据设置的错误信息，设置错误底色和错误信息
        /// 将合并后的错误写入Excle
        /// 将 工作簿 转为字节保存到文件存储中.
        /// </summary>
        /// <param name="uploadInfo">上传文件信息（FileInfoDto JSON）</param>
        /// <param name="resultDetails">需要 标记错误的 数据ColNumber、RowNumber、ErrorInfo</param>
        /// <returns>保存后文件信息的 JSON</returns>
        public virtual async Task<string> UpdloadErrorInfoAsync(string uploadInfo, List<ExcelImportsError> resultDetails)
        {
            string fileServerInfo = string.Empty;
            // The template is opened here only to read sheet settings; the errors are written into
            // the stored workbook loaded below.
            await using var file = new FileStream(this.GetTempletPath(), FileMode.Open, FileAccess.Read);
            Workbook = WorkbookFactory.Create(file);
            var configIndexs = this.GetSheetConfigIndex();
            this.ConfigReader = new ConfigReader();
            this.Configs = this.ConfigReader.Read(Workbook, configIndexs);

            // No streaming swap happens on this path, so hooks and helpers act directly on the
            // template workbook.
            await AfterReadConfigsAsync();

            // The JSON must describe a stored file; a JSON "null" deserializes to null and is
            // rejected.
            FileInfoDto fileInfo = JsonConvert.DeserializeObject<FileInfoDto>(uploadInfo);

            if (fileInfo == null)
            {
                throw new EBizException("上传的文件为空");
            }
            // The stored bytes are loaded into a separate workbook, which is the one that gets
            // marked and saved again.
            var bytes = await ExcelFileStore.Current.ReadAsync(fileInfo);
            using (var stream = new MemoryStream(bytes))
            {
                var errorWorkbook = WorkbookFactory.Create(stream);

                // Each distinct sheet index is processed once even when several configs point at
                // it. The same index is also used as the ConfigReader key inside WriteSheetError.
                foreach (var sheetIndex in Configs.Select(s => s.SheetIndex).Distinct())
                {
                    WriteSheetError(resultDetails, sheetIndex, errorWorkbook);
                }
                // The marked workbook is saved under the name taken from fileInfo, and the
                // returned JSON describes the newly stored file.
                fileServerInfo = await this.UploadFileToServerAsync(errorWorkbook, fileInfo);

                stream.Flush();
                stream.Close();
                stream.Dispose();
            }

            return fileServerInfo;
        }

        /// <summary>
        /// 上传文件到服务端.
        /// </summary>
        /// <param name="errorWorkbook">The error workbook.</param>
        /// <param name="fileInfo">The file information.</param>
        /// <returns></returns>
        public virtual async Task<string> UploadFileToServerAsync(IWorkbook errorWorkbook, FileInfoDto fileInfo)
        {
            // Serializing first also fixes font charsets, so both upload overloads store the same
            // kind of bytes.
            var workbookBytes = SerializeWorkbook(errorWorkbook);
            return await this.UploadFileToServerAsync(workbookBytes, fileInfo);
        }

        /// <summary>
        /// 工作簿 →  字节。
        /// 写出前凡 FontCharset=0 的字体统一置 134（简体中文）。
        /// </summary>
        private static byte[] SerializeWorkbook(IWorkbook workbook)
        {
            using MemoryStream ms = new MemoryStream();
            // The charset change modifies the workbook object itself, not just the written bytes.
            FixFontCharsets(workbook);
            workbook.Write(ms);
            return ReadStreamBuffer(ms);
        }

        private static void FixFontCharsets(IWorkbook workbook)
        {
            // Streaming workbooks are handled through their underlying XSSF workbook. Any other
            // kind, such as an .xls workbook, is returned unchanged.
            XSSFWorkbook xssfBook = workbook as XSSFWorkbook
                ?? (workbook as SXSSFWorkbook)?.XssfWorkbook;
            if (xssfBook == null) return;

            // Fonts are visited by index up to NumberOfFonts, so fonts added by styles earlier in
            // the export are covered too.
            for (short i = 0; i < xssfBook.NumberOfFonts; i++)
            {
                if (xssfBook.GetFontAt(i) is not XSSFFont font) continue;
                CT_Font ct = font.GetCTFont();
                // Fonts with no charset element are skipped; only an explicit value of 0 is
                // replaced, and other charsets are kept.
                if (ct.sizeOfCharsetArray() <= 0) continue;
                var cs = ct.GetCharsetArray(0);
                if (cs.val == 0)
                    cs.val = FontCharset.GB2312.Value;
            }
        }

        /// <summary>
        /// 读取 <paramref name="ms"/> 缓冲区为字节；缓冲区恰好为全部内容时直接返回内部数组，避免二次拷贝。
        /// </summary>
        private static byte[] ReadStreamBuffer(MemoryStream ms)
        {
            // TryGetBuffer succeeds for streams created with the default constructor, as in both
            // callers here.
            if (!ms.TryGetBuffer(out ArraySegment<byte> buffer) || buffer.Array is null)
                throw new InvalidOperationException("工作簿流不可暴露内部缓冲，无法序列化为字节。");

            // The internal array is usually larger than the written length. For example, with
            // capacity 8192 and 5000 bytes written, a 5000-byte copy is made.
            if (buffer.Offset == 0 && buffer.Array.Length == buffer.Count)
                return buffer.Array;

            byte[] copy = new byte[buffer.Count];
            Buffer.BlockCopy(buffer.Array, buffer.Offset, copy, 0, buffer.Count);
            return copy;
        }

        /// <summary>
        /// 工作簿字节 →  通过 <see cref="ExcelFileStore"/> 保存，返回保存后文件信息的 JSON。
        /// </summary>
        /// <remarks>调用方通过 <see cref="FileInfo"/> 取回落盘后的最终文件信息。</remarks>
        public virtual async Task<string> UploadFileToServerAsync(byte[] workbookBytes, FileInfoDto fileInfo)
        {
            // The name is taken from OrgName first, then FileName, then GetFileName.
            string nameWithExt = fileInfo.OrgName;
            if (string.IsNullOrWhiteSpace(nameWithExt))
                nameWithExt = fileInfo.FileName;
            if (string.IsNullOrWhiteSpace(nameWithExt))
                nameWithExt = GetFileName();
            FileInfoDto result = await ExcelFileStore.Current.SaveAsync(workbookBytes, nameWithExt);
            // FileInfo is overwritten with whatever the store returns, so callers read the final
            // stored name and id from it.
            FileInfo = result;
            return result.ToJsonString(false);
        }

        /// <summary>根据配置把错误写入Execl</summary>
        private void WriteSheetError(List<ExcelImportsError> resultDetails, int sheetIndex, IWorkbook errorWorkbook)
        {
            //配置首数据行为 Excel 绝对行号
            int firstDataRowIndex = this.ConfigReader.GetIntConfig(sheetIndex, ImportConst.FirstDataRowIndex);
            // Both values are looked up with the sheet index as the config index, so the config
            // order must match sheet order for this lookup to find the right entry.
            int errorColumnIndex = this.ConfigReader.GetIntConfig(sheetIndex, ImportConst.ErrorCoumnIndex);

            var sheet = errorWorkbook.GetSheetAt(sheetIndex);
            // The error column is unhidden even when there are no data rows and the method returns
            // right after.
            sheet.SetColumnHidden(errorColumnIndex, false);
            int lastRowNum = sheet.LastRowNum;
            if (firstDataRowIndex > lastRowNum) return;
            // The header row is the row just above the first data row. LastCellNum is one past its
            // last cell, so the <= loop below visits one extra column; header cells A..E give
            // columns 0..5.
            short lastColumnIndex = sheet.GetRow(firstDataRowIndex - 1).LastCellNum;
            // Width is given in 1/256 of a character, so this is about 60 characters wide.
            sheet.SetColumnWidth(errorColumnIndex, 256 * 60);

            //设置错误信息样式
            ICellStyle errorInfoStyle = errorWorkbook.CreateCellStyle();
            // One red, bold, wrapped error style is shared by every error-column cell of this
            // sheet; it is created once per call.
            IFont errorInfoFont = errorWorkbook.CreateFont();
            errorInfoFont.Color = (short)FontColor.Red;
            errorInfoFont.IsBold = true;
            errorInfoStyle.SetFont(errorInfoFont);
            errorInfoStyle.WrapText = true;
            errorInfoStyle.VerticalAlignment = VerticalAlignment.Top;
            errorInfoStyle.Alignment = HorizontalAlignment.Left;
            SetThinBorder(errorInfoStyle);

            // 单元格样式按 (baseStyleIndex, isError) 缓存：相同模板样式的单元格复用同一份 ICellStyle，
            // 把样式对象数从 单元格数 降到 模板样式数 × 2（正常/错误），控制导出器样式占用内存。
            var normalStyleCache = new Dictionary<short, ICellStyle>();
            var errorStyleCache = new Dictionary<short, ICellStyle>();

            // Columns form the outer loop so that AfterWriteColumnError fires once a column has
            // been processed for all rows.
            for (int columnIndex = 0; columnIndex <= lastColumnIndex; columnIndex++)
            {
                for (int rowIndex = firstDataRowIndex; rowIndex <= lastRowNum; rowIndex++)
                {
                    var row = sheet.GetRow(rowIndex);
                    if (row == null) continue;
                    if (columnIndex == errorColumnIndex)
                    {
                        //处理错误信息   合并后 
                        var infoList = resultDetails.FindAll(f => f.RowIndex == rowIndex && f.SheetIndex == sheetIndex);
                        var errorCell = row.GetCell(errorColumnIndex) ?? row.CreateCell(errorColumnIndex);

                        // Rows without errors get an empty string, which clears any old text in
                        // the error column. Several messages are joined with a semicolon and a
                        // line break.
                        var joinErrors = infoList.Count > 0 ? string.Join(ImportConst.Semicolon + Environment.NewLine, infoList.Select(s => s.ErrorInfo)) : string.Empty;
                        errorCell.SetCellValue(joinErrors);
                        errorCell.CellStyle = errorInfoStyle;

                        //把单元格中的错误信息条数设置为单元格行高
                        int lineCount = 0;
                        // Characters above code 255 count as two units, with 56 units per line.
                        // For example, 30 Chinese characters give 60 units and 2 lines, while a
                        // 10-character ASCII message gives 1 line.
                        foreach (var errorinfo in infoList.Select(s => s.ErrorInfo))
                        {
                            var width = errorinfo.Sum(c => c > 255 ? 2 : 1);
                            lineCount += Math.Max(1, (int)Math.Ceiling(width / 56d));
                        }
                        if (lineCount == 0) lineCount = 1;
                        // Each line gets 14 points, capped at 200. Three lines give 42 points;
                        // fifteen lines would give 210, capped to 200.
                        var rowHeight = Math.Min(lineCount * 14f, 200f);

                        // Row height only grows, so taller template rows keep their height.
                        if (row.HeightInPoints < rowHeight)
                        {
                            row.HeightInPoints = rowHeight;
                        }
                    }
                    else
                    {
                        var cell = row.GetCell(columnIndex) ?? row.CreateCell(columnIndex);

                        // A cell is marked only when an error names this exact sheet, row and
                        // column. Row-level errors without a matching column only appear in the
                        // error column.
                        bool existCellError = resultDetails.Any(f => f.SheetIndex == sheetIndex && f.RowIndex == rowIndex && f.ColumnIndex == columnIndex);
                        //设置存在错误单元格为特定样式
                        if (existCellError)
                        {
                            // The style is cached by the cell's original style index, so cells
                            // sharing a template style share one yellow clone.
                            cell.CellStyle = GetCachedStyle(errorStyleCache, cell.CellStyle, errorWorkbook, isError: true);
                            // The hook fires once per marked cell, after its style has been set.
                            AfterWriteCellError(resultDetails, sheetIndex, columnIndex, rowIndex, errorWorkbook);
                        }
                        //设置为正常单元格
                        else
                        {
                            cell.CellStyle = GetCachedStyle(normalStyleCache, cell.CellStyle, errorWorkbook, isError: false);
                        }
                    }
                }

                AfterWriteColumnError(resultDetails, sheetIndex, columnIndex, errorWorkbook);
            }
            AfterWriteSheetError(resultDetails, sheetIndex, errorWorkbook);
        }

        /// <summary>
        /// 按模板样式索引缓存报错样式，避免逐单元格 CreateCellStyle 造成的内存与样式表膨胀。
        /// </summary>
        private static ICellStyle GetCachedStyle(Dictionary<short, ICellStyle> cache, ICellStyle baseStyle, IWorkbook workbook, bool isError)
        {
            // The cache is keyed on the base style's index. Since each cache is created per sheet
            // in WriteSheetError, clones are shared only within one sheet.
            short key = baseStyle.Index;
            if (!cache.TryGetValue(key, out ICellStyle style))
            {
                style = workbook.CreateCellStyle();
                // Cloning keeps the base style's font, format and alignment; only fill and borders
                // are changed below.
                style.CloneStyleFrom(baseStyle);
                if (isError)
                    SetErrorStyle(style);
                else
                    SetThinBorder(style);
                cache[key] = style;
            }
            return style;
        }

        private static void SetErrorStyle(ICellStyle templateStyle)
        {
            // The error colour is a solid yellow foreground fill, with thin borders added on top.
            templateStyle.FillForegroundColor = IndexedColors.Yellow.Index;
            templateStyle.FillPattern = FillPattern.SolidForeground;
            SetThinBorder(templateStyle);
        }

        private static void SetThinBorder(ICellStyle templateStyle)
        {
            templateStyle.BorderTop = BorderStyle.Thin;
            templateStyle.BorderBottom = BorderStyle.Thin;
            templateStyle.BorderLeft = BorderStyle.Thin;
            templateStyle.BorderRight = BorderStyle.Thin;
        }

        /// <summary>
        /// 单元格标记错误后的扩展点.
        /// </summary>
        public virtual void AfterWriteCellError(List<ExcelImportsError> resultDetails, int sheetIndex, int columnIndex, int rowIndex, IWorkbook errorWorkbook)
        {
        }

        /// <summary>
        /// 导出报错Excel需要的列.
        /// </summary>
        /// <param name="resultDetails">The result details.</param>
        /// <param name="sheetIndex">Index of the sheet.</param>
        /// <param name="columnIndex">Index of the column.</param>
        /// <param name="errorWorkbook">The error workbook.</param>
        public virtual void AfterWriteColumnError(List<ExcelImportsError> resultDetails, int sheetIndex, int columnIndex, IWorkbook errorWorkbook)
        {
        }

        /// <summary>
        /// 导出报错Excel需要的行.
        /// </summary>
        public virtual void AfterWriteSheetError(List<ExcelImportsError> resultDetails, int sheetIndex, IWorkbook errorWorkbook)
        {
        }

        /// <summary>
        /// Returns public properties except those declared directly on BaseSheetRowDataDto.
        /// Properties from intermediate base classes between it and the DTO are kept.
        /// </summary>
        static internal List<PropertyInfo> GetDataWriteProperties(Type type)
        {
            List<PropertyInfo> typeProperties = type.GetProperties().ToList();
            return typeProperties.FindAll(f => f.DeclaringType != null && f.DeclaringType != typeof(BaseSheetRowDataDto));
        }

        /// <summary>根据配置格式的数据写入模板</summary>
        private void WriteSheetData(int configIndex)
        {
            // The config's SheetDataIndex picks the target sheet. When streaming, GetSheetAt
            // returns the streaming sheet, not the template one.
            var sheetDataIndex = this.ConfigReader.GetIntConfig(configIndex, ImportConst.SheetDataIndex);
            var dataSheet = Workbook.GetSheetAt(sheetDataIndex);
            if (dataSheet == null)
            {
                throw new EBizException("未获取到数据工作簿");
            }

            var firstDataRowIndex = this.ConfigReader.GetIntConfig(configIndex, ImportConst.FirstDataRowIndex);
            //获取数据类
            var type = Type.GetType(this.ConfigReader.GetStringConfig(configIndex, ImportConst.DtoClassName));
            if (type == null)
            {
                throw new ArgumentNullException("dtoClassName");
            }
            List<PropertyInfo> propertyInfos = GetDataWriteProperties(type);
            // Rows are selected by SheetIndex and written in Data order. Two configs for the same
            // sheet would each write the same rows starting from their own first row.
            var dataList = Data.FindAll(f => f.SheetIndex == sheetDataIndex);
            for (int row = 0; row < dataList.Count; row++)
            {
                var item = dataList[row];
                WriteRowData(item, row, propertyInfos, dataSheet, firstDataRowIndex);
                // With 1,050 rows, progress is reported at 100, 200 … 1000, and cancellation is
                // checked at 500 and 1000. The last report, 1050, comes after the loop.
                _rowWriteCount++;
                // 每 100 行产出一次进度（前端进度条持续跳动，避免大批量导出 1~2 秒内仅看到 0% 和 100%）
                if (_rowWriteCount % 100 == 0)
                    ReportProgress(_rowWriteCount);
                // 每 500 行检查取消（避免无分页超大导出长时间无法取消）
                if (_rowWriteCount % 500 == 0)
                    ThrowIfExportCancelled();
            }

            // 写完当前 sheet 后上报一次累计进度
            if (dataList.Count > 0)
                ReportProgress(_rowWriteCount);

            AfterWriteSheetData(configIndex);
        }

        private void WriteRowData(BaseSheetRowDataDto item, int row, List<PropertyInfo> propertyInfos, ISheet dataSheet, int firstDataRowIndex)
        {
            // firstDataRowIndex 为 Excel 绝对行号，数据从该行起（不再 +1）
            int writeRowIndex = row + firstDataRowIndex;
            foreach (var propertyInfo in propertyInfos)
            {
                var value = propertyInfo.GetValue(item);
                // The field config is looked up by the sheet index of dataSheet rather than by
                // configIndex.
                var sheetIndex = Workbook.GetSheetIndex(dataSheet);
                var fieldConfig = this.ConfigReader.GetFieldConfig(sheetIndex, propertyInfo.Name);
                // The field's config value must be an integer column index; a letter such as "C"
                // raises the error below.
                if (int.TryParse(fieldConfig.Value, out int cellIndex))
                {
                    this.WriteCellData(dataSheet, writeRowIndex, cellIndex, value, propertyInfo);
                }
                else
                {
                    throw new EBizException($" 配置【{fieldConfig.ChnName}】必须为整数,当前为【{fieldConfig.Value}】");
                }
            }
            // The hook receives the list position, not the sheet row index; add firstDataRowIndex
            // to get the row.
            AfterWriteRowData(item, row, propertyInfos, dataSheet, firstDataRowIndex);
        }

        /// <summary>
        /// 工作簿数据写完后的扩展点.
        /// </summary>
        public virtual void AfterWriteSheetData(int configIndex)
        {
        }

        /// <summary>
        /// 一行数据写完后的扩展点.
        /// </summary>
        public virtual void AfterWriteRowData(BaseSheetRowDataDto item, int row, List<PropertyInfo> propertyInfos, ISheet dataSheet, int firstDataRowIndex)
        {
        }

        /// <summary>
        /// 往Execl工作簿中，写入数据
        /// </summary>
        private void WriteCellData(ISheet dataSheet, int rowIndex, int cellIndex, object value, PropertyInfo property)
        {
            // When streaming, rows already flushed to disk are not found here, and a new row
            // object is created instead.
            IRow dataRow = GetOrCreateRow(dataSheet, rowIndex);
            //按顺序写入单元格，避免插入模式下产生缺失的单元格
            EnsureCellsContiguous(dataSheet, dataRow, rowIndex, cellIndex);
            ICell dataCell = GetOrCreateCell(dataRow, cellIndex);
            if (dataCell.CellType == CellType.Formula && !string.IsNullOrEmpty(dataCell.CellFormula))
            {
                string cellFormula = dataCell.CellFormula;
                // Each run of digits that directly follows a letter, unless it ends a function or
                // sheet name, becomes this row's 1-based number. For example, "SUM(A1:B1)" on row
                // index 4 becomes "SUM(A5:B5)". The template formula is kept and the data value is
                // not written.
                dataCell.CellFormula = GetCellFormula(cellFormula, dataCell.RowIndex);
            }
            else
            {
                // Only non-formula cells receive the property value; a template formula in this
                // cell keeps the value from being written.
                this.SetCellValue(value, property, dataCell);
            }
            AfterWriteCellData(dataSheet, rowIndex, cellIndex, value, property);
        }

        /// <summary>
        /// 按数据类型配置给数据填充进去
        /// </summary>
        public virtual void AfterWriteCellData(ISheet dataSheet, int rowIndex, int cellIndex, object value, PropertyInfo property)
        {
        }

        /// <summary>
        /// 根据属性 把数据转化为对应类型
        /// </summary>
        private void SetCellValue(object value, PropertyInfo property, ICell cell)
        {
            // Every value goes through ToString and is parsed back. A failed parse writes the
            // type's default: DateTime.MinValue, false or 0. Nullable and enum properties have
            // other full names and fall to the text branch.
            var cellValue = (value?.ToString() ?? string.Empty);

            switch (property.PropertyType.FullName)
            {
                case "System.String":
                    cell.SetCellValue(cellValue);
                    break;

                case "System.DateTime":
                    // ToString and TryParse both use the current culture, so the round trip keeps
                    // the same date as long as the culture is unchanged.
                    DateTime.TryParse(cellValue, out var date);
                    cell.SetCellValue(date);
                    break;

                case "System.Boolean":
                    bool.TryParse(cellValue, out var boolValue);
                    cell.SetCellValue(boolValue);
                    break;

                case "System.Int16":
                case "System.Int32":
                case "System.Int64":
                case "System.Byte":
                    long.TryParse(cellValue, out var intValue);
                    cell.SetCellValue(intValue);
                    break;

                case "System.Double":
                case "System.Decimal":
                    // Decimal values pass through double, so digits beyond double precision are
                    // rounded.
                    double.TryParse(cellValue, out var doubleValue);
                    cell.SetCellValue(doubleValue);
                    break;

                case "System.DBNull":
                    cell.SetCellValue(string.Empty);
                    break;

                default:
                    cell.SetCellValue(cellValue);
                    break;
            }
        }

        private static IRow GetRowSafe(ISheet sheet, int rowIndex)
        {
            try
            {
                // Only KeyNotFoundException is turned into null; any other exception still
                // propagates.
                return sheet.GetRow(rowIndex);
            }
            catch (KeyNotFoundException)
            {
                // SXSSFSheet 从未写入过的行会抛此异常（行数据只活在窗口内/已 flush 到磁盘）
                return null;
            }
        }

        private static IRow GetOrCreateRow(ISheet sheet, int rowIndex)
        {
            return CreateOrGetRow(sheet, rowIndex);
        }

        /// <summary>必须连续赋值row，不可跳行直接赋值</summary>
        private static IRow CreateOrGetRow(ISheet sheet, int rowIndex)
        {
            // A row beyond the current last row is created directly; with LastRowNum 10, asking
            // for 11 creates it.
            if (rowIndex > sheet.LastRowNum)
            {
                return sheet.CreateRow(rowIndex);
            }

            // SXSSFWorkbook 下 sheet.GetRow 仅能取回「尚在访问窗口内/刚创建」的近端行；
            // 已刷新到临时文件的行在此取不到（null），必须 CreateRow。
            return GetRowSafe(sheet, rowIndex) ?? sheet.CreateRow(rowIndex);
        }

        /// <summary>SXSSF（流式）下按列号查找单元格</summary>
        private static ICell GetOrCreateCell(IRow row, int cellIndex)
        {
            // Streaming rows are searched from the end, since recently created cells sit there.
            // The search is linear in the number of cells in the row.
            if (row is SXSSFRow)
            {
                // 按列号倒序查找——找不到即建新格。
                var cells = row.Cells;
                // When no cell matches, a new one is created.
                for (int i = cells.Count - 1; i >= 0; i--)
                {
                    if (cells[i].ColumnIndex == cellIndex)
                        return cells[i];
                }
                return row.CreateCell(cellIndex);
            }

            return row.GetCell(cellIndex) ?? row.CreateCell(cellIndex);
        }

        /// <summary>
        /// 每个 sheet 的行/列写入进度（用于识别「未用过」的行）。
        /// </summary>
        private sealed class SheetRowWriteState
        {
            /// <summary>
            /// Row currently being written for this sheet.
            /// </summary>
            public IRow Row;
            /// <summary>
            /// First column in Row that this code has not yet created.
            /// </summary>
            public int NextColumn;
            /// <summary>
            /// True when Row was created here rather than found in the template or from earlier
            /// writes.
            /// </summary>
            public bool IsFreshRow;
            /// <summary>
            /// -1 means no row has been started yet, which forces the first call to load one.
            /// </summary>
            public int RowIndex = -1;
        }

        /// <summary>
        /// One current row per sheet index. Switching rows resets the state, so moving back to an
        /// earlier row re-fetches it.
        /// </summary>
        private readonly Dictionary<int, SheetRowWriteState> _writeStateBySheetIndex = new();

        private SheetRowWriteState GetWriteState(int sheetIndex)
        {
            if (!_writeStateBySheetIndex.TryGetValue(sheetIndex, out var state))
            {
                state = new SheetRowWriteState();
                _writeStateBySheetIndex.Add(sheetIndex, state);
            }
            return state;
        }

        /// <summary>插入行模式：新行按列顺序追加并补齐中间空单元格；已有行用 GetCell/CreateCell。</summary>
        private ICell GetCellForWrite(ISheet sheet, int sheetIndex, int rowIndex, int columnIndex)
        {
            var state = GetWriteState(sheetIndex);

            // Starting a new row index resets the column cursor to 0 and loads or creates the row.
            if (state.RowIndex != rowIndex || state.Row is null)
            {
                state.RowIndex = rowIndex;
                state.NextColumn = 0;
                state.Row = CreateRowForWrite(sheet, rowIndex, out bool isFresh);
                state.IsFreshRow = isFresh;
            }

            IRow row = state.Row;

            // On a fresh row, gaps are filled in order. For example, with NextColumn 0, writing
            // column 3 creates cells 0, 1 and 2, returns a new cell 3, and sets NextColumn to 4.
            if (state.IsFreshRow && columnIndex >= state.NextColumn)
            {
                for (int col = state.NextColumn; col < columnIndex; col++)
                    row.CreateCell(col);

                state.NextColumn = columnIndex + 1;
                return row.CreateCell(columnIndex);
            }

            // Writing column 1 afterwards falls through to GetOrCreateCell, which finds the cell
            // already created; the cursor only moves forward.
            if (state.NextColumn < columnIndex + 1)
                state.NextColumn = columnIndex + 1;

            // 模板已有样式的行（列名，或已执行 ApplyDataRowBorder 的数据行）：勿假定整行从 0 连续写满。
            return GetOrCreateCell(row, columnIndex);
        }

        private static IRow CreateRowForWrite(ISheet sheet, int rowIndex, out bool isFresh)
        {
            // Rows past LastRowNum are always new and can be filled from column 0 upward.
            if (rowIndex > sheet.LastRowNum)
            {
                isFresh = true;
                return sheet.CreateRow(rowIndex);
            }

            // SXSSF：行已刷盘则 GetRow 为 null，须 CreateRow；XSSF：模板/已写行返回非 null
            var row = GetRowSafe(sheet, rowIndex);
            if (row is not null)
            {
                isFresh = false;
                return row;
            }

            // This case is reached when streaming and the row was flushed or never kept; it is
            // then treated as fresh.
            isFresh = true;
            return sheet.CreateRow(rowIndex);
        }

        /// <summary>
        /// The row passed in is zero-based, hence the +1 below.
        /// </summary>
        private string GetCellFormula(string cellFormula, int row)
        {
            string formula = string.Empty;
            for (int index = 0; index < cellFormula.Length; index++)
            {
                char ch = cellFormula[index];
                // A digit run counts only when a letter comes right before it. Absolute rows such
                // as "$A$1" (digit after '$') and constants such as "*2" stay unchanged.
                if (index > 0 && char.IsDigit(ch) && char.IsLetter(cellFormula[index - 1]))
                {
                    int start = index;
                    // The whole digit run is consumed, so "A12" is replaced as one number rather
                    // than digit by digit.
                    while (index + 1 < cellFormula.Length && char.IsDigit(cellFormula[index + 1]))
                    {
                        index++;
                    }
                    // Digits followed by "(" or "!" end a function or sheet name, such as LOG10( or
                    // Sheet1!, and are kept.
                    bool isName = index + 1 < cellFormula.Length && (cellFormula[index + 1] == '(' || cellFormula[index + 1] == '!');
                    formula += isName ? cellFormula.Substring(start, index - start + 1) : (row + 1).ToString();
                    continue;
                }
                formula += ch;
            }

            return formula;
        }

        protected void AddValidationData(int sheetIndex, string propertyString, string[] validationDataList,
                                         bool allowMultiple = false)
        {
            // The sheet index doubles as the config index. The dropdown applies from the first
            // data row down to row 65535, in the column configured for propertyString.
            var dataRow = this.ConfigReader.GetIntConfig(sheetIndex, ImportConst.FirstDataRowIndex);
            var dataColumn = this.ConfigReader.GetIntConfig(sheetIndex, propertyString);

            // 下拉数据放到骨架工作簿的隐藏 sheet 中
            var workbook = TemplateManipulationWorkbook;
            // The hidden sheet and the range are named after propertyString plus sheetIndex, so
            // each pair can be added once per workbook.
            var templateSheet = workbook.CreateSheet($"{propertyString}{sheetIndex}");
            // Excel 工作簿状态隐藏，作为数据源不可见
            workbook.SetSheetHidden(workbook.GetSheetIndex(templateSheet.SheetName), SheetState.Hidden);

            // 向模板隐藏sheet页中写入下拉数据集
            for (int index = 0; index < validationDataList.Length; index++)
            {
                // List items fill column A from the first row, one per row, matching the $A$1:$A$N
                // range below.
                string data = validationDataList[index];
                var row = templateSheet.CreateRow(index);
                row.CreateCell(0).SetCellValue(data);
            }

            var validationHelper =
            templateSheet.GetDataValidationHelper(); // 定义Sheet页的数据有效性验证助手（.xls 与 .xlsx 均可）
            // 设置模板中隐藏sheet页数据集的下拉框在模板中的应用区域及限制

            // 在指定的工作簿中创建一个新的名称
            var nameRangeName = $"{propertyString}{sheetIndex}Range";
            IName pickListName = workbook.CreateName();
            // N is the number of list items. For example, propertyString "Dept", sheet 0 and 3
            // items give "Dept0!$A$1:$A$3".
            pickListName.RefersToFormula = $"{propertyString}{sheetIndex}!$A$1:$A${validationDataList.Length}";
            pickListName.NameName = nameRangeName;

            // 限制应用范围的起止坐标
            var rangeAddressList = new CellRangeAddressList(dataRow, 65535, dataColumn, dataColumn);

            // 根据公式约束创建数据有效性验证、加入校验规则
            IDataValidationConstraint pickListConstraint =
                        validationHelper.CreateFormulaListConstraint(nameRangeName);

            // In multiple-choice mode the named-range constraint is replaced by an explicit list,
            // but the hidden sheet and the name are still created.
            if (allowMultiple)
            {
                pickListConstraint = validationHelper.CreateExplicitListConstraint(validationDataList);
            }

            // 通过助手对象来为Sheet页创建数据有效性验证，规则是之前设定的数据范围pickListConstraint，应用是指定得到限制应用范围
            IDataValidation validation =
                        validationHelper.CreateValidation(pickListConstraint, rangeAddressList);
            // 给模板页创建错误信息
            validation.CreateErrorBox("输入不合法", "请输入或选择下拉列表中的值。");
            // 显示下拉箭头：.xlsx 取 true，而 .xls 的 true 会隐藏箭头
            validation.SuppressDropDownArrow = workbook is XSSFWorkbook;
            // Blank cells pass validation, and the prompt box is shown when a cell is selected.
            validation.ShowPromptBox = true;
            validation.EmptyCellAllowed = true;
            // The validation is added to sheet sheetIndex of the same workbook that holds the
            // hidden list sheet.
            workbook.GetSheetAt(sheetIndex).AddValidationData(validation);
        }

        protected void SetHeaderColumnName(int sheetIndex, string propertyString, string columnName, bool isValid, bool isHidden)
        {
            // The header row is the row just above the first data row, as in WriteSheetError.
            var firstDataRowIndex = this.ConfigReader.GetIntConfig(sheetIndex, ImportConst.FirstDataRowIndex);
            var rowIndex = firstDataRowIndex - 1;
            var dataColumn = this.ConfigReader.GetIntConfig(sheetIndex, propertyString);
            var workbook = TemplateManipulationWorkbook;
            var dataSheet = workbook.GetSheetAt(sheetIndex);
            var cell = dataSheet.GetRow(rowIndex).GetCell(dataColumn);
            // Required columns get a trailing "*" only once. Each call here creates a new style
            // that copies the cell's borders and fill pattern, with a grey fill and a red bold
            // font.
            if (isValid && !columnName.Contains("*"))
            {
                columnName += "*";
                ICellStyle cellStyle = workbook.CreateCellStyle();
                IFont font = workbook.CreateFont();
                font.Color = (short)FontColor.Red;
                font.Boldweight = (short)FontBoldWeight.Bold;
                cellStyle.BorderTop = cell.CellStyle.BorderTop;
                cellStyle.BorderBottom = cell.CellStyle.BorderBottom;
                cellStyle.BorderLeft = cell.CellStyle.BorderLeft;
                cellStyle.BorderRight = cell.CellStyle.BorderRight;
                cellStyle.FillForegroundColor = IndexedColors.Grey25Percent.Index;
                cellStyle.FillPattern = cell.CellStyle.FillPattern;
                cellStyle.SetFont(font);
                cell.CellStyle = cellStyle;
            }

            // The name is written whether or not the column is required.
            cell.SetCellValue(columnName);
            if (isHidden)
            {
                // This method only hides columns; passing false leaves an already hidden column
                // hidden.
                dataSheet.SetColumnHidden(dataColumn, true);
            }
        }

        protected void HiddenHeaderColumn(int sheetIndex, string propertyString, bool isHidden)
        {
            var firstDataRowIndex = this.ConfigReader.GetIntConfig(sheetIndex, ImportConst.FirstDataRowIndex);
            var rowIndex = firstDataRowIndex - 1;
            var dataColumn = this.ConfigReader.GetIntConfig(sheetIndex, propertyString);
            var dataSheet = TemplateManipulationWorkbook.GetSheetAt(sheetIndex);
            dataSheet.GetRow(rowIndex).GetCell(dataColumn);
            // Unlike SetHeaderColumnName, this call both hides and unhides, following isHidden.
            dataSheet.SetColumnHidden(dataColumn, isHidden);
        }

        /// <summary>
        /// 按列索引顺序写入单元格，确保目标列之前的单元格都存在。
        /// </summary>
        private void EnsureCellsContiguous(ISheet sheet, IRow row, int rowIndex, int columnIndex)
        {
            // 记录每行已写入到的最大连续列索引，跳行补齐空单元格
            var minStartColumn = 0;
            // Only a call for the same row as the last one on this sheet may skip columns; a new
            // row starts filling from 0.
            if (_contiguousState.TryGetValue(sheet, out var lastState) && lastState.rowIndex == rowIndex)
            {
                // For example, on row 5, writing column 2 creates 0 and 1, with state (5,3).
                // Column 6 then creates 3, 4 and 5, with state (5,7). A later column 4 creates no
                // gap cells and resets the state to (5,5).
                minStartColumn = Math.Min(lastState.contiguousCols, columnIndex);
            }

            // 补齐从 minStartColumn 到 columnIndex-1 之间的所有空单元格
            for (int col = minStartColumn; col < columnIndex; col++)
            {
                // Existing cells are reused, so repeated filling adds no duplicates.
                GetOrCreateCell(row, col);
            }

            // 更新连续列状态
            _contiguousState[sheet] = (rowIndex, Math.Max(minStartColumn, columnIndex) + 1);
        }

        // 跟踪每个 sheet 的最大连续列写入位置
        private readonly Dictionary<ISheet, (int rowIndex, int contiguousCols)> _contiguousState = new();

        private ICellStyle GetDataRowStyle()
        {
            // Created once, in the current Workbook, and shared by every data row on every sheet.
            // When streaming, it therefore lives in the streaming workbook.
            if (!_templateStyleDictionary.TryGetValue(DataRowStyleKey, out var style))
            {
                style = Workbook.CreateCellStyle();
                style.BorderTop = BorderStyle.Thin;
                style.BorderBottom = BorderStyle.Thin;
                style.BorderLeft = BorderStyle.Thin;
                style.BorderRight = BorderStyle.Thin;
                _templateStyleDictionary[DataRowStyleKey] = style;
            }
            return style;
        }

        private void ApplyDataRowBorder(ISheet dataSheet, int sheetIndex, int rowIndex)
        {
            // The same row written twice in a row is styled only once.
            if (_borderedRowDictionary.TryGetValue(sheetIndex, out var borderedRow) && borderedRow == rowIndex) return;

            //配置首数据行为 Excel 绝对行号（与 WriteSheetData 一致）
            var firstDataRowIndex = this.ConfigReader.GetIntConfig(sheetIndex, ImportConst.FirstDataRowIndex);
            // The header row is read from the template part, where template rows stay.
            var columnNameRow = GetRowSafe(TemplateManipulationWorkbook.GetSheetAt(sheetIndex), firstDataRowIndex - 1);
            // With no header row, or an empty one, data rows get no border.
            if (columnNameRow == null || columnNameRow.LastCellNum <= 0) return;

            var dataRowStyle = GetDataRowStyle();
            // Creating the row here means later writes by GetCellForWrite see an existing row and
            // fetch cells with GetOrCreateCell instead of treating the row as fresh.
            var dataRow = GetOrCreateRow(dataSheet, rowIndex);
            // Borders cover columns 0 up to the header's last cell. Values written beyond that
            // keep their default style.
            for (int colIndex = 0; colIndex < columnNameRow.LastCellNum; colIndex++)
            {
                var cell = dataRow.GetCell(colIndex) ?? dataRow.CreateCell(colIndex);
                cell.CellStyle = dataRowStyle;
            }
            _borderedRowDictionary[sheetIndex] = rowIndex;
        }

        private readonly Dictionary<int, ISheet> _sheetCache = new();

        private ISheet GetSheetCached(int sheetIndex)
        {
            // Each index is looked up once and kept for the lifetime of this instance.
            if (!_sheetCache.TryGetValue(sheetIndex, out var sheet))
            {
                sheet = Workbook.GetSheetAt(sheetIndex);
                _sheetCache.Add(sheetIndex, sheet);
            }
            return sheet;
        }

        private readonly Dictionary<(int, string), int> _columnIndexCache = new();

        private int GetColumnIndexCached(int sheetIndex, string propertyString)
        {
            var key = (sheetIndex, propertyString);
            // The column index is looked up once per sheet and property pair and then reused.
            if (!_columnIndexCache.TryGetValue(key, out var colIdx))
            {
                colIdx = this.ConfigReader.GetIntConfig(sheetIndex, propertyString);
                _columnIndexCache.Add(key, colIdx);
            }
            return colIdx;
        }

        protected void WriteSheetValue(int sheetIndex, string propertyString, int rowIndex, object value)
        {
            var dataSheet = GetSheetCached(sheetIndex);
            var columnIndex = GetColumnIndexCached(sheetIndex, propertyString);
            // Bordering first creates the row and its styled cells, so the value then lands in an
            // already-bordered cell.
            ApplyDataRowBorder(dataSheet, sheetIndex, rowIndex);
            WriteCellValue(GetCellForWrite(dataSheet, sheetIndex, rowIndex, columnIndex), value);
        }

        protected void WriteSheetValue(int sheetIndex, int rowIndex, int cellIndex, object value)
        {
            var dataSheet = GetSheetCached(sheetIndex);
            ApplyDataRowBorder(dataSheet, sheetIndex, rowIndex);
            // Same as the overload above, but with the column given directly instead of through
            // config.
            WriteCellValue(GetCellForWrite(dataSheet, sheetIndex, rowIndex, cellIndex), value);
        }

        /// <summary>
        /// 写入单元格值：普通数字字符串按数值写入，长纯数字（编号类）保留为文本。
        /// </summary>
        private static void WriteCellValue(ICell cell, object value)
        {
            // A null value leaves the cell untouched, keeping any border style set earlier.
            if (value == null) return;

            // Any value follows the rule of its text, numbers included. It becomes a number only
            // when the text parses as decimal, has plain digit form, and is not a 12-plus digit
            // identifier. For example, "1,234.50" becomes 1234.5, "123456789012" stays text, and
            // "-123456789012" becomes a number because the sign breaks the all-digits test.
            var text = value as string ?? Convert.ToString(value);
            // decimal.TryParse uses the current culture, while IsPlainDecimalNumber only allows
            // digits, sign, commas and one dot. Short numbers with leading zeros such as "007"
            // therefore become 7.
            if (decimal.TryParse(text, out decimal number) && IsPlainDecimalNumber(text) && !IsIdentifierLikeNumber(text))
            {
                cell.SetCellValue((double)number);
                return;
            }
            cell.SetCellValue(text);
        }

        /// <summary>12 位及以上的纯数字视为编号。</summary>
        private static bool IsIdentifierLikeNumber(string value)
        {
            // Exactly 12 digits is the threshold: "12345678901" (11 digits) still becomes a
            // number.
            return value.Length >= 12 && IsAllDigits(value);
        }

        private static bool IsAllDigits(string value)
        {
            if (value.Length == 0) return false;
            foreach (char ch in value)
            {
                if (ch < '0' || ch > '9')
                    return false;
            }
            return true;
        }

        /// <summary>可带正负号、千分位逗号与至多一个小数点的数字。</summary>
        private static bool IsPlainDecimalNumber(string value)
        {
            // Only a leading sign is allowed. Commas may appear anywhere, so "1,2,3" passes this
            // check.
            int index = 0;
            if (value.Length == 0) return false;
            if (value[0] == '-' || value[0] == '+')
                index = 1;

            int digitCount = 0;
            int dotCount = 0;
            for (; index < value.Length; index++)
            {
                char ch = value[index];
                if (ch == ',') continue;
                if (ch == '.')
                {
                    if (++dotCount > 1)
                        return false;
                }
                else
                {
                    if (ch < '0' || ch > '9')
                        return false;
                    digitCount++;
                }
            }
            // At least one digit is required, so ".", "+" and "-," are rejected.
            return digitCount > 0;
        }

        /// <summary>
        /// 导出前，检查配置是否和当前的配置一致或包含
        /// </summary>
        public virtual async Task CheckExportInfoAsync() => await Task.CompletedTask;

        /// <summary>
        /// 读取数据库，获取需要导出的数据列表.
        /// </summary>
        public virtual Task<List<BaseSheetRowDataDto>> GetExportDataAsync()
        {
            // The default supplies no rows, so only the template content is exported.
            return Task.FromResult(new List<BaseSheetRowDataDto>());
        }

        /// <summary>
        /// 导出读取完配置之后，可以进行通用配置
        /// 比如：可以强制改变配置某一个工作簿的相关列是否隐藏
        /// 强制约束各个单元格的格式.
        /// </summary>
        public virtual async Task AfterReadConfigsAsync() => await Task.CompletedTask;

        /// <summary>
        /// 写完当前导出的全部数据.
        /// 写完Excel之后做一些操作
        /// </summary>
        public virtual async Task AfterWriteAllDataAsync() => await Task.CompletedTask;

        /// <summary>
        /// 导出结束后的扩展点.
        /// </summary>
        public virtual async Task AfterExportAsync() => await Task.CompletedTask;

        #region Dispose region

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path does work; there is no finalizer here that would call it with
            // false.
            if (disposing)
            {
                // 关闭工作簿（SXSSF 会清理临时文件）
                if (Workbook != null)
                {
                    // A streaming workbook is disposed and then closed, and either step may report
                    // that it is already disposed or hit an I/O error without failing the export.
                    if (Workbook is SXSSFWorkbook sxssfWb)
                    {
                        try { sxssfWb.Dispose(); } catch (Exception ex) when (ex is ObjectDisposedException or IOException) { }
                        try { sxssfWb.Close(); } catch (Exception ex) when (ex is ObjectDisposedException or IOException) { }
                    }
                    else
                    {
                        Workbook.Close();
                    }
                    // Clearing the reference makes a second Dispose skip the workbook.
                    Workbook = null;
                }
                // The skeleton reference is only dropped here.
                _skeletonWorkbook = null;
                Data = null;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the base Dispose pattern intact for derived types
            // that add a finalizer.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
