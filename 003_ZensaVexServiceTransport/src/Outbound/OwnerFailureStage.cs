/*
 * Names the stages, from configuration to provider result, where an owner call fails.
 */
namespace ZensaVex.ServiceTransport.Outbound;

public enum OwnerFailureStage
{
    Configuration,
    Actor,
    TokenAcquisition,
    Transport,
    OwnerResponse,
    ProviderResult
}
