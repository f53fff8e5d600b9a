/*
 * Pairs a service name with its connection string; both default to empty strings.
 */
namespace Contracts.Dto;

public class ServiceConnectionItemDto
{
    public string ServiceName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
}
