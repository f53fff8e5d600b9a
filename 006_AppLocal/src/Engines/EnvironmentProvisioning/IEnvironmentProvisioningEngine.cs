using App.Local.Models.EnvironmentProvisioning;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

/// <summary>
/// One provider's part of an environment's lifecycle. Provision and Finalize end a failed run with
/// a completed, unsuccessful item; Deprovision reports a failure as an unfinished step with an
/// error message and goes on with what it can still remove.
/// </summary>
public interface IEnvironmentProvisioningEngine
{
    IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(EnvironmentProvisioningContext context);
    IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(EnvironmentProvisioningContext context);
    IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(EnvironmentProvisioningContext context);
}
