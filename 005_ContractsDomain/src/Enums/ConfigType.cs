/*
 * Backend and AppSettings share BackEnd's value, and EnvironmentVariables shares
 * EnvironmentVariable's, so parsing either spelling gives one value.
 */
namespace Contracts.Domain.Enums;

public enum ConfigType
{
    BackEnd,
    Text,
    Variable,
    Constant,
    SupabaseKey,
    Connection,
    Database,
    EnvironmentVariable,
    Backend = BackEnd,
    AppSettings = BackEnd,
    EnvironmentVariables = EnvironmentVariable
}
