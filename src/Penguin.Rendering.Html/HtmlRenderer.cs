/*
 * Turns a RenderedReport into one HTML file. Write picks and prepares the output path, and
 * BuildInnerDocument assembles the page in a StringBuilder. The result is wrapped between
 * LegacyPrefix and LegacySuffix and written as UTF-8 without a byte-order mark. The page holds a
 * filing-information summary, an index of reported and not-reported tables, and one panel per
 * table; AppendPanel, AppendCornerCells and CellHtml produce each panel's header rows, row headers
 * and cells. Every line goes through L, which appends CRLF, and text is escaped through E for
 * content and A for attribute values. Progress goes to the request's callback, and cancellation is
 * checked per table, row and cell, so a cancelled run throws before the file is written.
 */
using ObbeRa;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Penguin.Rendering.Html;

/// <summary>
/// Renders a report to an HTML file through the Write override from RendererBase; every helper is
/// static and the class declares no instance fields.
/// </summary>
public sealed class HtmlRenderer : RendererBase
{
    /// <summary>
    /// Full page head with its own embedded stylesheet, ending just after the opening body tag;
    /// Write places the inner document straight after it.
    /// </summary>
    private const string LegacyPrefix = "<!DOCTYPE html>\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n<head>\r\n    <title></title>\r\n    <style type=\"text/css\">\r\n        body, p, ol, ul, td {\r\n            font-family: \"Trebuchet MS\", sans-serif;\r\n            font-size: 13px;\r\n            line-height: 18px;\r\n        }\r\n\r\n        h1, h2, h3, h4 {\r\n            font-family: \"Trebuchet MS\", sans-serif;\r\n        }\r\n\r\n        h2, h3, h4 {\r\n            display: inline-block;\r\n            margin-bottom: 5px;\r\n        }\r\n\r\n        h1 {\r\n            color: #333;\r\n            font-size: 27px;\r\n            line-height: 1.3em;\r\n            margin: 0 20px 10px 20px;\r\n        }\r\n\r\n        h2 {\r\n            font-size: 18px;\r\n        }\r\n\r\n        h3 {\r\n            font-size: 15px;\r\n        }\r\n\r\n        h4 {\r\n            font-size: 18px;\r\n            padding: 0 0 5px 20px;\r\n        }\r\n\r\n\r\n        td.numeric-cell {\r\n            text-align: right;\r\n            padding-right: 40px;\r\n        }\r\n\r\n        table.report-table {\r\n            width: 100%;\r\n            border: solid 1px #ccc;\r\n            border-collapse: collapse;\r\n            box-shadow: 0 0 5px #ddd;\r\n        }\r\n\r\n        table.report-table td, table.report-table th {\r\n            padding: 0 20px\r\n        }\r\n\r\n        table.report-table td.single-value-cell {\r\n            padding: 10px\r\n        }\r\n\r\n        .table-taxonomy {\r\n            margin-right: 40px;\r\n        }\r\n\r\n        .table-taxonomy thead, .table-taxonomy tbody {\r\n            border: solid 1px black;\r\n        }\r\n\r\n        .table-taxonomy tr th {\r\n            background-color: lightgray;\r\n        }\r\n\r\n        .table-taxonomy tr td.numeric-cell {\r\n            border: solid 1px black\r\n        }\r\n\r\n        thead th {\r\n            height: 1px;\r\n        }\r\n\r\n        .code-cell {\r\n            background-color: lightgray;\r\n            border: solid 1px black;\r\n            text-align: center;\r\n        }\r\n\r\n        .row-label-cell {\r\n            border-left: solid 1px black;\r\n            border-right: solid 1px black;\r\n        }\r\n\r\n        .richtext-table {\r\n            width: 100%;\r\n            margin-bottom: 10px;\r\n        }\r\n\r\n        th.roll-up {\r\n            border-top: none;\r\n        }\r\n\r\n        th.label-spacer {\r\n            border-right: solid 1px black;\r\n        }\r\n\r\n        th.numeric-cell {\r\n            padding-right: 20px;\r\n            border: solid 1px black;\r\n            border-bottom: none;\r\n            text-align: center;\r\n        }\r\n\r\n        table.report-table td.numeric-cell {\r\n            text-align: right;\r\n            padding-right: 40px;\r\n        }\r\n\r\n        .table-report-container {\r\n            width: 1400px;\r\n            margin-left: auto;\r\n            margin-right: auto;\r\n        }\r\n\r\n        .numeric-cell .precision {\r\n            opacity: 0.5;\r\n        }\r\n    </style>\r\n</head>\r\n<body>\r\n    ";
    /// <summary>
    /// Closes the body and html elements that LegacyPrefix opened.
    /// </summary>
    private const string LegacySuffix = "\r\n</body>\r\n</html>\r\n";

