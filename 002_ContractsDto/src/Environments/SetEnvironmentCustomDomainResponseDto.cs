/*
 * Result of setting a custom domain: success, a message, the primary domain, whether DNS is
 * verified, and the DNS records, which start as an empty list.
 */
using System.Collections.Generic;

namespace Contracts.Dto.Environments;

public class SetEnvironmentCustomDomainResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PrimaryCustomDomain { get; set; }
    public bool CustomDomainDnsVerified { get; set; }
    public List<CustomDomainDnsRecordDto> CustomDomainDnsRecords { get; set; } = new();
}
