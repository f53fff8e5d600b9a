/*
 * Project settings and environments, with static helpers that turn an environment role into its
 * environment name and cap how many environments a project may hold.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Domain.Database;

public class Project
{
    public string Name { get; set; } = string.Empty;
    public List<ConfigValue> ConfigValues { get; set; } = new();
    public List<ApplicationEnvironment> Environments { get; set; } = new();
    public bool UseVersionFlow { get; set; }
    public string DevelopmentEnvironmentName { get; set; } = string.Empty;
    public DateTime? DevelopmentEnvironmentSetupCompletedAtUtc { get; set; }

    /// <summary>
    /// Only Development and Preview have their own arm; Prod and any other value, even an undefined
    /// cast, fall to "Prod", while Dev shares Development's value and so gives "Development".
    /// </summary>
    public static string GetEnvironmentName(EnvironmentRole role) => role switch
    {
        EnvironmentRole.Development => "Development",
        EnvironmentRole.Preview => "Preview",
        _ => "Prod"
    };

    /// <summary>
    /// Version flow caps a project at 3 environments and otherwise at 5; for example, false gives
    /// 5.
    /// </summary>
    public static int GetMaximumEnvironmentCount(bool useVersionFlow) => useVersionFlow ? 3 : 5;
}
