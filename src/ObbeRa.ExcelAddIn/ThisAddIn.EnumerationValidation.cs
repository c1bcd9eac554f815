/*
 * Re-attaches in-cell list validations to worksheet cells that the import map links to enumeration
 * sets, and copies the reported flags held in the workbook's Index and TableData sheets back into
 * the import map. ReapplyEnumerationValidations works sheet by sheet: it lifts sheet protection,
 * validates template cells, then validates the dimension selector cells found by
 * AspectDimensionSelectors, and finally restores protection. A selector's enumeration set is
 * chosen by EnumSetIdForDimension from the members the map pairs with that dimension.
 * ApplyWorkbookReportingStateToImportMap reads Index rows into filing indicators, and reads
 * TableData rows before Index rows into each table's reported flag. Other helpers build hashed or
 * sanitized defined names and absolute single-column range formulas.
 */
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Penguin.Importing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// enumRangeNames maps an enumeration set ID to a workbook defined name used as the list
        /// source. Sheets outside sheetNames, or not found in the workbook, are left untouched.
        /// </summary>
        private static void ReapplyEnumerationValidations(Workbook workbook, XbrlImportMap map, IReadOnlyCollection<string> sheetNames, IReadOnlyDictionary<string, string> enumRangeNames)
        {
            // The set and the grouping both ignore case, so a sheet listed as "a" still matches
            // templates naming "A".
            HashSet<string> sheets = new HashSet<string>(sheetNames, StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, CellTemplateImportMap> group in map.CellTemplates.Where(template => sheets.Contains(template.SheetName)).GroupBy(template => template.SheetName, StringComparer.OrdinalIgnoreCase))
            {
                Worksheet worksheet = FindWorksheet(workbook, group.Key);
                if (worksheet == null) continue;
                // The flag is declared outside the try so the finally block can re-protect the
                // sheet even when a later step throws.
                bool wasProtected = false;
                try
                {
                    wasProtected = worksheet.ProtectContents;
                    if (wasProtected) worksheet.Unprotect();
                    // Only templates with an enumeration set are used, and each address is
                    // validated once; when several templates share a cell, the first one's set
                    // wins.
                    foreach (CellTemplateImportMap template in group.Where(t => t.EnumSetId.Length > 0).GroupBy(t => t.Address, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                    {
                        // Two separate checks give separate traces: the set has no range name, or
                        // the name is not defined in the workbook.
                        if (!enumRangeNames.TryGetValue(template.EnumSetId, out string rangeName))
                        {
                            WriteTrace("ReapplyEnumerationValidations skipped missing enum range for " + template.EnumSetId + " at " + worksheet.Name + "!" + template.Address);
                            continue;
                        }
                        if (!WorkbookNameExists(workbook, rangeName))
                        {
                            WriteTrace("ReapplyEnumerationValidations skipped missing name " + rangeName + " for " + worksheet.Name + "!" + template.Address);
                            continue;
                        }
                        try
                        {
                            // For a merged cell the validation covers the whole merge area, not
                            // just its top-left cell.
                            ApplyListValidation(MergeAreaOrSelf(worksheet.Range[template.Address]), rangeName);
                        }
                        catch (Exception ex)
                        {
                            // A failure is traced and the loop goes on, so one bad cell does not
                            // stop the rest of the sheet.
                            WriteTrace("ReapplyEnumerationValidations failed for " + worksheet.Name + "!" + template.Address + " using =" + rangeName + ": " + ex.GetType().Name + " " + ex.Message);
                        }
                    }
                    // Second pass: the header or sheet-level cells that choose a dimension member
                    // get the same list validation as template cells.
                    foreach ((int row, int column, string enumSetId) selector in AspectDimensionSelectors(map, group.Key))
                    {
                        if (!enumRangeNames.TryGetValue(selector.enumSetId, out string rangeName))
                        {
                            WriteTrace("ReapplyEnumerationValidations skipped missing enum range for sheet selector " + selector.enumSetId + " at " + worksheet.Name + "!" + selector.row.ToString(CultureInfo.InvariantCulture) + ":" + selector.column.ToString(CultureInfo.InvariantCulture));
                            continue;
                        }
                        if (!WorkbookNameExists(workbook, rangeName))
                        {
                            WriteTrace("ReapplyEnumerationValidations skipped missing name " + rangeName + " for sheet selector " + worksheet.Name + "!" + selector.row.ToString(CultureInfo.InvariantCulture) + ":" + selector.column.ToString(CultureInfo.InvariantCulture));
                            continue;
                        }
                        try
                        {
                            // Selector coordinates are 1-based and already filtered to be above
                            // zero, so Cells accepts them directly.
                            ApplyListValidation(MergeAreaOrSelf((Excel.Range)worksheet.Cells[selector.row, selector.column]), rangeName);
                        }
                        catch (Exception ex)
                        {
                            WriteTrace("ReapplyEnumerationValidations failed for sheet selector " + worksheet.Name + "!" + selector.row.ToString(CultureInfo.InvariantCulture) + ":" + selector.column.ToString(CultureInfo.InvariantCulture) + " using =" + rangeName + ": " + ex.GetType().Name + " " + ex.Message);
                        }
                    }
                }
                finally
                {
                    if (wasProtected)
                    {
                        // Errors while re-protecting are ignored so they do not hide an exception
                        // thrown in the try block.
                        try { worksheet.Protect(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Passing a null sheet name takes selectors from every sheet; the same set ID can appear
        /// more than once.
        /// </summary>
        private static IEnumerable<string> AspectDimensionEnumerationSetIds(XbrlImportMap map)
        {
            return AspectDimensionSelectors(map, null).Select(selector => selector.enumSetId);
        }

        /// <summary>
        /// Each template dimension points to the cell holding its member. If AddressParts gives row
        /// 5, column 3, a "row" dimension with SourceColumn 2 yields (5,2), a "column" dimension
        /// with SourceRow 4 yields (4,3), and a "sheet" dimension uses both source fields. Any
        /// other source stays at (0,0) and is dropped by the positive-coordinate filter.
        /// </summary>
        private static IEnumerable<(int row, int column, string enumSetId)> AspectDimensionSelectors(XbrlImportMap map, string? sheetName)
        {
            return map.CellTemplates
                .Where(template => sheetName == null || template.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(template =>
                {
                    (int row, int column) = AddressParts(template.Address);
                    return template.Dimensions.Select(dimension =>
                    {
                        int selectorRow = 0;
                        int selectorColumn = 0;
                        if (dimension.Source.Equals("row", StringComparison.OrdinalIgnoreCase))
                        {
                            selectorRow = row;
                            selectorColumn = dimension.SourceColumn;
                        }
                        else if (dimension.Source.Equals("column", StringComparison.OrdinalIgnoreCase))
                        {
                            selectorRow = dimension.SourceRow;
                            selectorColumn = column;
                        }
                        else if (dimension.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase))
                        {
                            selectorRow = dimension.SourceRow;
                            selectorColumn = dimension.SourceColumn;
                        }
                        // The dimension travels with the coordinates for grouping and for the set
                        // lookup.
                        return (row: selectorRow, column: selectorColumn, dimension);
                    });
                })
                .Where(selector => selector.row > 0 && selector.column > 0)
                .GroupBy(selector => selector.row.ToString(CultureInfo.InvariantCulture) + "|" + selector.column.ToString(CultureInfo.InvariantCulture) + "|" + DimensionKey(selector.dimension.Dimension), StringComparer.Ordinal)
                .Select(group =>
                {
                    var first = group.First();
                    // Grouping on row, column and dimension key means templates sharing a row
                    // header produce one selector. Selectors whose dimension has no matching set
                    // get an empty ID and are removed.
                    return (first.row, first.column, enumSetId: EnumSetIdForDimension(map, first.dimension.Dimension));
                })
                .Where(selector => selector.enumSetId.Length > 0);
        }

        /// <summary>
        /// Gathers the raw member QNames the map pairs with this dimension and picks the
        /// enumeration set with the most of them among its options, breaking ties by ordinal Id.
        /// For members {a,b,c}, set X with options a,b loses to Y with a,b,c; if both matched two,
        /// "X" would win. Returns "" when there are no members or no set overlaps.
        /// </summary>
        private static string EnumSetIdForDimension(XbrlImportMap map, QNameInfo dimension)
        {
            HashSet<string> members = new HashSet<string>(map.DimensionValues
                    .Where(value => QNameEquals(value.Dimension, dimension))
                    .Select(value => RawQName(value.Member))
                    .Where(raw => raw.Length > 0), StringComparer.Ordinal);
            if (members.Count == 0) return "";
            return map.EnumerationSets
                .Where(set => set.Options.Any(option => members.Contains(option.RawQName)))
                .OrderByDescending(set => set.Options.Count(option => members.Contains(option.RawQName)))
                .ThenBy(set => set.Id, StringComparer.Ordinal)
                .Select(set => set.Id)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// The raw text is part of the key, so two dimensions with the same namespace and local
        /// name but different raw forms group apart.
        /// </summary>
        private static string DimensionKey(QNameInfo dimension)
        {
            return dimension.NamespaceUri + "|" + dimension.LocalName + "|" + dimension.Raw;
        }

        private static Excel.Range MergeAreaOrSelf(Excel.Range range)
        {
            // If reading MergeArea throws, the given range itself is used.
            try { return range.MergeArea; }
            catch { return range; }
        }

        /// <summary>
        /// A range that already has validation is modified in place, and one without gets a new
        /// rule. Either way it becomes a stop-alert list whose source is "=" plus the defined name.
        /// </summary>
        private static void ApplyListValidation(Excel.Range range, string rangeName)
        {
            if (RangeHasValidation(range))
                range.Validation.Modify(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Type.Missing, "=" + rangeName, Type.Missing);
            else
                range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Type.Missing, "=" + rangeName, Type.Missing);
            // Blank cells pass validation, and the drop-down arrow is shown.
            range.Validation.IgnoreBlank = true;
            range.Validation.InCellDropdown = true;
        }

        private static bool WorkbookNameExists(Workbook workbook, string name)
        {
            try
            {
                // A lookup that throws for any reason counts as the name being absent.
                workbook.Names.Item(name, Type.Missing, Type.Missing);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool RangeHasValidation(Excel.Range range)
        {
            // Reading Validation.Type throws when the range has no validation, and that throw is
            // what marks absence.
            try { _ = range.Validation.Type; return true; }
            catch { return false; }
        }

        /// <summary>
        /// Builds a 32-bit FNV-1a hash over the ID's UTF-16 chars; uint arithmetic wraps on
        /// overflow. The result is "pp_enum_" plus 8 lowercase hex digits. If that name is already
        /// in usedNames it tries "_2", "_3" and so on. The chosen name is added to usedNames, which
        /// the caller shares across calls.
        /// </summary>
        private static string EnumValidationName(string enumSetId, HashSet<string> usedNames)
        {
            uint hash = 2166136261;
            foreach (char ch in enumSetId)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            string baseName = "pp_enum_" + hash.ToString("x8", CultureInfo.InvariantCulture);
            string candidate = baseName;
            int index = 2;
            while (!usedNames.Add(candidate))
            {
                candidate = baseName + "_" + index.ToString(CultureInfo.InvariantCulture);
                index++;
            }
            return candidate;
        }

        private static string SheetRangeFormula(string sheetName, string column, int firstRow, int lastRow)
        {
            // Quotes in the sheet name are doubled inside the quoted name: sheet Q's, column A,
            // rows 2 to 5 gives 'Q''s'!$A$2:$A$5.
            return "'" + sheetName.Replace("'", "''") + "'!$" + column + "$" + firstRow.ToString(CultureInfo.InvariantCulture) + ":$" + column + "$" + lastRow.ToString(CultureInfo.InvariantCulture);
        }

        private static string DefinedName(string value)
        {
            // Every char other than ASCII letters, digits, underscore and dot becomes "_", and
            // "pp_" is prefixed when the result is empty or starts with a digit or dot. For
            // example "1.a-b" becomes "pp_1.a_b". Names are cut to 240 chars.
            string name = Regex.Replace(value, "[^A-Za-z0-9_\\.]", "_");
            if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_')) name = "pp_" + name;
            return name.Length <= 240 ? name : name.Substring(0, 240);
        }

        /// <summary>
        /// Each reportable Index row maps to a filing indicator: its base table code for z-node
        /// rows, otherwise its own code. The indicator is filed when that row, or any reportable
        /// row naming the code as its parent, is reported. So if z-node T.2 of parent T is
        /// reported, T is filed even when T.1 is not.
        /// </summary>
        private static void ApplyWorkbookReportingStateToImportMap(Workbook workbook, XbrlImportMap map)
        {
            Dictionary<string, IndexTableInfo> indexRows = ReadIndexRows(workbook);
            foreach (IndexTableInfo row in indexRows.Values.Where(row => row.IsReportable))
            {
                string indicatorCode = row.ParentCode.Length > 0 ? row.ParentCode : row.Code;
                bool filed = row.Reported ||
                    indexRows.Values.Any(other => other.IsReportable && other.ParentCode.Equals(indicatorCode, StringComparison.OrdinalIgnoreCase) && other.Reported);
                // Existing indicators are matched ignoring case and updated; missing ones are
                // added. Sibling z-node rows recompute the same value.
                FilingIndicatorInfoMap? existing = map.FilingIndicators.FirstOrDefault(f => f.Value.Equals(indicatorCode, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    map.FilingIndicators.Add(new FilingIndicatorInfoMap { Value = indicatorCode, Filed = filed });
                }
                else
                {
                    existing.Filed = filed;
                }
            }

            List<TableDataReportState> tableDataStates = ReadTableDataReportStates(workbook);
            foreach (TableImportMap table in map.Tables)
            {
                // TableData takes precedence. A table with no TableData entry falls back to the
                // Index row with its code, and a table with neither keeps its current flag.
                TableDataReportState tableDataState = tableDataStates.FirstOrDefault(s => s.SheetName.Equals(table.SheetName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(tableDataState.SheetName))
                {
                    table.Reported = tableDataState.Reported;
                    continue;
                }

                if (indexRows.TryGetValue(table.Code, out IndexTableInfo row))
                {
                    table.Reported = row.Reported;
                }
            }
        }

        /// <summary>
        /// Reads TableData from row 2 down: the code comes from column N, or from column J when N
        /// is empty, with column K as the sheet name and column L as the reported flag. Rows
        /// missing a code or a sheet name are skipped, and only "Yes", in any case, counts as
        /// reported.
        /// </summary>
        private static List<TableDataReportState> ReadTableDataReportStates(Workbook workbook)
        {
            List<TableDataReportState> states = new List<TableDataReportState>();
            Worksheet? tableDataSheet = FindWorksheet(workbook, "TableData");
            if (tableDataSheet == null) return states;
            int lastRow = LastUsedRow(tableDataSheet, 10, 11, 12, 14);
            for (int row = 2; row <= lastRow; row++)
            {
                string code = CellText((Excel.Range)tableDataSheet.Cells[row, 14]);
                if (code.Length == 0)
                    code = CellText((Excel.Range)tableDataSheet.Cells[row, 10]);
                string sheetName = CellText((Excel.Range)tableDataSheet.Cells[row, 11]);
                if (code.Length == 0 || sheetName.Length == 0) continue;
                states.Add(new TableDataReportState(code, sheetName, CellText((Excel.Range)tableDataSheet.Cells[row, 12]).Equals("Yes", StringComparison.OrdinalIgnoreCase)));
            }
            return states;
        }

        private static Dictionary<string, IndexTableInfo> ReadIndexRows(Workbook workbook)
        {
            Dictionary<string, IndexTableInfo> rows = new Dictionary<string, IndexTableInfo>(StringComparer.OrdinalIgnoreCase);
            Worksheet? index = FindWorksheet(workbook, "Index");
            if (index == null) return rows;
            // Index columns: B code, C name, D reported, E row type, G base table code. Row 1 is
            // the header, and for a repeated code the first row wins.
            int lastRow = LastUsedRow(index, 2, 4, 5, 7);
            for (int row = 2; row <= lastRow; row++)
            {
                string code = CellText((Excel.Range)index.Cells[row, 2]);
                if (code.Length == 0 || rows.ContainsKey(code)) continue;
                string rowType = CellText((Excel.Range)index.Cells[row, 5]);
                // A z-parent row only groups its z-node rows, and each z-node row names that
                // parent as its base table code.
                string parentCode = rowType.Equals("z-node", StringComparison.OrdinalIgnoreCase) ? CellText((Excel.Range)index.Cells[row, 7]) : "";
                // Every row except a z-parent row is reportable, and only "Yes" in column D, in
                // any case, counts as reported.
                rows[code] = new IndexTableInfo(
                    row,
                    code,
                    CellText((Excel.Range)index.Cells[row, 3]),
                    CellText((Excel.Range)index.Cells[row, 4]).Equals("Yes", StringComparison.OrdinalIgnoreCase),
                    !rowType.Equals("z-parent", StringComparison.OrdinalIgnoreCase),
                    parentCode);
            }
            return rows;
        }

    }
}
