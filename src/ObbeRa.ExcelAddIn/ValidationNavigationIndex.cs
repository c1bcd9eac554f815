/*
 * Records where validation tables and cells sit in the workbook and answers navigation lookups
 * against that record. Callers register tables with AddTable and cells with AddCell, then call
 * Resolve, which tries the table-scoped cell entry, then the unscoped cell entry, then the table
 * entry, and otherwise returns null. TryParseCoordinate turns a comma-separated token into table,
 * node, row and column codes. TryGetTable then picks the region whose sheet name or table code
 * contains the node code, falling back to the first region added for that table. All code lookups
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Penguin.Importing;

namespace ObbeRa.ExcelAddIn;

/// <summary>
/// Maps validation table/cell IDs to the best visible XLSX location the add-in can safely select.
/// This intentionally avoids making XLSX the semantic model; it is only a navigation aid.
/// </summary>
internal sealed class ValidationNavigationIndex {
	/// <summary>
	/// One target per table code; each AddTable call for a code replaces the earlier target.
	/// </summary>
	private readonly Dictionary<string, ValidationNavigationTarget> tables = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Keeps only the first region registered for each code, for lookups by code alone.
	/// </summary>
	private readonly Dictionary<string, ValidationTableRegion> tableRegions = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Every region registered for a code, in insertion order, so a node code can pick among
	/// regions that share a table code.
	/// </summary>
	private readonly Dictionary<string, List<ValidationTableRegion>> tableRegionsByCode = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Keyed by CellKey; each cell is stored under both a table-scoped key and an unscoped key.
	/// </summary>
	private readonly Dictionary<string, ValidationNavigationTarget> cells = new(StringComparer.OrdinalIgnoreCase);

	public void AddTable(TableImportMap table, string address) {
		AddTable(table.Code, table.SheetName, address);
		// Matches the guard in the string overload, so no region is kept for a table without a
		// code or sheet.
		if (table.Code.Length == 0 || table.SheetName.Length == 0) {
			return;
		}
		var region = new ValidationTableRegion(
			table.Code,
			table.SheetName,
			table.HeaderRow,
			table.LeafHeaderRow,
			table.CodeHeaderRow,
			table.FirstBodyRow,
			table.LastBodyRow,
			table.FirstDataColumn,
			table.LastDataColumn,
			table.RowHeaderColumns,
			table.HasRowCodes);
		if (!tableRegions.ContainsKey(table.Code)) {
			tableRegions[table.Code] = region;
		}
		if (!tableRegionsByCode.TryGetValue(table.Code, out var regions)) {
			regions = new List<ValidationTableRegion>();
			tableRegionsByCode[table.Code] = regions;
		}
		regions.Add(region);
	}

	public void AddTable(string tableCode, string sheetName, string address) {
		if (tableCode.Length == 0 || sheetName.Length == 0) {
			return;
		}
		// An empty address falls back to A1 so the sheet can still be selected.
		tables[tableCode] = new ValidationNavigationTarget(sheetName, address.Length == 0 ? "A1" : address);
	}

	public void AddCell(string tableCode, string cellToken, string sheetName, string address) {
		if (sheetName.Length == 0 || address.Length == 0) {
			return;
		}
		if (cellToken.Length > 0) {
			cells[CellKey(tableCode, cellToken)] = new ValidationNavigationTarget(sheetName, address);
			// The unscoped key is overwritten by the latest cell with this token from any table,
			// so it serves only as a fallback.
			cells[CellKey("", cellToken)] = new ValidationNavigationTarget(sheetName, address);
		}
		// Until a real table entry exists, the first cell seen for the table stands in as its
		// target; a later AddTable replaces it.
		if (tableCode.Length > 0 && !tables.ContainsKey(tableCode)) {
			AddTable(tableCode, sheetName, address);
		}
	}

	public ValidationNavigationTarget Resolve(string tableCode, string cellToken) {
		if (cellToken.Length > 0) {
			if (cells.TryGetValue(CellKey(tableCode, cellToken), out var scoped)) {
				return scoped;
			}
			if (cells.TryGetValue(CellKey("", cellToken), out var global)) {
				return global;
			}
		}
		// Returns null when no cell matches and the table code is empty or unknown.
		return tableCode.Length > 0 && tables.TryGetValue(tableCode, out var table) ? table : null;
	}

	public bool TryGetTable(string tableCode, out ValidationTableRegion table) {
		return tableRegions.TryGetValue(tableCode, out table);
	}

	public bool TryGetTable(ValidationTableCoordinate coordinate, out ValidationTableRegion table) {
		table = null;
		if (!tableRegionsByCode.TryGetValue(coordinate.TableCode, out var regions) || regions.Count == 0) {
			return false;
		}
		if (coordinate.NodeCode.Length > 0) {
			var node = NormalizeCode(coordinate.NodeCode);
			// NodeCode is normalized in the same way as the region text, so "R0010" and "0010"
			// match each other.
			var match = regions.FirstOrDefault(r => RegionMatchesNode(r, node));
			if (match != null) {
				table = match;
				return true;
			}
		}
		// With no node, or no matching node, the first region added for the table is used.
		table = regions[0];
		return true;
	}

	public bool TryParseCoordinate(string tableCode, string token, out ValidationTableCoordinate coordinate) {
		coordinate = default;
		// Example: "[r0010, c0020]" splits into "[r0010" and " c0020]", cleans to "r0010" and
		// "c0020", and gives row "0010" and column "0020".
		var parts = token.Split(',')
			.Select(CleanTokenPart)
			.Where(p => p.Length > 0)
			.ToList();
		if (parts.Count == 0) {
			return false;
		}

		var resolvedTableCode = tableCode.Length > 0 ? tableCode : "";
		var bareCodes = new List<string>();
		var node = "";
		var row = "";
		var column = "";

		foreach (var part in parts) {
			if (IsCoordinatePart(part, 'r')) {
				row = part.Substring(1);
				continue;
			}
			if (IsCoordinatePart(part, 'c')) {
				column = part.Substring(1);
				continue;
			}
			// The token can supply the table code only when the caller gave none, and only with a
			// code already registered as a region; the first such part wins.
			if (resolvedTableCode.Length == 0 && tableRegions.ContainsKey(part)) {
				resolvedTableCode = part;
				continue;
			}
			if (IsBareCoordinateCode(part)) {
				bareCodes.Add(part);
				continue;
			}
		}

		// Bare digit codes count only when no prefixed r or c part was found. For "010, 020, 030"
		// the result is node 010, row 020, column 030; with two codes they are row and column, and
		// parts past the third are ignored.
		if (row.Length == 0 && column.Length == 0) {
			if (bareCodes.Count >= 3) {
				node = bareCodes[0];
				row = bareCodes[1];
				column = bareCodes[2];
			} else if (bareCodes.Count >= 2) {
				row = bareCodes[0];
				column = bareCodes[1];
			}
		}

		if (resolvedTableCode.Length == 0 || row.Length == 0 || column.Length == 0) {
			return false;
		}

		coordinate = new ValidationTableCoordinate(resolvedTableCode, node, row, column);
		return true;
	}

	private static bool IsCoordinatePart(string value, char prefix) {
		// The prefix letter alone is not enough; at least one digit must follow it.
		return value.Length > 1 && char.ToLowerInvariant(value[0]) == prefix && value.Skip(1).All(char.IsDigit);
	}

		private static bool IsBareCoordinateCode(string value) {
			return value.All(char.IsDigit);
		}

		private static bool RegionMatchesNode(ValidationTableRegion region, string node) {
			if (node.Length == 0) {
				return false;
			}
			return CoordinateTextContainsCode(region.SheetName, node)
				|| CoordinateTextContainsCode(region.TableCode, node);
	}

	private static bool CoordinateTextContainsCode(string text, string code) {
		// The text is split on separators and each piece is normalized, so a sheet named "Table
		// (r0010)" contains node "0010".
		return text.Split(new[] { ' ', '(', ')', '[', ']', '{', '}', ',', ';', ':', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(NormalizeCode)
			.Any(part => part.Equals(code, StringComparison.OrdinalIgnoreCase));
	}

	private static string NormalizeCode(string value) {
		var trimmed = value.Trim();
			// Only one leading r or c is stripped, and only when digits follow it: "C12" becomes
			// "12", while "Cx1" stays as it is.
			if (trimmed.Length > 1 && (trimmed[0] == 'r' || trimmed[0] == 'R' || trimmed[0] == 'c' || trimmed[0] == 'C')
				&& trimmed.Skip(1).All(char.IsDigit)) {
				return trimmed.Substring(1);
			}
		return trimmed;
	}

	private static string CleanTokenPart(string value) {
		// Whitespace is trimmed first, and then these characters are trimmed from both ends.
		return value.Trim().Trim('[', ']', '(', ')', '{', '}', '.', ';', ':');
	}

	private static string CellKey(string tableCode, string cellToken) {
		// The newline keeps the table code and the token from running together; an empty table
		// code yields the unscoped key.
		return tableCode + "\n" + cellToken;
	}
}

/// <summary>
/// Parsed coordinate; NodeCode may be empty, while the other codes are non-empty when built by
/// TryParseCoordinate.
/// </summary>
internal readonly struct ValidationTableCoordinate {
	public ValidationTableCoordinate(string tableCode, string nodeCode, string rowCode, string columnCode) {
		TableCode = tableCode;
		NodeCode = nodeCode;
		RowCode = rowCode;
		ColumnCode = columnCode;
	}

	public string TableCode { get; }
	public string NodeCode { get; }
	public string RowCode { get; }
	public string ColumnCode { get; }
}

/// <summary>
/// Row and column bounds copied from the import map as they are, without any checks.
/// </summary>
internal sealed class ValidationTableRegion {
	public ValidationTableRegion(
		string tableCode,
		string sheetName,
		int headerRow,
		int leafHeaderRow,
		int codeHeaderRow,
		int firstBodyRow,
		int lastBodyRow,
		int firstDataColumn,
		int lastDataColumn,
		int rowHeaderColumns,
		bool hasRowCodes) {
		TableCode = tableCode;
		SheetName = sheetName;
		HeaderRow = headerRow;
		LeafHeaderRow = leafHeaderRow;
		CodeHeaderRow = codeHeaderRow;
		FirstBodyRow = firstBodyRow;
		LastBodyRow = lastBodyRow;
		FirstDataColumn = firstDataColumn;
		LastDataColumn = lastDataColumn;
		RowHeaderColumns = rowHeaderColumns;
		HasRowCodes = hasRowCodes;
	}

	public string TableCode { get; }
	public string SheetName { get; }
	public int HeaderRow { get; }
	public int LeafHeaderRow { get; }
	public int CodeHeaderRow { get; }
	public int FirstBodyRow { get; }
	public int LastBodyRow { get; }
	public int FirstDataColumn { get; }
	public int LastDataColumn { get; }
	public int RowHeaderColumns { get; }
	public bool HasRowCodes { get; }
}

/// <summary>
/// Sheet and cell address for the add-in to select.
/// </summary>
internal sealed class ValidationNavigationTarget {
	public ValidationNavigationTarget(string sheetName, string address) {
		SheetName = sheetName;
		Address = address;
	}

	public string SheetName { get; }
	public string Address { get; }
}
