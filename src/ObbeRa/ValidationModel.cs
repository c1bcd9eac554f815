/*
 * Defines the validator type and the plain data objects that configure a validation and carry its
 * outcome. Validator adds nothing to CoreValidator. ValidationOptions is filled in by the caller
 * and turned into the taxonomy store's options by ToTaxonomyStoreOptions, which the CSV renderer
 * uses to open the taxonomy again. ValidationResult gathers the diagnostics, entrypoints, counts,
 * filing metadata and formula results, and FilingMetadata and ValidationStats are reused by the
 * rendered report model.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObbeRa;

/// <summary>
/// The validator the add-in and the renderers call: the core checks with no provider-specific
/// additions.
/// </summary>
public class Validator : CoreValidator
{
}

/// <summary>
/// Settings for a validation run. The taxonomy-related ones reach the taxonomy store only through
/// ToTaxonomyStoreOptions, and the CSV renderer converts a render request's options this way when
/// it opens the taxonomy again.
/// </summary>
public sealed class ValidationOptions
{
    public string? RegistryPath { get; set; }
    public string? TaxonomyCacheDirectory { get; set; }
    /// <summary>
    /// Non-null by default. ToTaxonomyStoreOptions copies it into a new list, so directories added
    /// to the store's copy do not show up in this list.
    /// </summary>
    public List<string> TaxonomySourceDirectories { get; set; } = new();
    public bool AllowNetworkDownloads { get; set; } = true;
    public bool CopyDiscoveredPackagesToCache { get; set; } = true;
    public bool EvaluateFormulaRules { get; set; }
    public Action<PenguinProgress>? ProgressCallback { get; set; }
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// A fresh object on every call: the store may write into the options it is given.
    /// </summary>
    public TaxonomyStoreOptions ToTaxonomyStoreOptions() => new()
    {
        RegistryPath = RegistryPath,
        TaxonomyCacheDirectory = TaxonomyCacheDirectory,
        TaxonomySourceDirectories = new List<string>(TaxonomySourceDirectories),
        AllowNetworkDownloads = AllowNetworkDownloads,
        CopyDiscoveredPackagesToCache = CopyDiscoveredPackagesToCache,
        ProgressCallback = ProgressCallback,
        CancellationToken = CancellationToken
    };
}

/// <summary>
/// Every list and nested object starts non-null, so a result that was never filled in can still be
/// read without null checks.
/// </summary>
public sealed class ValidationResult
{
    public bool Valid { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<Diagnostic> Diagnostics { get; set; } = new();
    public List<string> Entrypoints { get; set; } = new();
    public List<string> TaxonomyPackageNames { get; set; } = new();
    public ValidationStats Stats { get; set; } = new();
    public FilingMetadata Metadata { get; set; } = new();
    public FormulaValidationSummary Formula { get; set; } = new();
}

public sealed class ValidationStats
{
    public int Contexts { get; set; }
    public int Units { get; set; }
    public int Facts { get; set; }
    public int FilingIndicators { get; set; }
    public int SchemaRefs { get; set; }
    public int TaxonomyPackages { get; set; }
    public int TaxonomyConcepts { get; set; }
}

/// <summary>
/// Each field defaults to an empty string. RenderProfile.For searches Publisher with IndexOf, which
/// needs a non-null string.
/// </summary>
public sealed class FilingMetadata
{
    public string EntrypointUrl { get; set; } = "";
    public string EntrypointName { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Family { get; set; } = "";
    public string Version { get; set; } = "";
    public string Taxonomy { get; set; } = "";
    public string ReferenceDate { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string ReportingCurrency { get; set; } = "";
    public string ReportingLevel { get; set; } = "";
    public string Country { get; set; } = "";
}

public sealed class FormulaValidationSummary
{
    public int ProcessedRules { get; set; }
    public int SatisfiedRules { get; set; }
    public int UnsatisfiedRules { get; set; }
    public List<FormulaRuleEvaluation> Rules { get; set; } = new();
    public List<ValidationFailure> Unsatisfied { get; set; } = new();
}

public sealed class FormulaRuleEvaluation
{
    public string Rule { get; set; } = "";
    public Severity Severity { get; set; }
    public int Satisfied { get; set; }
    public int Unsatisfied { get; set; }
}

public sealed class ValidationFailure
{
    public string Rule { get; set; } = "";
    public Severity Severity { get; set; }
    public string Table { get; set; } = "";
    public string Message { get; set; } = "";
    public List<string> Cells { get; set; } = new();
}
