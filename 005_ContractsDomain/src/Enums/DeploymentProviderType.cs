/*
 * AzureAppService is another name for Azure, so both have the value zero.
 */
namespace Contracts.Domain.Enums;

public enum DeploymentProviderType
{
    Azure,
    TeamSetup,
    ZensaVexCloud,
    AzureAppService = Azure
}
