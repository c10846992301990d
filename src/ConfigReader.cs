/*
 * Loads import settings from one or more three-column worksheets (Chinese name, English name,
 * value) and answers later lookups from in-memory indexes. Read is the entry point: it collects
 * every non-empty row, gives each entry the data sheet index named by its sheet's SheetDataIndex
 * row, then rebuilds all lookup dictionaries, so every getter reflects only the latest Read. Each
 * entry is indexed under both its data sheet index and its config sheet index, so callers can
 * query by either. CheckConfigs is a separate pass over the list Read returns and demands the
 * class and first-data-row entries.
 */
using BribeVik.Framework.Excel.Dtos;
using NPOI.SS.UserModel;

namespace BribeVik.Framework.Excel;

public class ConfigReader
{

    /// <summary>
    /// Keyed "{index}_{EngName}" under both the data sheet and the config sheet index;
    /// GetIntConfig, GetStringConfig and GetFieldConfig by name all read from it.
    /// </summary>
    private readonly Dictionary<string, SheetConfigDto> _dictionaryConfigs = new Dictionary<string, SheetConfigDto>();
    /// <summary>
    /// Memo of successful column lookups; only hits are stored, so an unconfigured column is looked
    /// up in _dictionary4Property again on every call.
    /// </summary>
    private readonly Dictionary<(int index, int column), SheetConfigDto> _columnConfigCache = new();
    /// <summary>
    /// Keyed "{index}_{Value}" and maps a column number written in the value cell back to its
    /// entry, e.g. value "4" on data sheet 1 gives key "1_4".
    /// </summary>
    private readonly Dictionary<string, SheetConfigDto> _dictionary4Property = new Dictionary<string, SheetConfigDto>();
    /// <summary>
    /// Highest integer Value per data sheet index; it is keyed only by SheetIndex, never by
    /// ConfigIndex.
    /// </summary>
    private readonly Dictionary<int, int> _maxColumnBySheetIndex = new();
    /// <summary>
    /// 读取配置项
    /// </summary>
    /// <param name="workbook"></param>
    /// <param name="configIndexs">配置表格index</param>
    /// <returns></returns>
    public List<SheetConfigDto> Read(IWorkbook workbook, List<int> configIndexs)
    {
        var configs = new List<SheetConfigDto>();
        foreach (var configIndex in configIndexs)
        {
            var configSheet = workbook.GetSheetAt(configIndex);
            var rows = configSheet.LastRowNum;
            var firstRow = configSheet.FirstRowNum;
            // Counts the cells present in row 0, so that row must hold exactly three cells or the
            // sheet is rejected.
            var columns = configSheet.GetRow(0).Cells.Count;
            var firstColumn = 0;
            //配置只能配3列
            if (columns - firstColumn != 3)
                throw new EBizException(string.Format("工作表:【{0}】配置错误，应该是【中文名，英文名,值】三列", configSheet.SheetName));
            // The loop includes LastRowNum, and the row checked above is read as an entry like any
            // other row.
            for (int i = firstRow; i < rows + 1; i++)
            {
                var row = configSheet.GetRow(i);
                if (row != null)
                {
                    var valueCell = row.GetCell(firstColumn + 2);
                    var chnNameCell = row.GetCell(firstColumn + 0);
                    var engNameCell = row.GetCell(firstColumn + 1);
                    // A row is kept when any of its three cells exists, even if only one of them
                    // is filled.
                    if (chnNameCell != null || engNameCell != null || valueCell != null)
                    {
                        // Non-string cells are read as numbers and printed, so a cell holding 5
                        // yields "5", which int.TryParse later accepts.
                        var value = valueCell != null ? (valueCell.CellType != CellType.String ? valueCell.NumericCellValue.ToString() : valueCell.StringCellValue) ?? string.Empty : string.Empty;
                        SheetConfigDto config = new SheetConfigDto()
                        {
                            ConfigIndex = configIndex,
                            ChnName = chnNameCell != null ? chnNameCell.StringCellValue ?? string.Empty : string.Empty,
                            EngName = engNameCell != null ? engNameCell.StringCellValue : null,
                            Value = value
                        };
                        configs.Add(config);
                    }
                }
            }
        }
        // Must run before the dictionaries are built, because their keys include SheetIndex; it
        // throws if a sheet lacks exactly one integer SheetDataIndex entry.
        SetSheetIndex(configs, configIndexs);
        // All four dictionaries are emptied on every Read, so entries from an earlier workbook
        // never reach later lookups.
        _dictionaryConfigs.Clear();
        _dictionary4Property.Clear();
        _columnConfigCache.Clear();
        _maxColumnBySheetIndex.Clear();
        foreach (var config in configs)
        {
            // Dictionary.Add throws on a repeated key, so each English name must be unique per
            // index, and an entry whose SheetIndex equals its ConfigIndex collides with itself.
            _dictionaryConfigs.Add($"{config.SheetIndex}_{config.EngName}", config);
            _dictionaryConfigs.Add($"{config.ConfigIndex}_{config.EngName}", config);
            // The three bookkeeping entries stay out of the column map and the maximum; other
            // entries such as DtoClassName still enter _dictionary4Property, and are left out of
            // the maximum only when their value is not an integer.
            if (config.EngName != ImportConst.SheetDataIndex && config.EngName != ImportConst.FirstDataRowIndex && config.EngName != ImportConst.ErrorCoumnIndex)
            {
                _dictionary4Property.Add($"{config.SheetIndex}_{config.Value}", config);
                _dictionary4Property.Add($"{config.ConfigIndex}_{config.Value}", config);
                if (int.TryParse(config.Value, out int column))
                {
                    // Keeps a running maximum, e.g. values "2", "7" and "4" on sheet 1 leave 7.
                    if (!_maxColumnBySheetIndex.TryGetValue(config.SheetIndex, out int currentMax) || column > currentMax)
                    {
                        _maxColumnBySheetIndex[config.SheetIndex] = column;
                    }
                }
            }
        }
        return configs;
    }

