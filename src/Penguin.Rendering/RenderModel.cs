/*
 * Holds the data passed into and out of the renderers and the format-neutral model of a rendered
 * report. A RenderRequest names the instance, the output and the options, and a renderer answers
 * with a RenderResult. TemplateRenderRequest is the base for requests that build a fact-less
 * report of one entrypoint, such as ExcelTemplateRequest. RenderedReport nests tables, each table
 * holds rows, each row holds cells, and each cell holds the dimensions that place it; the header,
 * header group, corner part and z chip types carry the labels around the grid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ObbeRa;

namespace Penguin.Rendering;

public enum RenderFormat
{
    Drd,
    Html,
    XbrlCsv,
    Excel
}

public sealed class RenderRequest
{
    public string InstancePath { get; set; } = "";
    /// <summary>
    /// CsvRenderer requires a non-blank value, treats it as a folder and, once the zip is written,
    /// replaces it with the zip's full path. ExcelTemplateRenderer reads it back after writing the
    /// workbook, so after a render it names the written file.
    /// </summary>
    public string OutputPath { get; set; } = "";
    public RenderFormat Format { get; set; }
    /// <summary>
    /// Passed with InstancePath to CountryCodes.ResolveOrUnknown, whose result becomes the country
    /// part of the CSV package name.
    /// </summary>
    public string CountryCode { get; set; } = "";
    public bool IncludeUnreportedTables { get; set; }
    public bool HideUnreportedTables { get; set; }
    public ValidationOptions ValidationOptions { get; set; } = new();
    /// <summary>
    /// CsvRenderer reports once per table code before writing that table, with CompletedWork
    /// counting from 1 up to TotalWork, the number of codes.
    /// </summary>
    public Action<PenguinProgress>? ProgressCallback { get; set; }
    /// <summary>
    /// Checked before each CSV table is exported. ExcelTemplateRenderer rethrows cancellation
    /// rather than turning it into a diagnostic.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }
}

public sealed class RenderResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = "";
    public int TablesRendered { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<Diagnostic> Diagnostics { get; set; } = new();
}

/// <summary>
/// The request for an empty template report of one taxonomy entrypoint.
/// </summary>
public class TemplateRenderRequest
{
    public Taxonomy Taxonomy { get; set; } = new();
    public TaxonomyEntrypoint Entrypoint { get; set; } = new();
    /// <summary>
    /// ExcelTemplateRequest exposes this same value as its OutputPath.
    /// </summary>
    public string SourcePath { get; set; } = "";
    /// <summary>
    /// Null renders every table; a list, even an empty one, renders only the listed tables and
    /// lists the others as metadata only.
    /// </summary>
    public IReadOnlyCollection<string>? IncludedTableCodes { get; set; }
    public string Identifier { get; set; } = "";
    public string IdentifierScheme { get; set; } = "";
    public string ReferenceDate { get; set; } = "";
    public string PeriodStartDate { get; set; } = "";
    public string PeriodEndDate { get; set; } = "";
    public string Currency { get; set; } = "";
    public ValidationOptions ValidationOptions { get; set; } = new();
    public Action<PenguinProgress>? ProgressCallback { get; set; }
    public CancellationToken CancellationToken { get; set; }
}

public sealed class RenderedReport
{
    public bool IsTemplate { get; set; }
    public bool Valid { get; set; }
    public long InspectionElapsedMs { get; set; }
    /// <summary>
    /// For a template, ExcelTemplateRenderer uses it both as the import map's source file name and
    /// as the render request's instance path.
    /// </summary>
    public string FileName { get; set; } = "";
    public FilingMetadata Metadata { get; set; } = new();
    public ValidationStats Stats { get; set; } = new();
    /// <summary>
    /// Joined with the country, the schemaRef's file name and ReportingDate to name the CSV
    /// package, and written after "entity:" as the entityID parameter. EntityScheme is the
    /// namespace bound to the entity prefix.
    /// </summary>
    public string EntityIdentifier { get; set; } = "";
    public string EntityScheme { get; set; } = "";
    public string ReportingDate { get; set; } = "";
    public string PeriodStartDate { get; set; } = "";
    public string PeriodEndDate { get; set; } = "";
    /// <summary>
    /// CsvRenderer takes it to end in .xsd: it cuts the last four characters and appends .json to
    /// name the JSON that the report extends.
    /// </summary>
    public string SchemaRef { get; set; } = "";
    /// <summary>
    /// Only the first currency is used, as the CSV base currency. With no currencies the value is
    /// just "iso4217:".
    /// </summary>
    public List<string> Currencies { get; set; } = new();
    public string Hashcode { get; set; } = "";
    public string Language { get; set; } = "";
    public List<RenderedFilingIndicator> FilingIndicators { get; set; } = new();
    /// <summary>
    /// In a template, each of these becomes a filing indicator marked not filed in the workbook's
    /// import map.
    /// </summary>
    public List<RenderedFilingIndicator> NotFiledIndicators { get; set; } = new();
    public List<RenderedEnumerationSet> EnumerationSets { get; set; } = new();
    public List<RenderedTable> Tables { get; set; } = new();
}

public sealed class RenderedTable
{
    /// <summary>
    /// Several tables can share one code, one per z layout. CsvRenderer groups them by code into a
    /// single CSV.
    /// </summary>
    public string Code { get; set; } = "";
    public string ZAxisCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string FilingIndicatorCode { get; set; } = "";
    /// <summary>
    /// Tables marked this way get no CSV file and are not counted in the template renderer's
    /// TablesRendered.
    /// </summary>
    public bool MetadataOnly { get; set; }
    public bool Reported { get; set; }
    public bool IsOpenTable { get; set; }
    public bool IsOpenRowTable { get; set; }
    public bool IsOpenColumnTable { get; set; }
    public bool IsOpenZTable { get; set; }
    public string RowCornerLabel { get; set; } = "";
    public string RowCornerQname { get; set; } = "";
    public List<string> RowCornerCodes { get; set; } = new();
    public List<RenderedRowCornerPart> RowCornerParts { get; set; } = new();
    public List<List<RenderedHeaderGroup>> SuperHeaderLevels { get; set; } = new();
    public List<RenderedHeaderCell> Headers { get; set; } = new();
    public List<RenderedRow> Rows { get; set; } = new();
    public List<RenderedZChip> ZChips { get; set; } = new();
}

public sealed class RenderedRow
{
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public string Qname { get; set; } = "";
    public int Indent { get; set; }
    public bool IsOpenKey { get; set; }
    public List<RenderedRowHeaderPart> HeaderParts { get; set; } = new();
    public List<RenderedCell> Cells { get; set; } = new();
}

public sealed class RenderedCell
{
    public string RowCode { get; set; } = "";
    /// <summary>
    /// Matched case-insensitively against the template's column names in the CSV. Without template
    /// columns, the distinct codes themselves become the columns.
    /// </summary>
    public string ColumnCode { get; set; } = "";
    public string ZCode { get; set; } = "";
    /// <summary>
    /// An empty value keeps the cell out of the CSV lines.
    /// </summary>
    public string Value { get; set; } = "";
    public string DisplayValue { get; set; } = "";
    public string QName { get; set; } = "";
    public string LocalName { get; set; } = "";
    public string Concept { get; set; } = "";
    public string ConceptType { get; set; } = "";
    public string ConceptPeriodType { get; set; } = "";
    public bool ConceptIsNumeric { get; set; }
    public bool ConceptIsMonetary { get; set; }
    public string ContextRef { get; set; } = "";
    public string UnitRef { get; set; } = "";
    public string Decimals { get; set; } = "";
    public string Precision { get; set; } = "";
    public string Scale { get; set; } = "";
    public string Currency { get; set; } = "";
    public string EnumerationSetId { get; set; } = "";
    public bool ReadOnly { get; set; }
    public List<RenderedCellDimension> Dimensions { get; set; } = new();
}

public sealed class RenderedCellDimension
{
    /// <summary>
    /// Prefixed. The CSV key column takes its name from the part after the last colon.
    /// </summary>
    public string Dimension { get; set; } = "";
    public string DimensionClark { get; set; } = "";
    public string Member { get; set; } = "";
    public string MemberClark { get; set; } = "";
    public bool IsTyped { get; set; }
    public string TypedValue { get; set; } = "";
    /// <summary>"row", "column", "sheet" or "" for a constraint of the whole table.</summary>
    public string Source { get; set; } = "";
    public int SourceIndex { get; set; }
    public int SourceRow { get; set; }
    public int SourceColumn { get; set; }
    public bool OmitWhenDefault { get; set; }
}

public sealed class RenderedHeaderCell
{
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public string Qname { get; set; } = "";
    public string EnumerationSetId { get; set; } = "";
}

public sealed class RenderedHeaderGroup
{
    public string Label { get; set; } = "";
    public string Qname { get; set; } = "";
    public int Colspan { get; set; }
}

public sealed class RenderedRowHeaderPart
{
    public string Label { get; set; } = "";
    public string Qname { get; set; } = "";
    public bool IsKey { get; set; }
    public string Code { get; set; } = "";
    public string EnumerationSetId { get; set; } = "";
}

public sealed class RenderedRowCornerPart
{
    public string Label { get; set; } = "";
    public string Qname { get; set; } = "";
    public string EnumerationSetId { get; set; } = "";
}

public sealed class RenderedZChip
{
    public string AxisLabel { get; set; } = "";
    public string AxisQname { get; set; } = "";
    public string AxisClark { get; set; } = "";
    public string MemberLabel { get; set; } = "";
    public string MemberQname { get; set; } = "";
    public string MemberClark { get; set; } = "";
    public bool IsTyped { get; set; }
    public string EnumerationSetId { get; set; } = "";
}

public sealed class RenderedFilingIndicator
{
    public string Code { get; set; } = "";
    public bool Filed { get; set; }
    public string Label { get; set; } = "";
}

public sealed class RenderedEnumerationSet
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public List<RenderedEnumerationOption> Options { get; set; } = new();
}

public sealed class RenderedEnumerationOption
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
    public int SortOrder { get; set; }
}
