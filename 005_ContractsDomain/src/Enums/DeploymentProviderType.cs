namespace Contracts.Domain.Enums;

public enum DeploymentProviderType
{
    Azure,
    AzureAppService,
    TeamSetup,
    ZensaVexCloud
}
