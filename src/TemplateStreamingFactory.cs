/*
 * Turns an XSSF template into a streaming SXSSF workbook by first copying the template into a
 * fresh in-memory skeleton workbook. The skeleton gets the sheets in the same order and
 * visibility, plus column settings, merged regions, freeze panes, print setup, and cell values and
 * styles up to an optional trim row per sheet. Border and fill tables are copied first, so each
 * cloned style can be repointed through index maps, and one StyleCloner caches a skeleton style
 * per template style index. Colourless solid fills are then cleared, the skeleton is wrapped for
 * streaming, and the template theme part is copied into the skeleton package.
 */
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.Model;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;
using System.Xml.Serialization;

namespace BribeVik.Framework.Excel;

public static class TemplateStreamingFactory
{
    /// <summary>
    /// Shared by CopyCtFont and CopyRichString, which deep-copy an XML bean by serializing it to a
    /// string and reading it back.
    /// </summary>
    private static readonly XmlSerializer FontSerializer = new XmlSerializer(typeof(CT_Font));
    private static readonly XmlSerializer RstSerializer = new XmlSerializer(typeof(CT_Rst));

    /// <summary>
    /// Equals SXSSFWorkbook's own default, so Build streams with the library's usual window unless
    /// told otherwise.
    /// </summary>
    public const int DefaultRowAccessWindowSize = SXSSFWorkbook.DEFAULT_WINDOW_SIZE;
    /// <summary>
    /// dataSheetTrimFromRow maps a zero-based sheet index to the first row that is not copied, so
    /// {0: 5} keeps rows 0–4 of the first sheet. The skeleton comes back through the out parameter
    /// and is also the workbook that the returned SXSSF instance wraps.
    /// </summary>
    public static SXSSFWorkbook Build(XSSFWorkbook template, out XSSFWorkbook skeleton, int rowAccessWindowSize = DefaultRowAccessWindowSize, IReadOnlyDictionary<int, int>? dataSheetTrimFromRow = null)
    {
        skeleton = new XSSFWorkbook();
        StylesTable templateStyles = template.GetStylesSource();
        StylesTable skeletonStyles = skeleton.GetStylesSource();
        // These stay empty when either styles table is null; StyleCloner then skips repointing, so
        // the empty arrays are never indexed.
        int[] borderMap = Array.Empty<int>();
        int[] fillMap = Array.Empty<int>();
        if (templateStyles != null && skeletonStyles != null)
        {
            // borderMap[i] is the skeleton index returned for template border i; fillMap does the
            // same for fills. Cloned xfs are later rewritten through these maps.
            borderMap = new int[templateStyles.GetBorders().Count];
            for (int i = 0; i < borderMap.Length; i++)
                borderMap[i] = skeletonStyles.PutBorder(templateStyles.GetBorderAt(i));
            fillMap = new int[templateStyles.GetFills().Count];
            for (int i = 0; i < fillMap.Length; i++)
                fillMap[i] = skeletonStyles.PutFill(templateStyles.GetFillAt(i));
        }
        var styleCloner = new StyleCloner(skeleton, templateStyles, borderMap, fillMap);
        // Sheets are created in template order, so index i refers to the same sheet in both
        // workbooks, which the SetSheetHidden calls rely on.
        for (int i = 0; i < template.NumberOfSheets; i++)
        {
            ISheet source = template.GetSheetAt(i);
            ISheet target = skeleton.CreateSheet(source.SheetName);
            if (template.IsSheetHidden(i))
                skeleton.SetSheetHidden(i, SheetState.Hidden);
            else if (template.IsSheetVeryHidden(i))
                skeleton.SetSheetHidden(i, SheetState.VeryHidden);
            // Widest zero-based column used by merged regions or cells, or -1 for an empty sheet.
            // CopyColumns copies column settings one by one only up to this index.
            int maxUsedColumn = -1;
            for (int r = 0; r < source.NumMergedRegions; r++)
            {
                CellRangeAddress region = source.GetMergedRegion(r);
                if (region.LastColumn > maxUsedColumn) maxUsedColumn = region.LastColumn;
            }
            for (int rowIndex = 0; rowIndex <= source.LastRowNum; rowIndex++)
            {
                IRow sourceRow = source.GetRow(rowIndex);
                if (sourceRow == null) continue;
                // LastCellNum is one past the last cell, so a row with LastCellNum 4 uses column
                // 3; values of 0 or less mean the row has no cells.
                if (sourceRow.LastCellNum > 0 && sourceRow.LastCellNum - 1 > maxUsedColumn)
                    maxUsedColumn = sourceRow.LastCellNum - 1;
            }
            target.DefaultRowHeightInPoints = source.DefaultRowHeightInPoints;
            CopyColumns(source, target, maxUsedColumn, styleCloner, template);
            for (int r = 0; r < source.NumMergedRegions; r++)
                target.AddMergedRegion(source.GetMergedRegion(r));
            CopyFreezePane(source, target);
            CopyPrintSetup(source, target);
            // With no entry, trimFrom is int.MaxValue and every row up to LastRowNum is copied.
            // With trimFrom 5 and LastRowNum 20, copyUpTo is 4. With trimFrom 0, copyUpTo is -1
            // and no rows are copied. Merged regions above are added whatever the trim.
            int trimFrom = dataSheetTrimFromRow != null && dataSheetTrimFromRow.TryGetValue(i, out int cut) ? cut : int.MaxValue;
            int copyUpTo = Math.Min(source.LastRowNum, trimFrom - 1);
            for (int rowIndex = 0; rowIndex <= copyUpTo; rowIndex++)
            {
                IRow sourceRow = source.GetRow(rowIndex);
                if (sourceRow == null) continue;
                // Rows keep their template index; missing rows stay missing in the skeleton.
                IRow targetRow = target.CreateRow(rowIndex);
                targetRow.Height = sourceRow.Height;
                for (int cellIndex = 0; cellIndex < sourceRow.LastCellNum; cellIndex++)
                {
                    ICell sourceCell = sourceRow.GetCell(cellIndex);
                    if (sourceCell == null) continue;
                    ICell targetCell = targetRow.CreateCell(cellIndex);
                    CopyCellValue(sourceCell, targetCell);
                    // Style 0 is cloned too: the skeleton's own style 0 is the library default,
                    // not the template's.
                    targetCell.CellStyle = styleCloner.GetOrClone(sourceCell.CellStyle);
                }
            }
        }
        // Runs after every style is cloned, so fills added by the cloning are also checked before
        // the workbook is wrapped.
        HealColorlessSolidFills(skeleton);
        // useSharedStringsTable is false, so strings in streamed rows are written into the sheet
        // instead of a shared table.
        var sxssf = new SXSSFWorkbook(skeleton, rowAccessWindowSize, compressTmpFiles: false, useSharedStringsTable: false);
        // Copied only when the template has this part and the skeleton does not.
        CopyPackagePart(template, skeleton, "/xl/theme/theme1.xml",
            "application/vnd.openxmlformats-officedocument.theme+xml",
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme");
        return sxssf;
    }

    /// <summary>
    /// Although it is a struct, copies passed by value into CopyColumns share the same dictionary
    /// and workbook references, so every copy sees one cache.
    /// </summary>
    private readonly struct StyleCloner
    {
        private readonly XSSFWorkbook _skeleton;
        private readonly StylesTable _templateStyles;
        private readonly Dictionary<short, ICellStyle> _cache;
        private readonly int[] _borderMap;
        private readonly int[] _fillMap;

        public StyleCloner(XSSFWorkbook skeleton, StylesTable templateStyles, int[] borderMap, int[] fillMap)
        {
            _skeleton = skeleton;
            _templateStyles = templateStyles;
            _borderMap = borderMap;
            _fillMap = fillMap;
            _cache = new Dictionary<short, ICellStyle>();
        }

        /// <summary>
        /// Keyed by the template style's Index, so each template style is cloned at most once per
        /// Build. CloneStyleFrom gives the basic copy. When styles tables exist, the new xf's
        /// borderId and fillId are then rewritten through the maps (template borderId 3 becomes
        /// borderMap[3]), and the template font's XML is copied over the new style's font.
        /// </summary>
        public ICellStyle GetOrClone(ICellStyle templateStyle)
        {
            short key = templateStyle.Index;
            if (_cache.TryGetValue(key, out ICellStyle cached))
                return cached;
            ICellStyle created = _skeleton.CreateCellStyle();
            created.CloneStyleFrom(templateStyle);
            if (_templateStyles != null)
            {
                StylesTable skeletonStyles = _skeleton.GetStylesSource();
                CT_Xf sourceXf = TemplateStreamingFactory.GetCellXf(_templateStyles, templateStyle.Index);
                CT_Xf targetXf = TemplateStreamingFactory.GetCellXf(skeletonStyles, created.Index);
                targetXf.borderId = (uint)_borderMap[(int)sourceXf.borderId];
                targetXf.fillId = (uint)_fillMap[(int)sourceXf.fillId];
                XSSFFont sourceFont = _templateStyles.GetFontAt(templateStyle.FontIndex);
                XSSFFont targetFont = skeletonStyles.GetFontAt(created.FontIndex);
                CopyCtFont(sourceFont.GetCTFont(), targetFont.GetCTFont());
            }
            // Reading these properties makes a style that points at a missing border, fill or font
            // fail here. The failure is rethrown as InvalidOperationException carrying the
            // template style index and a message naming the style sub-table to pre-copy in Build.
            try
            {
                _ = created.BorderTop;
                _ = created.BorderBottom;
                _ = created.BorderLeft;
                _ = created.BorderRight;
                _ = created.FillForegroundColor;
                _ = created.FillBackgroundColor;
                _ = created.FontIndex;
                _ = created.Index;
            }
            catch (System.Exception ex)
            {
                throw new System.InvalidOperationException(
                    $"克隆模板样式 #{key} 失败：骨架样式表缺少被引用的条目（border/fill/font）。" +
                    "请在 TemplateStreamingFactory.Build 中补充对应样式子表的预拷贝。", ex);
            }
            // Cached only after the check passes, so later lookups return the validated style.
            _cache[key] = created;
            return created;
        }
    }

    /// <summary>
    /// Reads StylesTable's non-public xfs list by reflection and returns the entry at the given
    /// index. It throws InvalidOperationException when the field is absent, and the list indexer
    /// throws for an out-of-range index.
    /// </summary>
    private static CT_Xf GetCellXf(StylesTable styles, int index)
    {
        System.Reflection.FieldInfo field = typeof(StylesTable).GetField("xfs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?? throw new System.InvalidOperationException("NPOI StylesTable 内部字段 xfs 不存在，版本不兼容");
        return (CT_Xf)((System.Collections.IList)field.GetValue(styles))[index];
    }

    /// <summary>
    /// Any fill whose pattern is solid but which has neither a foreground nor a background colour
    /// has its pattern set to none.
    /// </summary>
    private static void HealColorlessSolidFills(XSSFWorkbook skeleton)
    {
        StylesTable styles = skeleton.GetStylesSource();
        if (styles == null) return;
        foreach (NPOI.XSSF.UserModel.Extensions.XSSFCellFill fill in styles.GetFills())
        {
            if (fill.GetPatternType() == ST_PatternType.solid
                && fill.GetFillForegroundColor() == null
                && fill.GetFillBackgroundColor() == null)
                fill.SetPatternType(ST_PatternType.none);
        }
    }

    /// <summary>
    /// The serialize–deserialize round trip gives dst fresh child objects, so editing the skeleton
    /// font, for example its color, does not touch the template font. Only the members assigned
    /// below are copied; dst keeps its other members.
    /// </summary>
    private static void CopyCtFont(CT_Font src, CT_Font dst)
    {
        CT_Font cloned;
        using (var writer = new System.IO.StringWriter())
        {
            FontSerializer.Serialize(writer, src);
            using (var reader = new System.IO.StringReader(writer.ToString()))
                cloned = (CT_Font)FontSerializer.Deserialize(reader);
        }
        dst.name = cloned.name;
        dst.b = cloned.b;
        dst.i = cloned.i;
        dst.strike = cloned.strike;
        dst.outline = cloned.outline;
        dst.shadow = cloned.shadow;
        dst.condense = cloned.condense;
        dst.extend = cloned.extend;
        dst.color = cloned.color;
        dst.sz = cloned.sz;
        dst.u = cloned.u;
        dst.vertAlign = cloned.vertAlign;
        dst.scheme = cloned.scheme;
        dst.family = cloned.family;
        dst.charset = cloned.charset;
    }

    /// <summary>
    /// Walks the template worksheet's cols bean through a reflected GetCTWorksheet and dynamic
    /// access. Columns up to maxColumnIndex are set one at a time: width, hidden flag and a cloned
    /// default style. The part of any range beyond that index is appended to the skeleton bean as a
    /// new col entry. Other exceptions are swallowed, leaving the columns only partly copied.
    /// </summary>
    private static void CopyColumns(ISheet templateSheet, ISheet skeletonSheet, int maxColumnIndex, StyleCloner styleCloner, XSSFWorkbook template)
    {
        try
        {
            System.Reflection.MethodInfo getCt = typeof(XSSFSheet).GetMethod("GetCTWorksheet",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (getCt == null || !(templateSheet is XSSFSheet templateXssf) || !(skeletonSheet is XSSFSheet skeletonXssf)) return;
            dynamic templateCts = getCt.Invoke(templateXssf, null);
            dynamic skeletonCts = getCt.Invoke(skeletonXssf, null);
            if (templateCts?.cols == null) return;
            foreach (dynamic cols in (System.Collections.IEnumerable)templateCts.cols)
            {
                if (cols?.col == null) continue;
                CT_Cols tailCols = null;
                foreach (dynamic col in (System.Collections.IEnumerable)cols.col)
                {
                    int cMin = (int)col.min;
                    // col.min and col.max are one-based and inclusive. For min 2, max 5 and
                    // maxColumnIndex 2, c runs over zero-based 1–2 and columns 4–5 go to the tail
                    // entry. When maxColumnIndex is -1, cMax is 0, nothing is set one by one and
                    // the whole range goes to the tail.
                    for (int cMax = (int)System.Math.Min((uint)col.max, (uint)(maxColumnIndex + 1)), c = cMin - 1; c < cMax; c++)
                    {
                        if ((double)col.width > 0)
                        {
                            // Widths are stored in 1/256 character units, so 8.0 becomes 2048,
                            // which is not set.
                            int width = (int)System.Math.Round((double)col.width * 256.0);
                            if (width != 2048) skeletonSheet.SetColumnWidth(c, width);
                        }
                        if (col.hidden) skeletonSheet.SetColumnHidden(c, true);
                        if (col.style > 0)
                            skeletonSheet.SetDefaultColumnStyle(c, styleCloner.GetOrClone(template.GetCellStyleAt((short)col.style)));
                    }
                    if ((uint)col.max > (uint)(maxColumnIndex + 1))
                    {
                        if (tailCols == null)
                        {
                            tailCols = new CT_Cols();
                            skeletonCts.cols.Add(tailCols);
                        }
                        // min is at least maxColumnIndex + 2, the first one-based column not
                        // handled per column, and never below the range's own start.
                        var tail = new CT_Col { min = (uint)System.Math.Max(maxColumnIndex + 2, cMin), max = col.max, width = col.width, widthSpecified = col.widthSpecified,
                            hidden = col.hidden, bestFit = col.bestFit, customWidth = col.customWidth, phonetic = col.phonetic,
                            outlineLevel = col.outlineLevel, collapsed = col.collapsed, collapsedSpecified = col.collapsedSpecified};
                        // The tail must reference the skeleton's cloned style index, not the
                        // template's.
                        if (col.style > 0) tail.style = (uint)styleCloner.GetOrClone(template.GetCellStyleAt((short)col.style)).Index;
                        tailCols.col.Add(tail);
                    }
                }
            }
        }
        // The style-clone diagnostic is not swallowed, so Build fails with it.
        catch (System.Exception ex) when (ex is not System.InvalidOperationException) { }
    }

    private static void CopyFreezePane(ISheet source, ISheet target)
    {
        PaneInformation pane = source.PaneInformation;
        // Copied only for a freeze pane with at least one positive split; split panes and empty
        // pane information are ignored.
        if (pane == null || !pane.IsFreezePane()) return;
        short colSplit = pane.VerticalSplitPosition;
        short rowSplit = pane.HorizontalSplitPosition;
        if (colSplit <= 0 && rowSplit <= 0) return;
        target.CreateFreezePane(colSplit, rowSplit);
    }

    /// <summary>
    /// Settings are copied one by one, and any exception stops the copy and leaves the rest at the
    /// target's defaults. Scale is copied only within 10–400.
    /// </summary>
    private static void CopyPrintSetup(ISheet source, ISheet target)
    {
        try
        {
            IPrintSetup s = source.PrintSetup;
            IPrintSetup t = target.PrintSetup;
            if (s == null || t == null) return;
            t.PaperSize = s.PaperSize;
            if (s.Scale >= 10 && s.Scale <= 400) t.Scale = s.Scale;
            t.Landscape = s.Landscape;
            t.NoOrientation = s.NoOrientation;
            t.FitWidth = s.FitWidth;
            t.FitHeight = s.FitHeight;
            t.Copies = s.Copies;
            t.PageStart = s.PageStart;
            t.UsePage = s.UsePage;
            t.Draft = s.Draft;
            t.NoColor = s.NoColor;
            t.LeftToRight = s.LeftToRight;
            target.SetMargin(MarginType.LeftMargin, source.GetMargin(MarginType.LeftMargin));
            target.SetMargin(MarginType.RightMargin, source.GetMargin(MarginType.RightMargin));
            target.SetMargin(MarginType.TopMargin, source.GetMargin(MarginType.TopMargin));
            target.SetMargin(MarginType.BottomMargin, source.GetMargin(MarginType.BottomMargin));
            target.SetMargin(MarginType.HeaderMargin, source.GetMargin(MarginType.HeaderMargin));
            target.SetMargin(MarginType.FooterMargin, source.GetMargin(MarginType.FooterMargin));
        }
        catch { }
    }

    /// <summary>
    /// Plain text is used when there are no formatting runs or no CT_Rst bean. Otherwise the bean
    /// is deep-copied so the skeleton cell does not share it with the template, and any exception
    /// falls back to plain text.
    /// </summary>
    private static void CopyRichString(XSSFRichTextString source, ICell target)
    {
        if (source == null) return;
        string plain = source.String ?? string.Empty;
        try
        {
            if (source.NumFormattingRuns <= 0) { target.SetCellValue(plain); return; }
            CT_Rst ct = source.GetCTRst();
            if (ct == null) { target.SetCellValue(plain); return; }
            CT_Rst cloned;
            using (var writer = new System.IO.StringWriter())
            {
                RstSerializer.Serialize(writer, ct);
                using (var reader = new System.IO.StringReader(writer.ToString()))
                    cloned = (CT_Rst)RstSerializer.Deserialize(reader);
            }
            target.SetCellValue(new XSSFRichTextString(cloned));
        }
        catch { target.SetCellValue(plain); }
    }

    /// <summary>
    /// Copies a package part byte for byte through a memory buffer, then links it to the target
    /// workbook part with an internal relationship of the given type. It returns early if the
    /// source lacks the part or the target already has one.
    /// </summary>
    private static void CopyPackagePart(XSSFWorkbook source, XSSFWorkbook target, string partName, string contentType, string relationshipType)
    {
        var partUri = new System.Uri(partName, System.UriKind.Relative);
        NPOI.OpenXml4Net.OPC.OPCPackage sourcePackage = source.Package;
        if (!sourcePackage.PartExists(partUri)) return;
        NPOI.OpenXml4Net.OPC.OPCPackage targetPackage = target.Package;
        if (targetPackage.PartExists(partUri)) return;
        using (System.IO.Stream input = sourcePackage.GetPart(partUri).GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read))
        {
            using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
            {
                input.CopyTo(buffer);
                using (System.IO.Stream output = targetPackage.CreatePart(partUri, contentType).GetStream(System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    output.Write(buffer.ToArray(), 0, (int)buffer.Length);
            }
        }
        target.GetPackagePart().AddRelationship(partUri, NPOI.OpenXml4Net.OPC.TargetMode.Internal, relationshipType);
    }

    /// <summary>
    /// For formulas only the formula text is copied. Blank and other cell types set no value,
    /// though Build still creates and styles the cell.
    /// </summary>
    private static void CopyCellValue(ICell source, ICell target)
    {
        switch (source.CellType)
        {
            case CellType.Formula:
                target.SetCellFormula(source.CellFormula);
                break;
            case CellType.Numeric:
                target.SetCellValue(source.NumericCellValue);
                break;
            case CellType.Boolean:
                target.SetCellValue(source.BooleanCellValue);
                break;
            case CellType.Error:
                target.SetCellErrorValue(source.ErrorCellValue);
                break;
            case CellType.String:
                if (source.RichStringCellValue is XSSFRichTextString rich)
                    CopyRichString(rich, target);
                else
                    target.SetCellValue(source.StringCellValue);
                break;
        }
    }
}
