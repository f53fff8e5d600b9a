/*
 * Has no members, so a request that needs a tier passes null instead.
 */
namespace Contracts.Domain.Enums;

public enum ZensaVexCloudTier
{
}
