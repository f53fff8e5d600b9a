namespace ZensaVex.ServiceTransport.Outbound;

public sealed class ServiceClientOptions
{
    /// <summary>
    /// Needs the owner URL, a GUID tenant, receiver API and caller, and a credential: a GUID
    /// managed-identity client id or a development certificate thumbprint.
    /// </summary>
    public bool IsConfigured =>
        Uri.TryCreate(OwnerBaseUrl, UriKind.Absolute, out _) &&
        Uri.TryCreate(Instance, UriKind.Absolute, out _) &&
        Guid.TryParse(ReceiverTenantId, out _) &&
        Guid.TryParse(ReceiverApiClientId, out _) &&
        Guid.TryParse(CallerClientId, out _) &&
        (Guid.TryParse(ManagedIdentityClientId, out _) || !string.IsNullOrWhiteSpace(DevelopmentCertificateThumbprint));

    public string OwnerBaseUrl { get; set; } = string.Empty;
    public string Instance { get; set; } = "https://login.microsoftonline.com";
    public string ReceiverTenantId { get; set; } = string.Empty;
    public string ReceiverApiClientId { get; set; } = string.Empty;
    public string CallerClientId { get; set; } = string.Empty;
    public string ManagedIdentityClientId { get; set; } = string.Empty;
    public string DevelopmentCertificateThumbprint { get; set; } = string.Empty;
    public TimeSpan TokenAcquisitionTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