    /// <summary>
    /// Resolves the output path, builds the whole document in memory, writes it, then stores the
    /// path used back into request.OutputPath so the caller can read where the file went.
    /// </summary>
    protected override void Write(RenderRequest request, RenderedReport report)
    {
        // A blank OutputPath falls back to the instance path with its extension swapped, e.g.
        // C:\data\filing.xbrl becomes C:\data\filing.html; a non-blank one is used as given.
        var outputPath = string.IsNullOrWhiteSpace(request.OutputPath)
            ? Path.ChangeExtension(request.InstancePath, ".html")
            : request.OutputPath;
        // A bare file name yields an empty directory name, meaning the current directory, so
        // creation is skipped; CreateDirectory does nothing for a directory that already exists.
        var outputDirectory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // This first progress event sets only Phase and Message; the per-table events sent later
        // also carry counts and a percentage.
        ReportProgress(request, "export-start", "Exporting HTML");
        // The inner page goes between LegacyPrefix and LegacySuffix, so LegacyPrefix must keep
        // ending inside the body element that LegacySuffix closes.
        var renderedDocument = LegacyPrefix + BuildInnerDocument(report, request.ProgressCallback, request.CancellationToken) + LegacySuffix;
        // new UTF8Encoding(false) writes UTF-8 without a byte-order mark, and WriteAllText
        // overwrites an existing file.
        File.WriteAllText(outputPath, renderedDocument, new UTF8Encoding(false));
        // This runs only after a successful write, so on cancellation or an IO error
        // request.OutputPath keeps its earlier value.
        request.OutputPath = outputPath;
    }

    /// <summary>
    /// Emits the page in document order: the head with Styles, the filing summary, the table index,
    /// then one panel per entry of model.Tables in list order. Every helper appends straight to the
    /// shared builder, so each one must close every element it opens.
    /// </summary>
    private static string BuildInnerDocument(RenderedReport model, Action<PenguinProgress>? progressCallback, System.Threading.CancellationToken cancellationToken)
    {
        // Starts with 1 MiB of capacity; the builder still grows past that for large reports.
        var html = new StringBuilder(1024 * 1024);
        L(html, "<!doctype html>");
        L(html, "<!-- pp-render:python -->");
        L(html, @"<html lang=""en"">");
        L(html, "<head>");
        L(html, @"<meta charset=""utf-8"">");
        L(html, @"<title>Penguin - HTML render</title>");
        L(html, @"<style>");
        L(html, Styles);
        L(html, "</style>");
        L(html, "</head>");
        // The clean class on body switches on the body.clean rules in Styles, which flatten enum
        // pills and hide their raw codes.
        L(html, @"<body class=""clean"">");
        L(html, @"<div class=""wrap"">");
        L(html, "");
        L(html, @"<div class=""header"">");
        L(html, "  <h2>Filing Information</h2>");
        L(html, "  <table class=\"summary-table\">");
        L(html, "    <tbody>");
        AppendFilingInformationRows(html, model);
        L(html, "    </tbody>");
        L(html, "  </table>");
        L(html, "  ");
        L(html, "</div>");
        L(html, "");
        AppendTableIndex(html, model);
        L(html, "");
        L(html, "");
        L(html, "");
        for (var tableIndex = 0; tableIndex < model.Tables.Count; tableIndex++)
        {
            // Checked before each table, so a cancelled run can stop between panels as well as
            // inside AppendPanel's row and cell loops.
            cancellationToken.ThrowIfCancellationRequested();
            var panel = model.Tables[tableIndex];
            // One event per table, sent before its panel is built, so CompletedWork counts the
            // table about to be rendered.
            progressCallback?.Invoke(new PenguinProgress
            {
                Operation = "rendering",
                Phase = "export-table",
                Message = $"Exporting table {panel.Code}",
                CompletedWork = tableIndex + 1,
                TotalWork = model.Tables.Count,
                Percentage = model.Tables.Count == 0 ? 100 : (int)NetCompat.Clamp(((tableIndex + 1) * 100L) / model.Tables.Count, 0, 100),
                CurrentTable = panel.Code
            });

            AppendPanel(html, panel, cancellationToken);

            L(html, "");
            L(html, "");
        }
        L(html, "");
        L(html, "");
        L(html, "</div>");
        L(html, "</body>");
        // This last line uses Append rather than L, so the inner document ends without a trailing
        // CRLF; LegacySuffix begins with its own.
        html.Append("</html>");
        return html.ToString();
    }

    /// <summary>
    /// Sends a progress event carrying only phase and message; a null ProgressCallback makes it a
    /// no-op.
    /// </summary>
    private static void ReportProgress(RenderRequest request, string phase, string message)
    {
        request.ProgressCallback?.Invoke(new PenguinProgress
        {
            Operation = "rendering",
            Phase = phase,
            Message = message
        });
    }

    /// <summary>
    /// Writes one summary row per field in a fixed order. Numeric statistics are formatted in the
    /// invariant culture, so the output does not vary with the machine's culture.
    /// </summary>
    private static void AppendFilingInformationRows(StringBuilder html, RenderedReport model)
    {
        // Valid maps to the literal text VALID or INVALID.
        AppendHeaderRow(html, "status", model.Valid ? "VALID" : "INVALID");
        AppendHeaderRow(html, "SourceFileName", model.FileName);
        AppendHeaderRow(html, "entrypointUrl", model.Metadata.EntrypointUrl);
        AppendHeaderRow(html, "EntrypointName", model.Metadata.EntrypointName);
        AppendHeaderRow(html, "Taxonomy", model.Metadata.Taxonomy);
        AppendHeaderRow(html, "Publisher", model.Metadata.Publisher);
        AppendHeaderRow(html, "Family", model.Metadata.Family);
        AppendHeaderRow(html, "Version", model.Metadata.Version);
        AppendHeaderRow(html, "ReferenceDate", model.ReportingDate);
        AppendHeaderRow(html, "PeriodStartDate", model.PeriodStartDate);
        AppendHeaderRow(html, "PeriodEndDate", model.PeriodEndDate);
        AppendHeaderRow(html, "ReportingCurrency", model.Metadata.ReportingCurrency);
        AppendHeaderRow(html, "Identifier", model.Metadata.Identifier);
        AppendHeaderRow(html, "IdentifierScheme", model.EntityScheme);
        AppendHeaderRow(html, "ReportingLevel", model.Metadata.ReportingLevel);
        // A blank or whitespace country is shown as the fixed text instead of an empty cell.
        AppendHeaderRow(html, "Country", string.IsNullOrWhiteSpace(model.Metadata.Country) ? "Not applicable/All geographical areas" : model.Metadata.Country);
        AppendHeaderRow(html, "contexts", model.Stats.Contexts.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "units", model.Stats.Units.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "facts", model.Stats.Facts.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "filingIndicators", model.Stats.FilingIndicators.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "taxonomyPackages", model.Stats.TaxonomyPackages.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "taxonomyConcepts", model.Stats.TaxonomyConcepts.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "elapsedMs", model.InspectionElapsedMs.ToString(CultureInfo.InvariantCulture));
        AppendHeaderRow(html, "SchemaRef", model.SchemaRef);
        AppendHeaderRow(html, "Hashcode", model.Hashcode);
        AppendHeaderRow(html, "Language", model.Language);
        // Currencies are joined with a comma and a space; an empty collection yields an empty
        // cell.
        AppendHeaderRow(html, "DetectedCurrencies", string.Join(", ", model.Currencies));
    }

