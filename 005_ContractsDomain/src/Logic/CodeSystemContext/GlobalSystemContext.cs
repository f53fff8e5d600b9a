namespace Contracts.Domain.Logic.CodeSystemContext;

/// <summary>
/// Where the parts of a generated project live, as paths relative to RootDir. The Get*FullPath
/// helpers join them onto the current RootDir.
/// </summary>
public class GlobalSystemContext
{
    private string? _contractsDomainDirRelative;

    public GlobalSystemContext(string rootDir)
    {
        RootDir = rootDir;
    }

    public string RootDir { get; set; }
    public List<ServiceContext> Services { get; } = new();

    public string SolutionRelative { get; set; } = string.Empty;
    public string ContractsDomainProjRelative { get; set; } = string.Empty;
    public string ContractsDtoProjRelative { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the folder of ContractsDomainProjRelative when not set.
    /// </summary>
    public string ContractsDomainDirRelative
    {
        get => _contractsDomainDirRelative ?? Path.GetDirectoryName(ContractsDomainProjRelative) ?? string.Empty;
        set => _contractsDomainDirRelative = value;
    }

    public string EnumsDirRelative { get; set; } = string.Empty;
    public string DtosDirRelative { get; set; } = string.Empty;
    public string LogicDirRelative { get; set; } = string.Empty;
    public string DatabaseDirRelative { get; set; } = string.Empty;
    public string ReactRootRelative { get; set; } = string.Empty;
    public string TsOutputRelative { get; set; } = string.Empty;
    public string ReactViewsRelative { get; set; } = string.Empty;
    public string ReactStoresRelative { get; set; } = string.Empty;
    public string ReactComponentsRelative { get; set; } = string.Empty;

    public string GetSolutionFullPath() => Path.Combine(RootDir, SolutionRelative);
    public string GetDomainProjFullPath() => Path.Combine(RootDir, ContractsDomainProjRelative);
    public string GetDtoProjFullPath() => Path.Combine(RootDir, ContractsDtoProjRelative);
    public string GetTsOutputDir() => Path.Combine(RootDir, TsOutputRelative);
}
