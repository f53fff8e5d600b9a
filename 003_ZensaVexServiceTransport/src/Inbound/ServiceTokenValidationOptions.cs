/*
 * Settings for inbound token checks. IsConfigured needs a GUID tenant, a GUID audience and at
 * least one allowlist entry with a GUID client id and a non-blank name; other entries may be
 * invalid. Issuer joins Instance, without a trailing slash, the tenant and "v2.0".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVex.ServiceTransport.Inbound;

public sealed class ServiceTokenValidationOptions
{
    public bool IsConfigured =>
        Guid.TryParse(TenantId, out _) &&
        Guid.TryParse(Audience, out _) &&
        AllowedCallers.Any(c => Guid.TryParse(c.ClientId, out _) && !string.IsNullOrWhiteSpace(c.Name));

    public string Issuer => $"{Instance.TrimEnd('/')}/{TenantId}/v2.0";

    public string Instance { get; set; } = "https://login.microsoftonline.com";
    public string TenantId { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public List<AllowedServiceCaller> AllowedCallers { get; set; } = new();
}