    /// <summary>
    /// Both name and value go through E, so null becomes an empty cell and markup characters are
    /// escaped.
    /// </summary>
    private static void AppendHeaderRow(StringBuilder html, string name, string value)
    {
        L(html, $@"      <tr><th>{E(name)}</th><td>{E(value)}</td></tr>");
    }

    /// <summary>
    /// Every filed indicator is listed as Reported in a visible table. Not-filed indicators go into
    /// a collapsed details element whose summary shows their count, and that element is left out
    /// when there are none.
    /// </summary>
    private static void AppendTableIndex(StringBuilder html, RenderedReport model)
    {
        L(html, @"<div class=""panel"">");
        L(html, "<h2>Table Index</h2>");
        L(html, @"<table class=""fi-table"">");
        L(html, "  <thead><tr><th style=\"width:110px\"></th><th style=\"width:140px\">Table Code</th><th>Table Name</th></tr></thead>");
        L(html, "  <tbody>");
        foreach (var row in model.FilingIndicators)
        {
            L(html, "  ");
            AppendTableIndexRow(html, row, "Reported", "    ");
        }
        L(html, "  ");
        L(html, "  </tbody>");
        L(html, "</table>");
        if (model.NotFiledIndicators.Count > 0)
        {
            L(html, "");
            L(html, "<details>");
            L(html, $"  <summary>Show {model.NotFiledIndicators.Count} Not Reported templates</summary>");
            L(html, @"  <table class=""fi-table"">");
            L(html, "    <thead><tr><th style=\"width:110px\"></th><th style=\"width:140px\">Table Code</th><th>Table Name</th></tr></thead>");
            L(html, "    <tbody>");
            foreach (var row in model.NotFiledIndicators)
            {
                L(html, "    ");
                AppendTableIndexRow(html, row, "Not Reported", "      ");
            }
            L(html, "    ");
            L(html, "    </tbody>");
            L(html, "  </table>");
            L(html, "</details>");
        }
        L(html, "");
        L(html, "</div>");
    }

    private static void AppendTableIndexRow(StringBuilder html, RenderedFilingIndicator row, string status, string indent)
    {
        // Status, code and label are each escaped with E; indent only shapes the source text.
        L(html, indent + "<tr><td class=\"status\">" + E(status) + "</td><td class=\"code\">" + E(row.Code) + "</td><td>" + E(row.Label) + "</td></tr>");
    }

