/*
 * Builds the side pane's current-table and current-cell details for the active Excel sheet and
 * selection. UpdateSidePaneContext resolves the active sheet to a table entry from the workbook
 * snapshot. It then asks CurrentTableDetails and CurrentCellDetails for label/value rows, which
 * combine row and column codes, metadata from an import map, and the cell's comment. The import
 * map and label resolver are loaded from a saved copy of the workbook on a worker thread behind a
 * progress dialog. They are kept in shared fields and reused while the workbook path matches.
 * Labels are shown as "label (code)" only when a resolved label differs from the raw qualified
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Penguin.Importing;
using Penguin.Rendering;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Maps table codes to sheet names, ignoring case. The TableData pass runs first and
        /// entries are only added when the code is absent, so TableData rows win over codes derived
        /// from sheet names.
        /// </summary>
        private static Dictionary<string, string> ReadTableSheets(Excel.Workbook workbook)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When there is no TableData sheet, only the sheet-name pass below fills the map.
            var tableData = FindWorksheet(workbook, "TableData");
            if (tableData != null)
            {
                // The last row is taken over columns 10, 11 and 14, the three columns read in the
                // loop, and row 1 is skipped.
                int lastRow = LastUsedRow(tableData, 10, 11, 14);
                for (int row = 2; row <= lastRow; row++)
                {
                    // Column 14 holds the preferred code, and column 10 is used only when column
                    // 14 is empty.
                    string tableCode = CellText(tableData.Cells[row, 14] as Microsoft.Office.Interop.Excel.Range);
                    if (tableCode.Length == 0)
                    {
                        tableCode = CellText(tableData.Cells[row, 10] as Microsoft.Office.Interop.Excel.Range);
                    }
                    string sheetName = CellText(tableData.Cells[row, 11] as Microsoft.Office.Interop.Excel.Range);
                    // Rows missing a code or a sheet name are ignored, and for a duplicate code
                    // the first row wins.
                    if (tableCode.Length > 0 && sheetName.Length > 0 && !result.ContainsKey(tableCode))
                    {
                        result[tableCode] = sheetName;
                    }
                }
            }

            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                string name = sheet.Name ?? "";
                // These sheets never map to a table; only PenguinMetadata is matched ignoring
                // case, the other three names must match exactly.
                if (name == "GeneralData" || name == "Index" || name == "TableData" || name.Equals("PenguinMetadata", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Sheets whose name yields no table code are left out.
                string tableCode = TableCodeFromSheetName(name);
                if (tableCode.Length > 0 && !result.ContainsKey(tableCode))
                {
                    result[tableCode] = name;
                }
            }

            return result;
        }

        /// <summary>
        /// A null table gives a single placeholder row; otherwise five rows, where RC Code and
        /// Filing Indicator Code both show the table's code.
        /// </summary>
        private IReadOnlyList<PaneDetail> CurrentTableDetails(WorkbookTableEntry table)
        {
            if (table == null)
            {
                return new[] { new PaneDetail("Table", "No Penguin table sheet selected") };
            }

            return new[]
            {
                new PaneDetail("RC Code", table.Code, "Table", "RC Code"),
                new PaneDetail("Filing Indicator Code", table.Code, "Table", "Filing Indicator Code"),
                new PaneDetail("Verbose Label", table.Name, "Table", "Verbose Label"),
                new PaneDetail("Sheet", table.SheetName, "Table", "Sheet"),
                new PaneDetail("Reported", table.Reported ? "Yes" : "No", "Table", "Reported")
            };
        }

        private IReadOnlyList<PaneDetail> CurrentCellDetails(Excel.Worksheet sheet, WorkbookTableEntry table)
        {
            // The cast yields null when the selection is not a Range, for example when a chart or
            // shape is selected.
            var selection = Application.Selection as Excel.Range;
            if (selection == null)
            {
                return new[] { new PaneDetail("Cell", "No cell selected") };
            }

            // For a multi-cell selection these are the row and column of its top-left cell, so
            // codes are looked up for that cell only.
            int row = selection.Row;
            int column = selection.Column;
            var details = new List<PaneDetail>
            {
                new PaneDetail("Sheet", sheet.Name ?? "", "Cell"),
                new PaneDetail("Address", selection.get_Address(false, false, Excel.XlReferenceStyle.xlA1), "Cell"),
                new PaneDetail("Value", CellText(selection), "Cell")
            };

            // Row, column and reference rows are only added on a table sheet. With table code "T
            // 01", row code "0010" and column code "0020" the reference reads "T 01,r0010,c0020".
            if (table != null)
            {
                details.Add(new PaneDetail("Table", table.Code, "Cell"));
                string rowCode = RowCodeAt(sheet, row, column);
                string columnCode = ColumnCodeAt(sheet, row, column);
                if (rowCode.Length > 0)
                {
                    details.Add(new PaneDetail("Row", rowCode, "Cell"));
                }
                if (columnCode.Length > 0)
                {
                    details.Add(new PaneDetail("Column", columnCode, "Cell"));
                }
                if (rowCode.Length > 0 && columnCode.Length > 0)
                {
                    details.Add(new PaneDetail("Reference", table.Code + ",r" + rowCode + ",c" + columnCode, "Cell"));
                }
            }

            // Metadata rows come after the code rows, and comment rows come last; on the first
            // call for a workbook, the metadata step may show the loading dialog.
            details.AddRange(CellMetadataDetails(sheet, selection, table));
            details.AddRange(CellCommentDetails(selection));
            return details;
        }

        private IReadOnlyList<PaneDetail> CellMetadataDetails(Excel.Worksheet sheet, Excel.Range selection, WorkbookTableEntry table)
        {
            // With no active workbook, or when loading the map fails, the cell gets no metadata
            // rows at all.
            var workbook = Application.ActiveWorkbook;
            var map = workbook == null ? null : GetCurrentWorkbookImportMap(workbook);
            if (map == null)
            {
                return Array.Empty<PaneDetail>();
            }

            string sheetName = sheet.Name ?? "";
            // Relative A1 form such as "B7" is used because the map's cells and templates are
            // compared against it, ignoring case.
            string address = selection.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            var details = new List<PaneDetail>();
            CellTemplateImportMap template = FindCellTemplate(map, sheetName, address, table);
            CellImportMap cellMap = map.Cells.FirstOrDefault(c =>
                c.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase) &&
                c.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
            FactInfoMap fact = null;
            ContextInfoMap context = null;
            // A positive FactId links the cell to a fact. When cellMap is null the lifted
            // comparison is false, so no fact or context is looked up.
            if (cellMap?.FactId > 0)
            {
                fact = map.Facts.FirstOrDefault(f => f.Id == cellMap.FactId);
                if (fact != null)
                {
                    context = map.Contexts.FirstOrDefault(c => c.Id.Equals(fact.ContextRef, StringComparison.Ordinal));
                }
            }

            // The label resolver field is set together with the map in
            // GetCurrentWorkbookImportMap, so it must be read only after that call.
            AddMetricDetails(details, currentWorkbookLabelResolver, template, fact, cellMap);
            AddDimensionDetails(details, currentWorkbookLabelResolver, map, template, context, sheet, selection);
            return details;
        }

        /// <summary>
        /// Returns the cached map when the workbook path matches, ignoring case. On failure the
        /// fields keep their previous values, so the next call for the failing workbook saves and
        /// loads again.
        /// </summary>
        private XbrlImportMap GetCurrentWorkbookImportMap(Excel.Workbook workbook)
        {
            string path = FullWorkbookPath(workbook);
            if (currentWorkbookImportMap != null && currentWorkbookImportMapPath.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return currentWorkbookImportMap;
            }

            // The worker reads a saved copy rather than the live workbook, and the copy is deleted
            // whether loading succeeds or throws.
            string snapshotPath = SaveWorkbookCopy(workbook);
            try
            {
                var result = LoadWorkbookMetadataWithProgress(snapshotPath);
                currentWorkbookImportMap = result.ImportMap;
                currentWorkbookLabelResolver = result.LabelResolver;
                currentWorkbookImportMapPath = path;
                return currentWorkbookImportMap;
            }
            catch (Exception ex)
            {
                WriteTrace("GetCurrentWorkbookImportMap failed: " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
            finally
            {
                DeleteQuietly(snapshotPath);
            }
        }

        private (XbrlImportMap ImportMap, LabelResolver LabelResolver) LoadWorkbookMetadataWithProgress(string workbookPath)
        {
            using (var progressDialog = new ProgressDialog("ObbeRa", "Loading workbook metadata...", false))
            {
                // Reading Handle creates the dialog's window handle before the timer or the dialog
                // is started.
                var _ = progressDialog.Handle;
                // Loading runs on the thread pool while the UI thread stays in the dialog's modal
                // loop below.
                var task = Task.Run(() => LoadWorkbookMetadata(workbookPath));
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // This Windows Forms timer ticks on the UI thread every 100 ms, closing the
                    // dialog once the task has finished and otherwise keeping it visible.
                    timer.Tick += (s, e) =>
                    {
                        if (task.IsCompleted)
                        {
                            progressDialog.CloseForCompletion();
                            return;
                        }
                        progressDialog.KeepVisible();
                    };
                    // The timer is started both now and when the dialog is shown; starting a
                    // running timer only sets it enabled again.
                    progressDialog.Shown += (s, e) => timer.Start();
                    timer.Start();
                    try
                    {
                        // No dialog appears when loading has already finished. If it finishes just
                        // before ShowDialog, the next tick closes the dialog.
                        if (!task.IsCompleted)
                        {
                            // The dialog is owned by the Excel window whose handle is
                            // Application.Hwnd.
                            progressDialog.ShowDialog(new ExcelWindow(Application.Hwnd));
                        }
                    }
                    finally
                    {
                        timer.Stop();
                    }

                    // GetResult rethrows a worker exception without wrapping it, and
                    // GetCurrentWorkbookImportMap catches it.
                    return task.GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread, so it reads only the saved copy and never touches Excel. Labels
        /// come from the taxonomy packages already installed for the map's schemaRefs; nothing is
        /// downloaded.
        /// </summary>
        private static (XbrlImportMap ImportMap, LabelResolver LabelResolver) LoadWorkbookMetadata(string workbookPath)
        {
            var map = Penguin.Importing.Excel.ExcelImporter.ReadImportMap(workbookPath);
            var store = new TaxonomyStore();
            store.Prepare(workbookPath, new TaxonomyStoreOptions { AllowNetworkDownloads = false }, map.SchemaRefs.ToList(), new List<Diagnostic>());
            return (map, new LabelResolver(store));
        }

        /// <summary>
        /// Resolves a template by exact sheet and address first, then by the cell's offset from the
        /// table's first body row and first data column. For FirstBodyRow 5, FirstDataColumn 3 and
        /// address "E8", the offsets are row 3, column 2.
        /// </summary>
        private static CellTemplateImportMap FindCellTemplate(XbrlImportMap map, string sheetName, string address, WorkbookTableEntry table)
        {
            var exact = map.CellTemplates.FirstOrDefault(t =>
                t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase) &&
                t.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }

            if (table == null)
            {
                return null;
            }

            var tableMap = map.Tables.FirstOrDefault(t =>
                t.Code.Equals(table.Code, StringComparison.OrdinalIgnoreCase) &&
                t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            if (tableMap == null)
            {
                return null;
            }

            // AddressParts returns zeros for an address it cannot parse, which ends the search
            // here.
            var (row, column) = AddressParts(address);
            if (row <= 0 || column <= 0)
            {
                return null;
            }

            int rowOffset = row - tableMap.FirstBodyRow;
            int columnOffset = column - tableMap.FirstDataColumn;
            // Cells above the body or left of the data area have no template.
            if (rowOffset < 0 || columnOffset < 0)
            {
                return null;
            }

            var tableTemplates = map.CellTemplates.Where(t =>
                t.TableCode.Equals(table.Code, StringComparison.OrdinalIgnoreCase) &&
                t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase)).ToList();
            var template = tableTemplates.FirstOrDefault(t => t.RowIndex == rowOffset && t.ColumnIndex == columnOffset);
            if (template != null)
            {
                return template;
            }

            // In an open-row table, any body row reuses the template at row 0 of the same column.
            if (tableMap.IsOpenRowTable)
            {
                template = tableTemplates.FirstOrDefault(t => t.RowIndex == 0 && t.ColumnIndex == columnOffset);
            }

            if (template != null)
            {
                return template;
            }

            // In an open-column table, any column reuses the template at column 0 of the same row.
            if (tableMap.IsOpenColumnTable)
            {
                template = tableTemplates.FirstOrDefault(t => t.RowIndex == rowOffset && t.ColumnIndex == 0);
            }

            if (template != null)
            {
                return template;
            }

            // When the table is open both ways, the table's first template is used.
            return tableMap.IsOpenRowTable && tableMap.IsOpenColumnTable ? tableTemplates.FirstOrDefault() : null;
        }

        private static void AddMetricDetails(
            List<PaneDetail> details,
            LabelResolver labels,
            CellTemplateImportMap template,
            FactInfoMap fact,
            CellImportMap cellMap)
        {
            // The template's concept is preferred over the fact's name, and a name with neither a
            // raw form nor a local name adds no Name row.
            var metric = template?.Concept ?? fact?.QName;
            if (metric != null && (metric.Raw.Length > 0 || metric.LocalName.Length > 0))
            {
                details.Add(new PaneDetail("Name", DisplayMetric(labels, metric), "Metric"));
                if (metric.NamespaceUri.Length > 0)
                {
                    details.Add(new PaneDetail("Namespace", metric.NamespaceUri, "Metric"));
                }
            }

            // Template properties describe the cell even without a fact; without a template only
            // the cell map's value kind is shown.
            if (template != null)
            {
                details.Add(new PaneDetail("Type", template.ConceptType, "Metric"));
                details.Add(new PaneDetail("Period Type", template.PeriodType, "Metric"));
                details.Add(new PaneDetail("Value Kind", template.ValueKind, "Metric"));
                details.Add(new PaneDetail("Numeric", template.IsNumeric ? "True" : "False", "Metric"));
                details.Add(new PaneDetail("Monetary", template.IsMonetary ? "True" : "False", "Metric"));
                if (template.UnitRef.Length > 0)
                {
                    details.Add(new PaneDetail("Unit", template.UnitRef, "Metric"));
                }
                if (template.Decimals.Length > 0)
                {
                    details.Add(new PaneDetail("Decimals", template.Decimals, "Metric"));
                }
                if (template.Scale.Length > 0)
                {
                    details.Add(new PaneDetail("Scale", template.Scale, "Metric"));
                }
            }
            else if (cellMap != null)
            {
                details.Add(new PaneDetail("Value Kind", cellMap.ValueKind, "Metric"));
            }

            // Fact values are added after template values, so a cell can show two Unit, Decimals
            // or Scale rows, one from each.
            if (fact != null)
            {
                details.Add(new PaneDetail("Context", fact.ContextRef, "Metric"));
                if (fact.UnitRef.Length > 0)
                {
                    details.Add(new PaneDetail("Unit", fact.UnitRef, "Metric"));
                }
                if (fact.Decimals.Length > 0)
                {
                    details.Add(new PaneDetail("Decimals", fact.Decimals, "Metric"));
                }
                if (fact.Scale.Length > 0)
                {
                    details.Add(new PaneDetail("Scale", fact.Scale, "Metric"));
                }
            }
        }

        private static void AddDimensionDetails(
            List<PaneDetail> details,
            LabelResolver labels,
            XbrlImportMap map,
            CellTemplateImportMap template,
            ContextInfoMap context,
            Excel.Worksheet sheet,
            Excel.Range selection)
        {
            // Rows are deduplicated by display label, ignoring case. Context dimensions go first,
            // so a fact's actual members take precedence over the template's.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (context != null)
            {
                foreach (var dimension in context.Dimensions)
                {
                    string label = DimensionDisplayName(labels, dimension.Dimension);
                    string value = dimension.IsTyped
                        ? dimension.TypedValue
                        : DimensionValueLabel(labels, map, dimension.Dimension, dimension.Member);
                    if (added.Add(label))
                    {
                        details.Add(new PaneDetail(label, value, "Dimensions"));
                    }
                }
            }

            if (template == null)
            {
                return;
            }

            foreach (var dimension in template.Dimensions)
            {
                string label = DimensionDisplayName(labels, dimension.Dimension);
                // Template dimensions already shown from the context are skipped, and those
                // resolving to an empty value are dropped.
                if (added.Contains(label))
                {
                    continue;
                }

                string value = TemplateDimensionValue(labels, map, dimension, sheet, selection);
                if (value.Length > 0 && added.Add(label))
                {
                    details.Add(new PaneDetail(label, value, "Dimensions"));
                }
            }
        }

        private static string TemplateDimensionValue(LabelResolver labels, XbrlImportMap map, TemplateDimensionInfoMap dimension, Excel.Worksheet sheet, Excel.Range selection)
        {
            // A row source reads the label in the selected row at SourceColumn; when none is set
            // it uses SourceIndex plus one, so SourceIndex 0 reads column 1.
            if (dimension.Source.Equals("row", StringComparison.OrdinalIgnoreCase))
            {
                int column = dimension.SourceColumn > 0 ? dimension.SourceColumn : Math.Max(1, dimension.SourceIndex + 1);
                return DisplayLabelWithCode(CellText(sheet.Cells[selection.Row, column] as Excel.Range), RawQName(dimension.Member));
            }
            if (dimension.Source.Equals("column", StringComparison.OrdinalIgnoreCase))
            {
                // A column source reads SourceRow, or the row directly above the selection, but
                // never a row below 1.
                int row = dimension.SourceRow > 0 ? dimension.SourceRow : Math.Max(1, selection.Row - 1);
                return DisplayLabelWithCode(CellText(sheet.Cells[row, selection.Column] as Excel.Range), RawQName(dimension.Member));
            }
            if (dimension.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase))
            {
                // A sheet source needs both coordinates, and returns an empty value, which drops
                // the row, when either is unset.
                if (dimension.SourceRow <= 0 || dimension.SourceColumn <= 0)
                {
                    return "";
                }
                return DisplayLabelWithCode(CellText(sheet.Cells[dimension.SourceRow, dimension.SourceColumn] as Excel.Range), RawQName(dimension.Member));
            }

            if (dimension.IsTyped)
            {
                return dimension.TypedValue;
            }

            return DimensionValueLabel(labels, map, dimension.Dimension, dimension.Member);
        }

        private static string DimensionValueLabel(LabelResolver labels, XbrlImportMap map, QNameInfo dimension, QNameInfo member)
        {
            // The map's own label is tried first, then the resolver's member label, and the raw
            // name is the last resort.
            string raw = RawQName(member);
            var value = map.DimensionValues.FirstOrDefault(v =>
                QNameEquals(v.Dimension, dimension) &&
                QNameEquals(v.Member, member) &&
                v.Label.Length > 0);
            string mapped = value?.Label;
            if (IsHumanLabel(mapped, raw))
            {
                return DisplayLabelWithCode(mapped, raw);
            }

            if (labels != null && raw.Length > 0)
            {
                string memberLabel = labels.Member(raw);
                if (IsHumanLabel(memberLabel, raw))
                {
                    return DisplayLabelWithCode(memberLabel, raw);
                }
            }

            return raw;
        }

        private static string DimensionDisplayName(LabelResolver labels, QNameInfo dimension)
        {
            string raw = RawQName(dimension);
            if (labels != null && raw.Length > 0)
            {
                string label = labels.Dimension(raw);
                if (IsHumanLabel(label, raw))
                {
                    return DisplayLabelWithCode(label, raw);
                }
            }
            return raw;
        }

        private static string DisplayMetric(LabelResolver labels, QNameInfo metric)
        {
            string raw = RawQName(metric);
            if (labels != null && raw.Length > 0)
            {
                string label = labels.Metric(raw);
                if (IsHumanLabel(label, raw))
                {
                    return DisplayLabelWithCode(label, raw);
                }
            }
            return raw;
        }

        /// <summary>
        /// With label " Assets " and raw "ns:A1" this returns "Assets (ns:A1)". With label "A1" the
        /// label only repeats the local part, so it returns "ns:A1".
        /// </summary>
        private static string DisplayLabelWithCode(string label, string raw)
        {
            string trimmed = (label ?? "").Trim();
            if (!IsHumanLabel(trimmed, raw))
            {
                return raw.Length > 0 ? raw : trimmed;
            }
            return raw.Length > 0 ? trimmed + " (" + raw + ")" : trimmed;
        }

        /// <summary>
        /// A label counts as human only if it is not blank and differs, ignoring case, from both
        /// the raw name and its local part.
        /// </summary>
        private static bool IsHumanLabel(string label, string raw)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }
            string trimmed = label.Trim();
            return !trimmed.Equals(raw, StringComparison.OrdinalIgnoreCase) &&
                   !trimmed.Equals(LocalQNamePart(raw), StringComparison.OrdinalIgnoreCase);
        }

        private static string RawQName(QNameInfo qname)
        {
            return qname.Raw.Length > 0 ? qname.Raw : qname.LocalName;
        }

        /// <summary>
        /// "{urn:x}Local" gives "Local" and "p:Local" gives "Local". A missing or trailing brace or
        /// colon returns the input unchanged.
        /// </summary>
        private static string LocalQNamePart(string raw)
        {
            if (raw.Length == 0)
            {
                return "";
            }
            if (raw[0] == '{')
            {
                int brace = raw.IndexOf('}');
                if (brace < 0 || brace >= raw.Length - 1)
                {
                    return raw;
                }
                return raw.Substring(brace + 1);
            }
            int colon = raw.LastIndexOf(':');
            if (colon < 0 || colon >= raw.Length - 1)
            {
                return raw;
            }
            return raw.Substring(colon + 1);
        }

        /// <summary>
        /// Names are equal when namespace and local name match ordinally, or when a non-empty raw
        /// name on the left matches the right's raw name.
        /// </summary>
        private static bool QNameEquals(QNameInfo left, QNameInfo right)
        {
            return (left.NamespaceUri.Equals(right.NamespaceUri, StringComparison.Ordinal) &&
                    left.LocalName.Equals(right.LocalName, StringComparison.Ordinal)) ||
                   (left.Raw.Length > 0 && left.Raw.Equals(right.Raw, StringComparison.Ordinal));
        }

        /// <summary>
        /// Only the leading letters and the digits after them are read. "AB12" gives column 1 and
        /// then 1*26+2 = 28, so the result is (12, 28). Text without leading letters or row digits
        /// gives (0, 0).
        /// </summary>
        private static (int Row, int Column) AddressParts(string address)
        {
            string columnText = new string(address.TakeWhile(char.IsLetter).ToArray());
            string rowText = new string(address.SkipWhile(char.IsLetter).TakeWhile(char.IsDigit).ToArray());
            if (columnText.Length == 0 || !int.TryParse(rowText, NumberStyles.None, CultureInfo.InvariantCulture, out int row))
            {
                return (0, 0);
            }

            int column = 0;
            foreach (char ch in columnText.ToUpperInvariant())
            {
                column = (column * 26) + ch - 'A' + 1;
            }
            return (row, column);
        }

        /// <summary>
        /// The comment is listed under the Metric group. Any failure reading it is swallowed, so
        /// the cell simply gets no comment row.
        /// </summary>
        private static IReadOnlyList<PaneDetail> CellCommentDetails(Excel.Range selection)
        {
            var details = new List<PaneDetail>();
            try
            {
                Excel.Comment comment = selection.Comment;
                string text = comment == null
                    ? ""
                    : Convert.ToString(comment.Text(Type.Missing, Type.Missing, Type.Missing), CultureInfo.InvariantCulture) ?? "";
                if (text.Length > 0)
                {
                    details.Add(new PaneDetail("Comment", text, "Metric"));
                }
            }
            catch
            {
            }
            return details;
        }

        /// <summary>
        /// An exact sheet-name match is preferred. Otherwise it takes the first table whose code
        /// starts the sheet name, and it returns null without a snapshot.
        /// </summary>
        private WorkbookTableEntry TableForSheet(string sheetName)
        {
            return currentWorkbookSnapshot?.Tables.FirstOrDefault(t => t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) ??
                   currentWorkbookSnapshot?.Tables.FirstOrDefault(t => sheetName.StartsWith(t.Code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Follows the active sheet and selection: the ribbon's open-table operations, and the side
        /// pane's current table and cell tabs while a workbook snapshot is shown.
        /// </summary>
        private void UpdateSidePaneContext()
        {
            var sheet = Application.ActiveSheet as Excel.Worksheet;
            // The operation state is updated before the early return, so the ribbon follows the
            // sheet even when the pane has nothing to show.
            UpdateActiveTableOperationState(sheet?.Name ?? "");
            if (sheet == null || workbookSidePaneControl == null || currentWorkbookSnapshot == null)
            {
                return;
            }

            try
            {
                var table = TableForSheet(sheet.Name ?? "");
                // An open-Z page is shown under its parent's code and label, which its cells carry.
                if (table != null && TryParseOpenZChildCode(table.Code, out var parentCode, out _))
                {
                    // When the parent is not in the snapshot, the child's own name is kept; sheet
                    // name and reported flag always come from the child entry.
                    var parentName = currentWorkbookSnapshot.Tables.FirstOrDefault(t => t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase))?.Name ?? table.Name;
                    table = new WorkbookTableEntry(parentCode, parentName, table.SheetName, table.Reported);
                }

                // The table tab is filled before the cell tab, and both use the same possibly
                // re-labelled entry.
                workbookSidePaneControl.SetCurrentTable(CurrentTableDetails(table));
                workbookSidePaneControl.SetCurrentCell(CurrentCellDetails(sheet, table));
            }
            catch (Exception ex)
            {
                // Like the operation state above, a failure here must not break sheet activation
                // or selection in Excel.
                WriteTrace("UpdateSidePaneContext failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

    }
}
