namespace Contracts.Domain.Logic;

/// <summary>
/// Every paging and filter field is nullable, so an omitted value stays distinguishable from an
/// explicit zero or false and the handler picks its own default.
/// </summary>
public class PackageManagerToolArgs
{
    public string? Query { get; set; }
    public bool? IncludePrerelease { get; set; }
    public int? Page { get; set; }
    public int? PageSize { get; set; }
    public int? MaxVersionsPerPackage { get; set; }

    /// <summary>
    /// Optional. Project folder containing a .csproj (e.g. Api, Infrastructure). Omit when using /nuget or /project:Nuget for new or PackageReference projects.
    /// </summary>
    public string? TargetProject { get; set; }

    /// <summary>
    /// Packages is null when the call is a search by Query rather than a list of explicit id and
    /// version pairs.
    /// </summary>
    public List<PackageIdVersionPair>? Packages { get; set; }
}

public class PackageIdVersionPair
{
    public string? PackageIdentifier { get; set; }
    public string? Version { get; set; }

    /// <summary>
    /// Short technical note: why this package/version (e.g. "Stripe recommended for .NET webhooks").
    /// </summary>
    public string Purpose { get; set; } = string.Empty;
}