    /// <summary>
    /// Renders one table as a panel with id tbl- plus the escaped code and optional z-axis chips.
    /// The thead holds the super-header rows, a leaf header row and an optional column-code row;
    /// the tbody has one tr per row. The corner cells are emitted once, in the first header row,
    /// with a rowspan covering every header row.
    /// </summary>
    private static void AppendPanel(StringBuilder html, RenderedTable panel, System.Threading.CancellationToken cancellationToken)
    {
        // Column codes get their own header row when at least one header has a non-blank Code.
        var hasColumnCodes = panel.Headers.Any(c => !string.IsNullOrWhiteSpace(c.Code));
        // Parsed as (A && B) || !A, with A meaning an open key or a blank code. A row counts if it
        // is a normal row with its own code, or an open-key or codeless row with a coded header
        // part. The same rule picks rowCode in the body loop, so a row that sets this flag also
        // gets a non-empty code cell.
        var hasRowCodes = panel.Rows.Any(r =>
            (r.IsOpenKey || string.IsNullOrWhiteSpace(r.Code)) &&
            r.HeaderParts.Any(hp => !string.IsNullOrWhiteSpace(hp.Code)) || !(r.IsOpenKey || string.IsNullOrWhiteSpace(r.Code)));
        // Spans all header rows: with 2 super-header levels and column codes present, 1 + 2 + 1 =
        // 4, so the corner cells reach down through the code row.
        var cornerRowSpan = 1 + panel.SuperHeaderLevels.Count + (hasColumnCodes ? 1 : 0);

        L(html, @"<div class=""panel"" id=""tbl-" + E(panel.Code) + @""">");
        L(html, "  <h2>" + E(panel.Name) + "</h2>");
        L(html, "");

        // Chips appear only when the panel has z-axis entries; each chip's tooltip is the axis and
        // member qnames joined with ' = '.
        if (panel.ZChips.Count > 0)
        {
            L(html, "  ");
            L(html, "  <div class=\"chips\">");
            foreach (var chip in panel.ZChips)
            {
                L(html, "    ");
                L(html, "      <span class=\"chip\" title=\"" + A(chip.AxisQname) + " = " + A(chip.MemberQname) + "\">");
                // Without an axis label the chip shows only the member label, with no key span.
                if (!string.IsNullOrWhiteSpace(chip.AxisLabel))
                {
                    L(html, "        <span class=\"k\">" + E(chip.AxisLabel) + ":</span>");
                }
                L(html, "        <span class=\"v\">" + E(chip.MemberLabel) + "</span>");
                L(html, "      </span>");
            }
            L(html, "    ");
            L(html, "  </div>");
        }

        L(html, "  <div class=\"scroll\">");
        L(html, "    <table class=\"xbrl-table\">");
        L(html, "      <thead>");

        for (var level = 0; level < panel.SuperHeaderLevels.Count; level++)
        {
            var groups = panel.SuperHeaderLevels[level];
            L(html, "        <tr>");
            L(html, "          ");
            // Corner cells belong to the first header row only, and later rows rely on their
            // rowspan; emitting them again would shift every header cell one column right.
            if (level == 0)
            {
                AppendCornerCells(html, panel, cornerRowSpan, hasRowCodes);
                L(html, "          ");
            }
            L(html, "          ");
            foreach (var group in groups)
            {
                // Blank labels add header-blank, which Styles uses to hide top and bottom borders
                // so the filled cell above seems to extend down.
                var extraClass = string.IsNullOrWhiteSpace(group.Label) ? " header-blank" : "";
                // level + 1 maps level 0 to header-l1. Colspan is written as given, so columns
                // line up only when the colspans in a level add up to the number of leaf headers.
                L(html, $"            <th class=\"header-l{level + 1} super-header{extraClass}\" colspan=\"{group.Colspan}\" title=\"{A(group.Qname)}\">{E(group.Label)}</th>");
                L(html, "          ");
            }
            L(html, "        </tr>");
        }

        L(html, "        ");
        L(html, "        <tr>");
        L(html, "          ");
        // With no super-header levels the leaf row is the first header row, so the corner cells go
        // here; cornerRowSpan is then 1, or 2 with a column-code row.
        if (panel.SuperHeaderLevels.Count == 0)
        {
            AppendCornerCells(html, panel, cornerRowSpan, hasRowCodes);
        }
        L(html, "          ");
        foreach (var header in panel.Headers)
        {
            var leafClass = string.IsNullOrWhiteSpace(header.Label) ? " class=\"header-blank\"" : "";
            L(html, "            <th" + leafClass + " title=\"" + A(header.Qname) + "\">" + E(header.Label) + "</th>");
            L(html, "          ");
        }
        L(html, "        </tr>");
        // The code row has one cell per leaf header and none for the corner, because the corner
        // cells already span into it.
        if (hasColumnCodes)
        {
            L(html, "        ");
            L(html, "        <tr>");
            L(html, "          ");
            foreach (var header in panel.Headers)
            {
                L(html, "            <th class=\"col-code\">" + E(header.Code) + "</th>");
                L(html, "          ");
            }
            L(html, "        </tr>");
        }
        L(html, "        ");
        L(html, "      </thead>");
        L(html, "      <tbody>");

        foreach (var row in panel.Rows)
        {
            // Cancellation is checked per row and again per cell, so a large table can stop
            // partway through.
            cancellationToken.ThrowIfCancellationRequested();
            L(html, "        ");
            L(html, "        <tr>");
            L(html, "          ");
            // Row headers take one of three shapes. There is a th per header part (row-key for key
            // parts, row-label otherwise), a single row-key th for an open-key row, or a single
            // row-label th with an indent class.
            if (row.HeaderParts.Count > 0)
            {
                for (var p = 0; p < row.HeaderParts.Count; p++)
                {
                    var hp = row.HeaderParts[p];
                    var cls = hp.IsKey ? "row-key" : "row-label";
                    if (p == 0)
                    {
                        L(html, "            ");
                    }
                    L(html, "              ");
                    L(html, "              <th class=\"" + cls + "\" title=\"" + A(hp.Qname) + "\">" + E(hp.Label) + "</th>");
                    L(html, "              ");
                    L(html, "            ");
                }
            }
            else if (row.IsOpenKey)
            {
                L(html, "          <th class=\"row-key\" title=\"" + A(row.Qname) + "\">" + E(row.Label) + "</th>");
            }
            else
            {
                // Indent is written as its number; Styles pads only indent-1 to indent-3, so
                // indent-0 and values above 3 render unindented.
                L(html, $@"          <th class=""row-label indent-{row.Indent}"" title=""{A(row.Qname)}"">{E(row.Label)}</th>");
            }
            L(html, "          ");
            // When the table has row codes, every row gets a row-code cell, even an empty one, so
            // that column stays under the row-code-corner cell from AppendCornerCells.
            if (hasRowCodes)
            {
                // A normal row uses its own Code. An open-key or codeless row uses the first
                // header part with a non-blank Code, or an empty string when there is none.
                var rowCode = !row.IsOpenKey && !string.IsNullOrWhiteSpace(row.Code) ? row.Code : row.HeaderParts.FirstOrDefault(hp => !string.IsNullOrWhiteSpace(hp.Code))?.Code ?? "";
                L(html, "          ");
                L(html, "            <th class=\"row-code\">" + E(rowCode) + "</th>");
                L(html, "          ");
            }
            else
            {
                L(html, "          ");
            }
            L(html, "          ");
            foreach (var cell in row.Cells)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each cell becomes exactly one td through CellHtml, in the order of row.Cells.
                L(html, "            " + CellHtml(cell));
                L(html, "          ");
            }
            L(html, "        </tr>");
        }

        L(html, "        ");
        L(html, "      </tbody>");
        L(html, "    </table>");
        L(html, "  </div>");
        L(html, "</div>");
    }

    /// <summary>
    /// Writes the top-left header cells, all with the same rowspan. There is one row-corner th per
    /// RowCornerParts entry, or a single one from RowCornerLabel and RowCornerQname when there are
    /// no parts. An empty row-code-corner th follows when the table has row codes.
    /// </summary>
    private static void AppendCornerCells(StringBuilder html, RenderedTable panel, int rowSpan, bool hasRowCodes)
    {
        if (panel.RowCornerParts.Count > 0)
        {
            L(html, "            ");
            for (var i = 0; i < panel.RowCornerParts.Count; i++)
            {
                var part = panel.RowCornerParts[i];
                // Codes pair with parts by index; a part beyond the end of RowCornerCodes gets no
                // code block.
                var code = i < panel.RowCornerCodes.Count ? panel.RowCornerCodes[i] : "";
                L(html, $@"              <th class=""row-corner"" rowspan=""{rowSpan}"" title=""{A(part.Qname)}"">{E(part.Label)}{CornerCode(code)}</th>");
            }
            L(html, "              ");
            L(html, "            ");
            L(html, "            ");
        }
        else
        {
            // Without parts, only the first corner code is shown, if there is one.
            var code = panel.RowCornerCodes.Count > 0 ? panel.RowCornerCodes[0] : "";
            L(html, $@"            <th class=""row-corner"" rowspan=""{rowSpan}"" title=""{A(panel.RowCornerQname)}"">{E(panel.RowCornerLabel)}{CornerCode(code)}</th>");
            L(html, "            ");
            // This branch and the one below only add whitespace lines, so they change the source
            // layout and not the rendered table.
            if (!hasRowCodes)
            {
                L(html, "            ");
            }
        }
        if (hasRowCodes)
        {
            if (panel.RowCornerParts.Count == 0)
            {
                L(html, "            ");
            }
            // This empty cell sits above the row-code column that AppendPanel fills for each row.
            L(html, $@"              <th class=""row-corner row-code-corner"" rowspan=""{rowSpan}""></th>");
            L(html, "            ");
        }
    }

    /// <summary>
    /// Blank or whitespace codes produce nothing; other codes become an escaped row-corner-code div
    /// under the label.
    /// </summary>
    private static string CornerCode(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : "<div class=\"row-corner-code\">" + E(value) + "</div>";
    }

    /// <summary>
    /// Chooses markup by value and metric kind in a fixed order: blank value, money with a
    /// currency, percent, ratio, date, enumeration or qname-like value, then plain text. The first
    /// match returns, so a percent metric whose value also looks like a qname renders as a percent.
    /// </summary>
    private static string CellHtml(RenderedCell cell)
    {
        // Blank cells get empty-cell and no content. This check also keeps null away from
        // LooksLikeQNameValue, which calls IndexOf on the value.
        if (string.IsNullOrWhiteSpace(cell.Value))
        {
            return "<td" + CellClass(cell, "empty-cell") + ReadOnlyAttribute(cell) + "></td>";
        }
        var kind = KindForMetric(cell.LocalName);
        // A currency alone is enough for the money path, even for a non-MON metric. A MON metric
        // without a currency skips the inner block and ends as plain text, unless its value looks
        // like a qname.
        if (!string.IsNullOrWhiteSpace(cell.Currency) || kind == "MON")
        {
            if (!string.IsNullOrWhiteSpace(cell.Currency))
            {
                // formattedMoney is inserted without more escaping. A parsed number holds only
                // digits, a sign, commas and a dot, and FormatMoney has already escaped any
                // unparsed value.
                var formattedMoney = FormatMoney(cell.Value, cell.Decimals);
                // Emits an inline XBRL nonFraction element with the qname, context, unit, decimals
                // and scale, writing 0 for blank decimals or scale. The currency symbol comes
                // first, followed by a space.
                return "<td" + CellClass(cell, "numeric-cell") + ReadOnlyAttribute(cell) + ">" + CurrencySymbol(cell.Currency) + " <ix:nonFraction name=\"" + A(cell.QName) + "\" format=\"ixt:num-dot-decimal\" contextRef=\"" + A(cell.ContextRef) + "\" decimals=\"" + A(string.IsNullOrWhiteSpace(cell.Decimals) ? "0" : cell.Decimals) + "\" unitRef=\"" + A(cell.UnitRef) + "\" scale=\"" + A(string.IsNullOrWhiteSpace(cell.Scale) ? "0" : cell.Scale) + "\">" + formattedMoney + "</ix:nonFraction></td>";
            }
        }
        if (kind == "PCT")
        {
            // The title carries the unscaled raw value next to the percentage shown, which is
            // multiplied by 100.
            return "<td" + CellClass(cell, "numeric-cell") + " title=\"raw: " + A(cell.Value) + "\"" + ReadOnlyAttribute(cell) + ">" + E(FormatPercent(cell.Value, cell.Decimals)) + "</td>";
        }
        if (kind == "RAT")
        {
            return "<td" + CellClass(cell, "numeric-cell") + ReadOnlyAttribute(cell) + ">" + E(FormatRatio(cell.Value)) + "</td>";
        }
        if (kind == "DAT")
        {
            // Dates are not parsed; the value is copied as is into both the datetime attribute and
            // the text.
            return "<td" + CellClass(cell) + ReadOnlyAttribute(cell) + "><time datetime=\"" + A(cell.Value) + "\">" + E(cell.Value) + "</time></td>";
        }
        // Besides ENUM metrics, any value shaped like prefix:local becomes a pill, e.g.
        // eba_CU:EUR. The pill shows DisplayValue when present and nests the raw value in a raw
        // span, which body.clean hides.
        if (kind == "ENUM" || LooksLikeQNameValue(cell.Value))
        {
            var shortForm = string.IsNullOrWhiteSpace(cell.DisplayValue) ? cell.Value : cell.DisplayValue;
            return "<td" + CellClass(cell) + ReadOnlyAttribute(cell) + "><span class=\"enum-pill\" title=\"" + A(cell.Value) + "\">" + E(shortForm) + "<span class=\"raw\">" + E(cell.Value) + "</span></span></td>";
        }
        return "<td" + CellClass(cell) + ReadOnlyAttribute(cell) + ">" + E(cell.Value) + "</td>";
    }

    /// <summary>
    /// Builds the class attribute. A read-only cell appends read-only-cell to the base class, e.g.
    /// class="numeric-cell read-only-cell"; an editable cell with no base class gets no attribute
    /// at all.
    /// </summary>
    private static string CellClass(RenderedCell cell, string baseClass = "")
    {
        if (!cell.ReadOnly)
        {
            return baseClass.Length == 0 ? "" : " class=\"" + baseClass + "\"";
        }
        return " class=\"" + (baseClass.Length == 0 ? "read-only-cell" : baseClass + " read-only-cell") + "\"";
    }

    /// <summary>
    /// Adds aria-readonly for read-only cells, alongside the read-only-cell class from CellClass.
    /// </summary>
    private static string ReadOnlyAttribute(RenderedCell cell)
    {
        return cell.ReadOnly ? " aria-readonly=\"true\"" : "";
    }

    private static bool LooksLikeQNameValue(string value)
    {
        var separator = value.IndexOf(':');
        // separator > 0 rejects a leading colon, and separator < Length - 1 rejects a trailing
        // one.
        return separator > 0
            && separator < value.Length - 1
            && IsXmlName(value.AsSpan(0, separator), allowColon: false)
            && IsXmlName(value.AsSpan(separator + 1), allowColon: false);
    }

    /// <summary>
    /// Checks the first character against the start rule and every later one against the wider name
    /// rule; an empty span is not a name.
    /// </summary>
    private static bool IsXmlName(ReadOnlySpan<char> value, bool allowColon)
    {
        if (value.Length == 0 || !IsXmlNameStart(value[0], allowColon))
        {
            return false;
        }

        for (var i = 1; i < value.Length; i++)
        {
            if (!IsXmlNameChar(value[i], allowColon))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Start characters are letters and underscore, plus colon when allowColon is set;
    /// char.IsLetter accepts Unicode letters, not just ASCII.
    /// </summary>
    private static bool IsXmlNameStart(char c, bool allowColon)
    {
        return c == '_' || (c == ':' && allowColon) || char.IsLetter(c);
    }

    /// <summary>
    /// Later characters may also be digits, hyphens and dots.
    /// </summary>
    private static bool IsXmlNameChar(char c, bool allowColon)
    {
        return IsXmlNameStart(c, allowColon) || c == '-' || c == '.' || char.IsDigit(c);
    }

    /// <summary>
    /// Strips leading underscores and reads the first two letters case-insensitively: _MI123 gives
    /// mi and so MON, and pi1 gives PCT. Names shorter than two characters after trimming, and
    /// unknown prefixes, give STR.
    /// </summary>
    private static string KindForMetric(string localName)
    {
        var metric = localName.TrimStart('_');
        if (metric.Length < 2)
        {
            return "STR";
        }
        return metric.Substring(0, 2).ToLowerInvariant() switch
        {
            "mi" or "ii" => "MON",
            "pi" => "PCT",
            "ri" => "RAT",
            "di" => "DAT",
            "ei" => "ENUM",
            _ => "STR"
        };
    }


    /// <summary>
    /// Parses in the invariant culture, so a dot is the decimal point and exponents like 1E3 are
    /// accepted. Formats with N and DisplayDecimals places: 1234567.5 with decimals 2 becomes
    /// 1,234,567.50. Unparsed text comes back escaped, and an empty string becomes -.
    /// </summary>
    private static string FormatMoney(string value, string decimals)
    {
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("N" + DisplayDecimals(decimals), CultureInfo.InvariantCulture)
            : E(value.Length == 0 ? "-" : value);
    }

    /// <summary>
    /// Multiplies by 100 before formatting, so 0.1234 with decimals 2 becomes 12.34 %, and with
    /// decimals 4 becomes 12.3400 %. Unparsed text is returned raw; the caller escapes it.
    /// </summary>
    private static string FormatPercent(string value, string decimals)
    {
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? (number * 100m).ToString("N" + DisplayDecimals(decimals), CultureInfo.InvariantCulture) + " %"
            : value;
    }

    /// <summary>
    /// G29 prints the parsed decimal without trailing zeros, so 1.500 becomes 1.5. Unparsed text is
    /// returned as is, or - when empty.
    /// </summary>
    private static string FormatRatio(string value)
    {
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return value.Length == 0 ? "-" : value;
        }
        return number.ToString("G29", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps the XBRL decimals attribute to display places. Blank gives 2, INF gives 6, a
    /// non-negative integer is used as is, and a negative or unparsable value gives 0, so decimals
    /// -3 shows whole numbers.
    /// </summary>
    private static int DisplayDecimals(string decimals)
    {
        if (string.IsNullOrWhiteSpace(decimals))
        {
            return 2;
        }
        if (decimals == "INF")
        {
            return 6;
        }
        return int.TryParse(decimals, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result >= 0 ? result : 0;
    }

    /// <summary>
    /// Four codes map to a symbol or HTML entity; any other code is shown uppercased and escaped,
    /// e.g. chf becomes CHF. The result is inserted as markup, so the entities render as symbols.
    /// </summary>
    private static string CurrencySymbol(string code)
    {
        return code.ToUpperInvariant() switch
        {
            "EUR" => "&euro;",
            "USD" => "$",
            "GBP" => "&pound;",
            "JPY" => "&yen;",
            _ => E(code.ToUpperInvariant())
        };
    }

    /// <summary>
    /// Every line written through L ends in CRLF, matching the line breaks inside LegacyPrefix and
    /// LegacySuffix.
    /// </summary>
    private static void L(StringBuilder builder, string value) => builder.Append(value).Append("\r\n");
    /// <summary>
    /// Escapes text for content and attributes alike, including both quote characters; null or
    /// empty gives an empty string. Non-ASCII characters pass through unchanged and are kept
    /// because the file is written as UTF-8.
    /// </summary>
    private static string E(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var result = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            switch (c)
            {
                case '&':
                    result.Append("&amp;");
                    break;
                case '<':
                    result.Append("&lt;");
                    break;
                case '>':
                    result.Append("&gt;");
                    break;
                case '"':
                    result.Append("&#34;");
                    break;
                case '\'':
                    result.Append("&#39;");
                    break;
                default:
                    result.Append(c);
                    break;
            }
        }

        return result.ToString();
    }
    /// <summary>
    /// Attribute escaping that leaves out the apostrophe, which is enough because every attribute
    /// this class writes is double-quoted. Null becomes empty, and ampersand is replaced first so
    /// the entities added afterwards are not escaped twice.
    /// </summary>
    private static string A(string value) => (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&#34;");

    /// <summary>
    /// Stylesheet for the inner document, keyed to the class names written above, such as
    /// xbrl-table, row-corner, header-blank, indent-1 to indent-3, read-only-cell and enum-pill.
    /// Renaming a class in the markup needs the matching rule changed here. The body.clean rules at
    /// the end apply because BuildInnerDocument gives body that class.
    /// </summary>
    private const string Styles = @":root {
  --bg: #f5f6f8;
  --panel: #ffffff;
  --border: #d6dae0;
  --muted: #6b7280;
  --text: #0f172a;
  --accent: #072a44;
  --header-bg: #ededed;
  --accent-soft: #eef2f7;
  --enum: #4f46e5;
  --enum-soft: #eef0fb;
}
* { box-sizing: border-box; }
body {
  margin: 0;
  font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background: var(--bg);
  color: var(--text);
  font-size: 13px;
  line-height: 1.45;
}
.wrap { width: 100%; max-width: none; margin: 0; padding: 16px 24px; }
h1 { font-size: 18px; margin: 0 0 4px 0; }
h2 { font-size: 15px; margin: 24px 0 10px 0; color: var(--accent); }
.header {
  background: var(--panel);
  border: 1px solid var(--border);
  padding: 16px 20px;
}
.header h2 { margin-top: 0; }
.summary-table { display: block; width: 100%; border-collapse: collapse; }
.summary-table tbody {
  display: grid;
  grid-template-columns: 1fr;
  column-gap: 24px;
}
.summary-table tr {
  display: grid;
  grid-template-columns: minmax(120px, max-content) minmax(0, 1fr);
  column-gap: 12px;
  border-bottom: 1px solid var(--border);
}
.summary-table th, .summary-table td { display: block; padding: 5px 0; vertical-align: top; min-width: 0; }
.summary-table th {
  text-align: left; font-weight: 600; color: var(--text); font-size: 13px; white-space: nowrap;
}
.summary-table td { color: var(--text); font-size: 13px; word-break: break-all; }
@media (min-width: 820px) {
  .summary-table tbody { grid-template-columns: repeat(2, minmax(0, 1fr)); }
}
@media (min-width: 1240px) {
  .summary-table tbody { grid-template-columns: repeat(3, minmax(0, 1fr)); }
}
@media (min-width: 1660px) {
  .summary-table tbody { grid-template-columns: repeat(4, minmax(0, 1fr)); }
}
.panel {
  background: var(--panel); border: 1px solid var(--border);
  padding: 16px 20px; margin-top: 18px;
}
table { border-collapse: collapse; width: 100%; }
.fi-table th, .fi-table td {
  border-bottom: 1px solid var(--border);
  padding: 6px 10px;
  text-align: left;
  vertical-align: top;
}
.fi-table th {
  font-size: 11px; text-transform: uppercase; letter-spacing: .04em; color: var(--muted);
  background: var(--panel);
}
.fi-table td.code { font-family: ""JetBrains Mono"", ""Consolas"", monospace; white-space: nowrap; }
.fi-table td.status { color: var(--muted); font-weight: 600; white-space: nowrap; }
details { margin-top: 12px; }
details > summary {
  cursor: pointer; padding: 8px 12px; background: var(--panel); border: 1px solid var(--border);
  list-style: none; font-weight: 600; color: var(--accent);
}
details > summary::-webkit-details-marker { display: none; }
.chips { display: flex; flex-wrap: wrap; gap: 8px; margin: 10px 0 14px 0; }
.chip {
  background: var(--panel); border: 1px solid var(--border);
  padding: 4px 10px; font-size: 11px;
}
.chip .k { color: var(--muted); margin-right: 4px; }
.chip .v { color: var(--text); font-weight: 500; }
.scroll { overflow-x: auto; margin-top: 6px; border: 1px solid var(--border); }
.xbrl-table { width: max-content; min-width: 100%; font-size: 12px; border: none; }
.xbrl-table th, .xbrl-table td {
  border: 1px solid var(--border); padding: 4px 6px; vertical-align: middle;
}
/* ── Data column width ──────────────────────────────────────────────────────── */
/* Row-label and row-corner use matching width+max-width to prevent absorbing
   extra space when min-width:100% pushes the table wider than its content;
   data cells have no max-width so they take the remaining space. */
.xbrl-table thead th.super-header {
  min-width: 60px; width: 90px;
  white-space: normal; word-wrap: break-word; overflow-wrap: break-word; hyphens: auto;
}
.xbrl-table thead th.col-code { min-width: 60px; width: 90px; }
.xbrl-table td                 { min-width: 60px; width: 90px; }
/* ── Staircase blank-header cells ───────────────────────────────────────────── */
/* Remove horizontal gridlines from blank super-header / leaf cells.
   CSS border-collapse 'hidden' has the highest priority and overrides any
   adjacent cell's solid border, so the non-blank ancestor cell above appears
   to extend vertically — creating the EBA ""staircase"" effect. */
.xbrl-table thead th.header-blank {
  border-top-style: hidden;
  border-bottom-style: hidden;
}
.xbrl-table thead th {
  background: var(--header-bg); color: var(--text); font-weight: 700;
  text-align: center;
}
.xbrl-table thead .super-header { background: var(--header-bg); font-weight: 700; }
.xbrl-table thead .header-l1 { background: var(--header-bg); }
.xbrl-table thead .header-l2 { background: var(--header-bg); }
.xbrl-table thead .header-l3 { background: var(--header-bg); }
.xbrl-table tbody th.row-label {
  text-align: left; background: var(--header-bg); color: var(--text); font-weight: 700;
  width: 200px; min-width: 80px; max-width: 200px;
  white-space: normal; word-wrap: break-word; overflow-wrap: break-word;
}
.xbrl-table tbody th.row-label.indent-1 { padding-left: 28px; }
.xbrl-table tbody th.row-label.indent-2 { padding-left: 50px; }
.xbrl-table tbody th.row-label.indent-3 { padding-left: 72px; }
.xbrl-table th.row-corner {
  background: var(--header-bg); color: var(--text); text-align: left;
  font-size: 11px; text-transform: uppercase; letter-spacing: .04em;
  font-weight: 700;
  white-space: normal; word-wrap: break-word; overflow-wrap: break-word;
  vertical-align: middle; width: 160px; min-width: 60px; max-width: 160px;
}
.xbrl-table th.row-corner .row-corner-code {
  color: var(--accent);
  font-family: ""JetBrains Mono"", ""Consolas"", monospace;
  font-weight: 700; font-size: 11px; letter-spacing: .04em;
  text-transform: none; margin-top: 4px;
}
.xbrl-table thead th.col-code {
  background: var(--header-bg); color: var(--accent);
  font-family: ""JetBrains Mono"", ""Consolas"", monospace;
  font-weight: 700; font-size: 11px; text-align: center;
  letter-spacing: .04em;
}
.xbrl-table tbody th.row-code {
  background: var(--header-bg); color: var(--accent);
  font-family: ""JetBrains Mono"", ""Consolas"", monospace;
  font-weight: 700; font-size: 11px; text-align: left;
  white-space: nowrap; padding: 6px 10px;
  width: 50px; max-width: 50px;
}
.xbrl-table th.row-code-corner { background: var(--header-bg); width: 50px; max-width: 50px; }
.xbrl-table td.numeric-cell { text-align: right; white-space: nowrap; font-variant-numeric: tabular-nums; }
.xbrl-table td.empty-cell { background: repeating-linear-gradient(135deg, transparent 0 6px, rgba(0,0,0,.03) 6px 7px); }
.xbrl-table td.read-only-cell { background: #d9d9d9; color: #4b5563; }
.xbrl-table td.empty { color: var(--muted); text-align: center; }
.xbrl-table tbody th.row-key {
  font-family: ""JetBrains Mono"", ""Consolas"", monospace;
  white-space: normal; word-break: break-word; overflow-wrap: break-word;
  text-align: left;
  background: var(--header-bg);
  color: var(--text);
  font-weight: 700;
  padding: 4px 6px;
  min-width: 60px; max-width: 200px;
}
.precision { color: grey; }
.enum-pill {
  display: inline-block;
  background: var(--enum-soft); color: var(--enum);
  padding: 1px 6px; font-size: 11px;
}
.enum-pill .raw { color: var(--muted); font-family: ""JetBrains Mono"", ""Consolas"", monospace; font-size: 10px; margin-left: 4px; }

/* In non-debug mode, strip the purple pill styling and hide raw codes:
   enum values render as plain text in the cell, like any other string. */
body.clean .enum-pill {
  display: inline; background: transparent; color: inherit;
  padding: 0; font-size: inherit;
}
body.clean .enum-pill .raw { display: none; }";
}