    private void SetSheetIndex(List<SheetConfigDto> configs, List<int> configIndexs)
    {
        foreach (var configIndex in configIndexs)
        {
            // Only this sheet's entries are searched: the others' SheetIndex is still 0 here.
            var sheetConfigs = configs.FindAll(f => f.ConfigIndex == configIndex);
            var sheetIndex = GetIntConfig(sheetConfigs, configIndex, ImportConst.SheetDataIndex);
            foreach (var config in sheetConfigs)
                config.SheetIndex = sheetIndex;
        }
    }
    /// <summary>
    /// 检查配置是否有异常
    /// </summary>
    /// <param name="configs"></param>
    /// <param name="workbook"></param>
    /// <param name="configIndexs"></param>
    public void CheckConfigs(List<SheetConfigDto> configs, IWorkbook workbook, List<int> configIndexs)
    {
        // Works only on the list Read returned; SheetDataIndex is not checked again here because
        // Read already demands it.
        foreach (var configIndex in configIndexs)
        {
            var thisConfigs = configs.FindAll(f => f.ConfigIndex == configIndex);
            var sheetName = workbook.GetSheetName(configIndex);
            //配置类不为空
            if (!thisConfigs.Exists(e => e.EngName == ImportConst.DtoClassName))
                throw new EBizException(string.Format("配置工作表【{0}】不存在【对应的类】配置", sheetName));
            //配置数据行不为空
            if (!thisConfigs.Exists(e => e.EngName == ImportConst.FirstDataRowIndex))
                throw new EBizException(string.Format("配置工作表【{0}】不存在【起始数据行】配置", sheetName));
        }
    }

    public int GetIntConfig(int index, string configEngName)
    {
        int result = 0;
        // The index may be a data sheet or a config sheet index, since Read stores both keys. A
        // missing entry returns 0 instead of throwing; only a non-integer value throws.
        if (_dictionaryConfigs.TryGetValue($"{index}_{configEngName}", out var config))
        {
            if (!int.TryParse(config.Value, out result))
                throw new EBizException(string.Format(" 配置【{0}】不为整数", configEngName));
        }
        return result;
    }

    private int GetIntConfig(List<SheetConfigDto> configs, int index, string configEngName)
    {
        int result;
        // Matches on either index, so it works both before and after SheetIndex is set; zero
        // matches, several matches and a non-integer value each throw.
        var thisConfig = configs.FindAll(f => (f.ConfigIndex == index || f.SheetIndex == index) && f.EngName == configEngName);
        if (thisConfig.Count > 0)
        {
            if (thisConfig.Count != 1)
                throw new EBizException(string.Format("存在多个配置【{0}】", configEngName));
            if (!int.TryParse(thisConfig[0].Value, out result))
                throw new EBizException(string.Format("配置【{0}】不为整数", configEngName));
        }
        else
            throw new EBizException(string.Format("不存在配置【{0}】", configEngName));
        return result;
    }
    public string GetStringConfig(int index, string configEngName)
    {

        string? result = null;
        // Unlike GetIntConfig, this method throws when the entry is missing.
        if (_dictionaryConfigs.TryGetValue($"{index}_{configEngName}", out var config))
        {
            result = config.Value;
        }
        else
            throw new EBizException(string.Format("工作表:【{0}】配置错误，应该是【中文名，英文名,值】三列", configEngName));
        return result;

    }
    public SheetConfigDto GetFieldConfig(int index, string name)
    {
        // Looks the entry up by its English name, not by column, and throws when it is absent.
        if (!_dictionaryConfigs.TryGetValue($"{index}_{name}", out var config))
        {
            throw new EBizException("属性【" + name + "】不存在配置信息");
        }
        return config;
    }

    public SheetConfigDto GetFieldConfig(int index, int column)
    {
        var cacheKey = (index, column);
        if (_columnConfigCache.TryGetValue(cacheKey, out var cachedConfig))
        {
            return cachedConfig;
        }

        // The column is formatted as plain decimal, so a value cell holding "04" never matches
        // column 4.
        if (!_dictionary4Property.TryGetValue($"{index}_{column}", out var config))
        {
            // An unconfigured column gives null, so callers skip it.
            return null;
        }

        _columnConfigCache.Add(cacheKey, config);
        return config;
    }

    public int GetMaxColumnIndex(int index)
    {
        // -1 means no integer-valued entry exists for this index; config sheet indexes are never
        // keys here, so querying one also gives -1.
        if (!_maxColumnBySheetIndex.TryGetValue(index, out var maxColumn))
        {
            return -1;
        }
        return maxColumn;
    }
}
