/*
 * Turns an uploaded Excel workbook into typed row objects, steered by configuration sheets inside
 * the workbook. ImportAsync checks its arguments, loads the file bytes and opens the workbook,
 * then checks the sheet count and optionally compares the upload with a template file. It then
 * reads the configs through ConfigReader and walks each data sheet row by row, building one row
 * object per row and converting each configured cell to its property's type. Conversion problems
 * do not throw; they are added to ErrorData with row and column. AfterCheckDataPassedAsync runs
 * only when ErrorData stays empty. Subclasses choose the config sheets, save the data, and can
 * step in through virtual hooks at each stage.
 */
using BribeVik.Framework.Excel.Dtos;
using BribeVik.Framework.Excel.Files;
using BribeVik.Framework.Excel.Files.Dtos;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
namespace BribeVik.Framework.Excel
{
    /// <summary>
    /// Derived classes must supply the config sheet indexes and the save step. Dispose closes the
    /// open workbook.
    /// </summary>
    public abstract class BaseImportExcel : IBaseImportExcel, IDisposable
    {
        /// <summary>
        /// Flat list of every config entry from all config sheets. It is filled only after the
        /// template check passes.
        /// </summary>
        public List<SheetConfigDto> Configs { get; set; }
        /// <summary>
        /// Keyed by config index and filled on the first read of that index, never refreshed. A
        /// later import on the same instance keeps the first type's property list.
        /// </summary>
        public Dictionary<int, List<PropertyInfo>> DictionaryPropertyInfos = new Dictionary<int, List<PropertyInfo>>();
        /// <summary>
        /// Name-to-property lookup for each config index, cached the same way as the list above;
        /// ReadCellValue matches config EngName against it.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, PropertyInfo>> _propertyInfoByName = new Dictionary<int, Dictionary<string, PropertyInfo>>();
        /// <summary>
        /// Static, so compiled constructors are shared by all instances and threads, one per row
        /// object type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<BaseSheetRowDataDto>> DtoFactoryCache = new ConcurrentDictionary<Type, Func<BaseSheetRowDataDto>>();
        public ConfigReader ConfigReader { get; set; }
        public List<BaseSheetRowDataDto> Data { get; set; }
        public List<ExcelImportsError> ErrorData { get; set; }
        public IWorkbook Workbook { get; set; }
        public string ImportBussinesInfo { get; set; }
        public string UpLoadInfo { get; set; }
        /// <summary>
        /// Raw file bytes, set by ImportAsync before the workbook is opened from them.
        /// </summary>
        public byte[] Bytes { get; private set; }
        public string ExtData { get; set; }
        /// <summary>
        /// Must return at least one index, and every index must be below the workbook's sheet
        /// count, or ImportAsync throws a business exception.
        /// </summary>
        public abstract List<int> GetSheetConfigIndex();
        public abstract Task SaveDataAsync();
        public virtual Task AfterReadConfigsAsync()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs after the upload and business info strings are stored and before the file is
        /// fetched.
        /// </summary>
        public virtual Task CheckImportBussinesInfoAsync()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs once the workbook is open, before the config indexes are checked against it.
        /// </summary>
        public virtual Task CheckWorkbookInfoAsync()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// uploadInfo is JSON for a FileInfoDto. A JSON null gives a business exception. Malformed
        /// JSON fails inside Json.NET before that check is reached.
        /// </summary>
        public virtual async Task<byte[]> GetFileBytesAsync(string uploadInfo)
        {
            var file = JsonConvert.DeserializeObject<FileInfoDto>(uploadInfo);
            if (file == null)
            {
                throw new EBizException("上传文件为空，请检查");
            }
            return await ExcelFileStore.Current.ReadAsync(file);
        }
        /// <summary>
        /// Runs after every config sheet has been read, before ErrorData is checked.
        /// </summary>
        public virtual Task AfterReadAllDataAsync()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// ReadSheetDataAsync passes the data sheet index taken from config as the second argument,
        /// not a position in Data.
        /// </summary>
        public virtual Task AfterReadSheetDataAsync(int configIndex, int sheetDataIndex)
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Called once per row after all its cells are converted, and before the row is appended to
        /// Data.
        /// </summary>
        public virtual void AfterReadOneData(BaseSheetRowDataDto data)
        {
        }
        /// <summary>
        /// Receives the value after conversion and after it has been set on the property.
        /// </summary>
        public virtual void AfterReadCellValue(SheetConfigDto config, int row, int column, PropertyInfo propertyInfo, object value)
        {
        }
        /// <summary>
        /// Throws ArgumentNullException when either argument is null or empty, and completes
        /// otherwise.
        /// </summary>
        public virtual Task ImportGeneralCheckAsync(string uploadInfo,string uploadTempFile)
        {
            if (string.IsNullOrEmpty(uploadInfo))
            {
                throw new ArgumentNullException("");
            }
            if (string.IsNullOrEmpty(uploadTempFile))
            {
                throw new ArgumentNullException("");
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Order matters here. Stored inputs feed CheckImportBussinesInfoAsync, the workbook must
        /// exist before the template and config reads, and configs must be read before any data
        /// sheet. The returned Data is returned even when ErrorData holds errors.
        /// </summary>
        public virtual async Task<List<BaseSheetRowDataDto>> ImportAsync(string uploadInfo,string importBussinesInfo)
        {
            if (string.IsNullOrEmpty(uploadInfo))
            {
                throw new ArgumentNullException("uploadInfo");
            }
            if (string.IsNullOrEmpty(importBussinesInfo))
            {
                throw new ArgumentNullException("importBussinesInfo");
            }
            UpLoadInfo = uploadInfo;
            ImportBussinesInfo = importBussinesInfo;
            if (string.IsNullOrEmpty(ImportBussinesInfo))
            {
                throw new EBizException("获取当前公司以及当前用户的信息失败。");
            }
            await CheckImportBussinesInfoAsync();
            // Both lists are replaced on each call, so errors and rows from an earlier import on
            // the same instance are dropped.
            Data = new List<BaseSheetRowDataDto>();
            ErrorData = new List<ExcelImportsError>();
            Bytes = await GetFileBytesAsync(uploadInfo);
            using (var stream = new System.IO.MemoryStream(Bytes))
            {
                try
                {
                    // WorkbookFactory detects the file format from the stream. Any failure to open
                    // becomes one business exception.
                    Workbook = WorkbookFactory.Create(stream);
                }
                catch (Exception)
                {
                    throw new EBizException("上传文件无法打开，请确认使用系统提供的 Excel 导入模板（.xlsx）填写数据后重新导入。");
                }
                await CheckWorkbookInfoAsync();
                var configIndexs = GetSheetConfigIndex();
                if (configIndexs == null || configIndexs.Count == 0)
                {
                    throw new EBizException("导入配置缺失，请联系系统管理员。");
                }
                // For example, indexes {0, 2} against a two-sheet upload give Max 2 >= 2, so it
                // throws, asking for at least 3 sheets.
                if (configIndexs.Max() >= Workbook.NumberOfSheets)
                {
                    throw new EBizException($"导入文件与模板不匹配：应至少有 {configIndexs.Max() + 1} 个工作表（含配置工作表），实际上传文件只有 {Workbook.NumberOfSheets} 个。请从系统下载最新导入模板，在模板中填写数据后重新导入。");
                }
                // Runs before configs are read, so a layout mismatch is reported as a whole
                // instead of as many per-cell errors.
                CheckTemplateMatch(configIndexs);
                this.ConfigReader = new ConfigReader();
                Configs = this.ConfigReader.Read(Workbook, configIndexs);
                await AfterReadConfigsAsync();
                // Sheets are read in the order GetSheetConfigIndex returned, and all of them
                // append to the same Data list.
                foreach (var item in configIndexs)
                {
                    await ReadSheetDataAsync(item);
                }
                stream.Flush();
                stream.Close();
                stream.Dispose();
            }
            await AfterReadAllDataAsync();
            // Any single recorded cell or row error, including those added by hooks, skips this
            // step.
            if (this.ErrorData.Count == 0)
            {
                await AfterCheckDataPassedAsync();
            }
            return this.Data;
        }
        public virtual Task AfterCheckDataPassedAsync()
        {
            return Task.CompletedTask;
        }
        private IFormulaEvaluator _formulaEvaluator;
        /// <summary>
        /// Reads one data sheet described by a config sheet. The config gives the sheet, the first
        /// data row and the row type. The title row just above the first data row bounds the
        /// columns read.
        /// </summary>
        private async Task ReadSheetDataAsync(int configIndex)
        {
            var sheetIndex = this.ConfigReader.GetIntConfig(configIndex, ImportConst.SheetDataIndex);
            var dataSheet = this.Workbook.GetSheetAt(sheetIndex);
            if (dataSheet == null)
            {
                throw new EBizException("未获取到数据工作簿");
            }
            var dataRowIndex = this.ConfigReader.GetIntConfig(configIndex, ImportConst.FirstDataRowIndex);
            var dtoClassName = this.ConfigReader.GetStringConfig(configIndex, ImportConst.DtoClassName);
            // Type.GetType resolves a plain type name only inside the calling assembly or the core
            // library. Other types need an assembly-qualified name in the config.
            var type = Type.GetType(dtoClassName);
            // The type must be a concrete BaseSheetRowDataDto subtype. Anything else is reported
            // as an ArgumentNullException.
            if (type == null || !typeof(BaseSheetRowDataDto).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentNullException("dtoClassName");
            }
            if (!this.DictionaryPropertyInfos.ContainsKey(configIndex))
            {
                this.DictionaryPropertyInfos.Add(configIndex, type.GetProperties().ToList());
            }
            var propertyInfos = type.GetProperties().ToList();
            if (!_propertyInfoByName.ContainsKey(configIndex))
            {
                _propertyInfoByName.Add(configIndex, propertyInfos.ToDictionary(f => f.Name, f => f));
            }
            var propertyInfoByName = _propertyInfoByName[configIndex];
            var dataSheetIndex = this.Workbook.GetSheetIndex(dataSheet);
            // FirstCellNum and LastCellNum of the title row give the column range. NPOI's
            // LastCellNum is one past the last cell, so the loop bound below is exclusive.
            var minDataColumn = dataSheet.GetRow(dataRowIndex - 1).FirstCellNum;
            int maxDataColumn = dataSheet.GetRow(dataRowIndex - 1).LastCellNum;
            var maxColumnIndex = ConfigReader.GetMaxColumnIndex(dataSheetIndex);
            // Trims columns past the last configured field. For example, title cells 0 to 11 give
            // maxDataColumn 12; with a max configured column of 7 it becomes 8, so columns 0 to 7
            // are read.
            if (maxColumnIndex >= minDataColumn && maxDataColumn > maxColumnIndex + 1)
            {
                maxDataColumn = maxColumnIndex + 1;
            }
            // LastRowNum is the zero-based index of the last row, hence + 1. Every row in range,
            // blank ones included, yields a row object.
            for (var i = dataRowIndex; i < dataSheet.LastRowNum + 1; i++)
            {
                ReadRowData(configIndex,type, i, dataSheet, propertyInfoByName, dataSheetIndex, minDataColumn, maxDataColumn);
            }
            await AfterReadSheetDataAsync(configIndex, sheetIndex);
        }

        /// <summary>
        /// Builds one row object tagged with its config, row and sheet, fills it cell by cell and
        /// appends it to Data.
        /// </summary>
        private void ReadRowData(int configIndex,Type type, int row, ISheet dataSheet, Dictionary<string, PropertyInfo> propertyInfoByName, int sheetIndex, int minDataColumn, int maxDataColumn)
        {
            // Expression.New needs a public parameterless constructor. A type without one throws
            // when the factory is first built.
            var data4Add = GetOrCreateDtoFactory(type).Invoke();
            data4Add.ConfigIndex = configIndex;
            data4Add.RowIndex = row;
            data4Add.SheetIndex = sheetIndex;
            // Fresh per row. It holds the raw text of each configured cell keyed by EngName,
            // before any conversion.
            data4Add.ExcelStringValueDictionary = new();
            for (int j = minDataColumn; j < maxDataColumn; j++)
            {
                ReadCellValue(dataSheet, row, j, propertyInfoByName, sheetIndex, data4Add);
            }
            AfterReadOneData(data4Add);
            this.Data.Add(data4Add);
        }

        /// <summary>
        /// Two threads can both miss and compile. TryAdd keeps the first, and both returned
        /// factories build the same type, so the race is harmless.
        /// </summary>
        private static Func<BaseSheetRowDataDto> GetOrCreateDtoFactory(Type type)
        {
            if (!DtoFactoryCache.TryGetValue(type, out var factory))
            {
                factory = Expression.Lambda<Func<BaseSheetRowDataDto>>(Expression.New(type)).Compile();
                DtoFactoryCache.TryAdd(type, factory);
            }
            return factory;
        }
        private void ReadCellValue(ISheet dataSheet, int row, int column, Dictionary<string, PropertyInfo> propertyInfoByName, int sheetIndex, BaseSheetRowDataDto data4Add)
        {
            // Missing rows and cells are created in the in-memory workbook so they read as Blank,
            // giving an empty string below.
            var rowData = dataSheet.GetRow(row);
            if (rowData == null)
                rowData = dataSheet.CreateRow(row);
            var cell = rowData.GetCell(column);
            if (cell == null)
                cell = rowData.CreateCell(column);
            // Columns with no field config for this sheet are skipped entirely.
            var fieldConfig = this.ConfigReader.GetFieldConfig(sheetIndex, column);
            if (fieldConfig != null)
            {
                var objVal = GetCellValue(cell);
                // Stored before conversion, so the original text survives a failed conversion. Two
                // columns configured with the same EngName make Dictionary.Add throw on the
                // second.
                data4Add.ExcelStringValueDictionary.Add(fieldConfig.EngName, objVal.ToString());

                // A configured field with no matching property is kept only as text in the
                // dictionary.
                if (propertyInfoByName.TryGetValue(fieldConfig.EngName, out var propertyInfo))
                {
                    // Subclasses may replace the raw value by ref before conversion sees it.
                    BeforeReadCellValue(fieldConfig, row, column, propertyInfo, ref objVal);
                    objVal = CastExcelValue2ClassValue(fieldConfig, row, propertyInfo, objVal);
                    // Types the cast step does not handle get the raw cell object, such as a
                    // double or bool, so the property must accept that type.
                    propertyInfo.SetValue(data4Add, objVal);
                    AfterReadCellValue(fieldConfig, row, column, propertyInfo, objVal);

                }
            }
        }
        /// <summary>
        /// Produces a string, double, DateTime or bool. Blank, error and unknown cells all become
        /// an empty string, so callers can call ToString without a null check.
        /// </summary>
        private object GetCellValue(ICell cell)
        {
            if (cell == null)
            {
                return string.Empty;
            }
            object value;
            switch (cell.CellType)
            {
                case CellType.Blank:
                    value = string.Empty;
                    break;
                case CellType.Numeric:
                    // Numeric cells with a date format come back as DateTime. Later ToString and
                    // DateTime.Parse both use the current culture.
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        value = cell.DateCellValue;
                    }
                    else
                    {
                        value = cell.NumericCellValue;
                    }
                    break;
                case CellType.String:
                    value = cell.StringCellValue;
                    break;
                case CellType.Formula:
                    // Created on first use from the current workbook and then reused for later
                    // formula cells.
                    if (this._formulaEvaluator == null)
                    {
                        this._formulaEvaluator = this.Workbook.GetCreationHelper().CreateFormulaEvaluator();
                    }
                    // A formula result is never checked for date formatting, so a date-valued
                    // formula arrives as its serial number.
                    var cellValue = _formulaEvaluator.Evaluate(cell);
                    switch (cellValue.CellType)
                    {
                        case CellType.Blank:
                            value = string.Empty;
                            break;
                        case CellType.Numeric:
                            value = cellValue.NumberValue;
                            break;
                        case CellType.String:
                            value = cellValue.StringValue;
                            break;
                        case CellType.Formula:
                            value = cell.StringCellValue;
                            break;
                        case CellType.Error:
                            value = string.Empty;
                            break;
                        case CellType.Boolean:
                            value = cellValue.BooleanValue;
                            break;
                        case CellType.Unknown:
                            value = string.Empty;
                            break;
                        default:
                            value = cell.StringCellValue;
                            break;
                    }
                    break;
                case CellType.Error:
                    value = string.Empty;
                    break;
                case CellType.Boolean:
                    value = cell.BooleanCellValue;
                    break;
                case CellType.Unknown:
                    value = string.Empty;
                    break;
                default:
                    value = string.Empty;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Public hook for changing a raw cell value before it is converted.
        /// </summary>
        public virtual void BeforeReadCellValue(SheetConfigDto config, int row, int column, PropertyInfo propertyInfo, ref object value)
        {
        }
        /// <summary>
        /// Converts raw cell text to the property's type. On a bad format it substitutes a default,
        /// records a field error and keeps going, so every row still receives a value.
        /// </summary>
        private object CastExcelValue2ClassValue(SheetConfigDto fieldConfig, int row, PropertyInfo propertyInfo, object value)
        {
            var queryValue = value;
            // Numbers are converted through ToString in the current culture. For example, 12.0
            // becomes "12", which then parses cleanly as int or decimal.
            var queryValueStr = queryValue.ToString();
            if (typeof(Guid) == propertyInfo.PropertyType)
            {
                try
                {
                    // A blank cell gives Guid.Empty with no error. Only non-blank text in a bad
                    // format is reported.
                    queryValue = string.IsNullOrWhiteSpace(queryValueStr) ? Guid.Empty : new Guid(queryValueStr);
                }
                catch (FormatException)
                {
                    queryValue = Guid.Empty;
                    var errorInfo = "【" + fieldConfig.ChnName + "】格式错误，正确格式样式:84B0DE6B-8726-4734-83EE-E12B3AC6129F";
                    AddFieldErrorInfo(fieldConfig, row, errorInfo);
                }
            }
            else if (typeof(DateTime) == propertyInfo.PropertyType)
            {
                try
                {
                    // A blank cell becomes DateTime.MinValue, which is earlier than SqlDateTime's
                    // minimum of 1753-01-01. A blank non-nullable date therefore records the range
                    // error and stores 1753-01-01.
                    var dt = string.IsNullOrWhiteSpace(queryValueStr) ? DateTime.MinValue : DateTime.Parse(queryValueStr);
                    // Limits dates to what SQL Server's datetime accepts, 1753-01-01 to
                    // 9999-12-31.
                    if (System.Data.SqlTypes.SqlDateTime.MinValue.Value <= dt && dt <= System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                    {
                        queryValue = dt;
                    }
                    else
                    {
                        queryValue = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                        var errorInfo = $"【{fieldConfig.ChnName}】值不合理，范围应为:{System.Data.SqlTypes.SqlDateTime.MinValue.Value.ToString("yyyy-MM-dd")}~{System.Data.SqlTypes.SqlDateTime.MaxValue.Value.ToString("yyyy-MM-dd")}";
                        AddFieldErrorInfo(fieldConfig, row, errorInfo);
                    }
                }
                catch (FormatException)
                {
                    queryValue = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                    var errorInfo = "【" + fieldConfig.ChnName + "】格式错误，正确格式样式:2024-04-23";
                    AddFieldErrorInfo(fieldConfig, row, errorInfo);
                }
            }
            else if (typeof(DateTime?) == propertyInfo.PropertyType)
            {
                // A blank nullable date stays null with no error. Unparseable or out-of-range text
                // also gives null, but records an error.
                if (!string.IsNullOrWhiteSpace(queryValueStr))
                {
                    if (DateTime.TryParse(queryValueStr, out var dt))
                    {
                        if (System.Data.SqlTypes.SqlDateTime.MinValue.Value <= dt && dt <= System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                        {
                            queryValue = dt;
                        }
                        else
                        {
                            queryValue = null;
                            var errorInfo = $"【{fieldConfig.ChnName}】值不合理，范围应为:{System.Data.SqlTypes.SqlDateTime.MinValue.Value.ToString("yyyy-MM-dd")}~{System.Data.SqlTypes.SqlDateTime.MaxValue.Value.ToString("yyyy-MM-dd")}";
                            AddFieldErrorInfo(fieldConfig, row, errorInfo);
                        }
                    }
                    else
                    {
                        queryValue = null;
                        var errorInfo = $"【{fieldConfig.ChnName}】格式错误，正确格式样式:2024-04-23";
                        AddFieldErrorInfo(fieldConfig, row, errorInfo);
                    }
                }
                else
                {
                    queryValue = null;
                }
            }
            else if (typeof(int) == propertyInfo.PropertyType || typeof(long) == propertyInfo.PropertyType)
            {
                try
                {
                    // AllowThousands alone permits only digits and group separators. "1,200" gives
                    // 1200, while "-3" or "2.5" record a format error. Blank gives 0 with no
                    // error. The text is parsed as a long and then given the property's own type;
                    // a value beyond that type's range records the same format error.
                    queryValue = Convert.ChangeType(string.IsNullOrWhiteSpace(queryValueStr) ? 0L : long.Parse(queryValueStr, System.Globalization.NumberStyles.AllowThousands), propertyInfo.PropertyType);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // ChangeType gives a zero of the property's own type, int or long, so SetValue
                    // accepts it.
                    queryValue = Convert.ChangeType(0, propertyInfo.PropertyType);
                    var errorInfo = "【" + fieldConfig.ChnName + "】格式错误，正确格式样式:1";
                    AddFieldErrorInfo(fieldConfig, row, errorInfo);
                }

            }
            else if (typeof(string) == propertyInfo.PropertyType)
            {
                // Only trimmed; a numeric cell like 1001 arrives as "1001", and a date cell as
                // culture-formatted date text.
                queryValue = queryValueStr.Trim();
            }
            else if (typeof(decimal) == propertyInfo.PropertyType)
            {
                try
                {
                    // The limit counts the digits before the decimal point in the raw text. For
                    // example, "99999999999999.00" and "3.3333333333333335" parse, while
                    // "123456789012345" (15 digits) is rejected as out of range.
                    if (queryValueStr.Split('.')[0].Count(char.IsDigit) > 14)
                    {
                        queryValue = 0.00m;
                        var errorInfo = "【" + fieldConfig.ChnName + "】超出最大范围，最大范围为:99999999999999.00";
                        AddFieldErrorInfo(fieldConfig, row, errorInfo);                       
                    }
                    else
                    {
                        // NumberStyles.Number allows a sign, group separators and a decimal point,
                        // but not an exponent. A numeric cell of 1e15 or more turns into exponent
                        // text such as "1E+15", so it records the format error instead of the
                        // range error.
                        queryValue = string.IsNullOrWhiteSpace(queryValueStr) ? 0.00m : Math.Round(decimal.Parse(queryValueStr, System.Globalization.NumberStyles.Number), 20, System.MidpointRounding.AwayFromZero);
                    }
                }
                catch (FormatException)
                {
                    queryValue = 0.00m;
                    var errorInfo = "【" + fieldConfig.ChnName + "】格式错误，正确格式样式:1.23";
                    AddFieldErrorInfo(fieldConfig, row, errorInfo);
                }

            }
            // Any type not handled above passes through unchanged.
            return queryValue;
        }

        /// <summary>
        /// For subclass validation: cellIndex is the sheet column. It throws when that column has
        /// no field config on the row's sheet.
        /// </summary>
        public void SetCellErrorInfo(int cellIndex, string info, BaseSheetRowDataDto dto)
        {
            var config = this.ConfigReader.GetFieldConfig(dto.SheetIndex, cellIndex)
                ?? throw new EBizException($"列【{cellIndex}】不存在配置信息");
            AddFieldErrorInfo(config, dto.RowIndex, info);
        }

        /// <summary>
        /// Flags null or an empty ToString result. Whitespace-only text does not count as empty
        /// here.
        /// </summary>
        public void SetIsNullOrEmptyCellErrorInfo(object fieldValue, int cellIndex, string info, BaseSheetRowDataDto dto)
        {
            if (fieldValue == null || string.IsNullOrEmpty(fieldValue.ToString()))
            {
                SetCellErrorInfo(cellIndex, info, dto);
            }
        }

        /// <summary>
        /// Creates ErrorData on demand, so hooks can add errors safely. The column stored is the
        /// config value looked up by EngName under the field's config index, not a scanned cell
        /// position.
        /// </summary>
        public void AddFieldErrorInfo(SheetConfigDto config, int rowIndex, string errorInfo)
        {
            if (this.ErrorData == null)
            {
                this.ErrorData = new List<ExcelImportsError>();
            }
            var columnIndex = this.ConfigReader.GetIntConfig(config.ConfigIndex, config.EngName);
            this.ErrorData.Add(new ExcelImportsError
            {
                RowIndex = rowIndex,
                ErrorInfo = errorInfo,
                ConfigIndex = config.ConfigIndex,
                SheetIndex = config.SheetIndex,
                ColumnIndex = columnIndex
            });
        }
        /// <summary>
        /// Null by default, which turns off the template comparison.
        /// </summary>
        protected virtual string TemplatePath => null;
        /// <summary>
        /// Compares the upload with a template file on disk. A missing path or unreadable template
        /// skips the check, while real differences throw one business exception that lists them.
        /// </summary>
        protected void CheckTemplateMatch(List<int> configIndexs)
        {
            var templatePath = TemplatePath;
            if (string.IsNullOrWhiteSpace(templatePath) || !System.IO.File.Exists(templatePath))
            {
                return;
            }
            IWorkbook templateWorkbook = null;
            try
            {
                using (var templateStream = System.IO.File.OpenRead(templatePath))
                {
                    templateWorkbook = WorkbookFactory.Create(templateStream);
                }
                var differences = CompareWithTemplate(templateWorkbook, configIndexs);
                if (differences.Count > 0)
                {
                    throw new EBizException(BuildTemplateMismatchMessage(templateWorkbook, differences));
                }
            }
            catch (EBizException)
            {
                throw;
            }
            catch (Exception)
            {
                //模板文件读取失败不影响导入流程
            }
            finally
            {
                // Runs on every path, including the rethrow, so the template workbook is always
                // closed once opened.
                templateWorkbook?.Close();
            }
        }
        /// <summary>
        /// Works in stages: sheet names by position first, then field configs by EngName and
        /// column, then title row text. Extra sheets in the upload beyond the template's count are
        /// ignored.
        /// </summary>
        private List<string> CompareWithTemplate(IWorkbook templateWorkbook, List<int> configIndexs)
        {
            var differences = new List<string>();
            for (var i = 0; i < templateWorkbook.NumberOfSheets; i++)
            {
                var templateSheetName = templateWorkbook.GetSheetName(i);
                if (i >= Workbook.NumberOfSheets)
                {
                    differences.Add("缺少工作表「" + templateSheetName + "」");
                    continue;
                }
                var actualSheetName = Workbook.GetSheetName(i);
                if (!string.Equals(templateSheetName, actualSheetName, StringComparison.Ordinal))
                {
                    differences.Add($"第 {i + 1} 个工作表应为「{templateSheetName}」，实际上传为「{actualSheetName}」");
                }
            }
            // Once sheet names differ, the deeper checks are skipped, since configs at the same
            // indexes would not line up.
            if (differences.Count > 0)
            {
                return differences;
            }
            // An unreadable template config means there is nothing to compare, so no difference is
            // reported.
            var templateConfigs = ReadConfigsOrNull(templateWorkbook, configIndexs);
            if (templateConfigs == null)
            {
                return differences;
            }
            var actualConfigs = ReadConfigsOrNull(Workbook, configIndexs);
            // The template's configs are readable but the upload's are not, so a single difference
            // is reported and the rest is skipped.
            if (actualConfigs == null)
            {
                differences.Add("配置工作表缺失或被改动（应保持「中文名、英文名、值」三列）");
                return differences;
            }
            foreach (var configIndex in configIndexs)
            {
                // Entries with an empty EngName are left out of both sides, so they can never
                // count as missing or extra.
                var templateConfigsInSheet = templateConfigs.FindAll(c => c.ConfigIndex == configIndex && !string.IsNullOrEmpty(c.EngName));
                var actualConfigsInSheet = actualConfigs.FindAll(c => c.ConfigIndex == configIndex && !string.IsNullOrEmpty(c.EngName));
                var templateHeaderTexts = GetTemplateHeaderTexts(templateWorkbook, configIndex, templateConfigs);
                foreach (var item in templateConfigsInSheet)
                {
                    var name = GetConfigName(item, templateHeaderTexts);
                    var actual = actualConfigsInSheet.Find(c => string.Equals(c.EngName, item.EngName, StringComparison.Ordinal));
                    if (actual == null)
                    {
                        differences.Add("缺少列「" + name + "」");
                        continue;
                    }
                    // Value holds the column index. The trimmed values are compared as strings, so
                    // "3" and "03" count as moved.
                    if (!string.Equals((actual.Value ?? string.Empty).Trim(), (item.Value ?? string.Empty).Trim(), StringComparison.Ordinal))
                    {
                        differences.Add($"列「{name}」位置被调整（模板为第 {ToExcelColumn(item.Value)} 列，上传文件为第 {ToExcelColumn(actual.Value)} 列）");
                    }
                }
                // The reverse pass reports fields that appear only in the upload.
                foreach (var item in actualConfigsInSheet)
                {
                    if (!templateConfigsInSheet.Exists(c => string.Equals(c.EngName, item.EngName, StringComparison.Ordinal)))
                    {
                        differences.Add("存在模板外的列「" + GetConfigName(item, templateHeaderTexts) + "」");
                    }
                }
            }
            foreach (var configIndex in configIndexs)
            {
                differences.AddRange(CompareSheetHeader(templateWorkbook, configIndex, templateConfigs));
            }
            return differences;
        }
        /// <summary>
        /// Compares normalized title text column by column for each non-blank template title cell.
        /// When the upload lacks the title row, every one is reported as empty; extra upload
        /// columns past the template's last cell are not checked.
        /// </summary>
        private List<string> CompareSheetHeader(IWorkbook templateWorkbook, int configIndex, List<SheetConfigDto> templateConfigs)
        {
            var differences = new List<string>();
            if (!TryGetSheetLayout(templateConfigs, configIndex, out var sheetIndex, out var titleRowIndex))
            {
                return differences;
            }
            if (sheetIndex >= Workbook.NumberOfSheets || sheetIndex >= templateWorkbook.NumberOfSheets)
            {
                return differences;
            }
            var templateTitleRow = templateWorkbook.GetSheetAt(sheetIndex).GetRow(titleRowIndex);
            if (templateTitleRow == null)
            {
                return differences;
            }
            var actualTitleRow = Workbook.GetSheetAt(sheetIndex).GetRow(titleRowIndex);
            for (var columnIndex = 0; columnIndex < templateTitleRow.LastCellNum; columnIndex++)
            {
                var templateText = NormalizeHeaderText(GetCellText(templateTitleRow.GetCell(columnIndex)));
                if (string.IsNullOrEmpty(templateText))
                {
                    continue;
                }
                var actualText = NormalizeHeaderText(GetCellText(actualTitleRow?.GetCell(columnIndex)));
                if (!string.Equals(templateText, actualText, StringComparison.Ordinal))
                {
                    differences.Add($"第 {columnIndex + 1} 列标题应为「{templateText}」，实际上传为「{(string.IsNullOrEmpty(actualText) ? "空" : actualText)}」");
                }
            }
            return differences;
        }
        /// <summary>
        /// Returns false when the config lacks either layout entry or either value is not an
        /// integer. In that case both outputs stay at -1.
        /// </summary>
        private static bool TryGetSheetLayout(List<SheetConfigDto> templateConfigs, int configIndex, out int sheetIndex, out int titleRowIndex)
        {
            sheetIndex = -1;
            titleRowIndex = -1;
            var configsInSheet = templateConfigs.FindAll(c => c.ConfigIndex == configIndex);
            var sheetDataIndexConfig = configsInSheet.Find(c => c.EngName == ImportConst.SheetDataIndex);
            var firstDataRowIndexConfig = configsInSheet.Find(c => c.EngName == ImportConst.FirstDataRowIndex);
            if (sheetDataIndexConfig == null || firstDataRowIndexConfig == null)
            {
                return false;
            }
            if (!int.TryParse(sheetDataIndexConfig.Value, out sheetIndex))
            {
                return false;
            }
            // The title row is the row just above the first data row. For example,
            // FirstDataRowIndex 3 gives title row 2. Values below 1 are rejected.
            if (!int.TryParse(firstDataRowIndexConfig.Value, out var firstDataRowIndex) || firstDataRowIndex < 1)
            {
                return false;
            }
            titleRowIndex = firstDataRowIndex - 1;
            return true;
        }
        /// <summary>
        /// Maps column index to normalized template title text. Columns with blank titles are
        /// omitted, so lookups there fall back to the config names.
        /// </summary>
        private static Dictionary<int, string> GetTemplateHeaderTexts(IWorkbook templateWorkbook, int configIndex, List<SheetConfigDto> templateConfigs)
        {
            var headerTexts = new Dictionary<int, string>();
            if (!TryGetSheetLayout(templateConfigs, configIndex, out var sheetIndex, out var titleRowIndex))
            {
                return headerTexts;
            }
            if (sheetIndex >= templateWorkbook.NumberOfSheets)
            {
                return headerTexts;
            }
            var titleRow = templateWorkbook.GetSheetAt(sheetIndex).GetRow(titleRowIndex);
            if (titleRow == null)
            {
                return headerTexts;
            }
            for (var columnIndex = 0; columnIndex < titleRow.LastCellNum; columnIndex++)
            {
                var text = NormalizeHeaderText(GetCellText(titleRow.GetCell(columnIndex)));
                if (!string.IsNullOrEmpty(text))
                {
                    headerTexts[columnIndex] = text;
                }
            }
            return headerTexts;
        }
        /// <summary>
        /// Turns a zero-based column value into a one-based number for messages, for example "4"
        /// gives "5". Non-numeric values are returned unchanged.
        /// </summary>
        private static string ToExcelColumn(string configValue)
        {
            if (!int.TryParse((configValue ?? string.Empty).Trim(), out var columnIndex))
            {
                return configValue;
            }
            return (columnIndex + 1).ToString();
        }
        /// <summary>
        /// Uses a separate ConfigReader, so the instance's ConfigReader is untouched. It returns
        /// null when any index is out of range or reading throws.
        /// </summary>
        private static List<SheetConfigDto> ReadConfigsOrNull(IWorkbook workbook, List<int> configIndexs)
        {
            try
            {
                foreach (var configIndex in configIndexs)
                {
                    if (configIndex >= workbook.NumberOfSheets || workbook.GetSheetAt(configIndex) == null)
                    {
                        return null;
                    }
                }
                return new ConfigReader().Read(workbook, configIndexs);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Prefers the template title text at the config's column, then the Chinese name, then
        /// EngName.
        /// </summary>
        private static string GetConfigName(SheetConfigDto config, Dictionary<int, string> headerTexts)
        {
            if (int.TryParse((config.Value ?? string.Empty).Trim(), out var columnIndex)
                && headerTexts.TryGetValue(columnIndex, out var text))
            {
                return text;
            }
            if (!string.IsNullOrEmpty(config.ChnName))
            {
                return config.ChnName;
            }
            return config.EngName;
        }
        /// <summary>
        /// Plain text for header comparison only. Numbers use the invariant culture so results
        /// don't depend on the server's locale.
        /// </summary>
        private static string GetCellText(ICell cell)
        {
            if (cell == null)
            {
                return string.Empty;
            }
            switch (cell.CellType)
            {
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Numeric:
                    return cell.NumericCellValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    return cell.StringCellValue;
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Drops ASCII and ideographic spaces everywhere and trims trailing ASCII or full-width
        /// asterisks and colons. For example, "Item Name *" becomes "ItemName" and "Qty：" becomes
        /// "Qty".
        /// </summary>
        private static string NormalizeHeaderText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            return text.Replace(" ", string.Empty).Replace("\u3000", string.Empty).TrimEnd('*', '＊', ':', '：');
        }
        /// <summary>
        /// Names the template by its first sheet and lists at most three differences. For example,
        /// five differences show the first three followed by the total of 5.
        /// </summary>
        private static string BuildTemplateMismatchMessage(IWorkbook templateWorkbook, List<string> differences)
        {
            var templateName = templateWorkbook.NumberOfSheets > 0 ? templateWorkbook.GetSheetName(0) : "导入";
            var digest = string.Join("；", differences.Take(3));
            if (differences.Count > 3)
            {
                digest += $"等 {differences.Count} 处";
            }
            return $"导入文件与「{templateName}」导入模板不匹配：{digest}。请从系统下载最新导入模板，在模板中填写数据后重新导入。";
        }
        /// <summary>
        /// Closes the workbook and drops Data. ErrorData, the configs and the property caches stay
        /// as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.Workbook != null)
                {
                    this.Workbook.Close();
                    this.Workbook = null;
                }
                this.Data = null;
            }
        }
        /// <summary>
        /// Standard dispose pattern; the bool overload lets subclasses add their own cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // 通知垃圾回收器对象已被销毁，不需要调用Finalize方法
            GC.SuppressFinalize(this);
        }
    }
}
