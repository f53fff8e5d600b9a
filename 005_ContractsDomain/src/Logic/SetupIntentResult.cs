/*
 * Setup intent id and client secret, marked sensitive, plus any error text.
 */
namespace Contracts.Domain.Logic;

public class SetupIntentResult
{
	public string? SetupIntentId { get; set; }
	[SensitiveData]
	public string? ClientSecret { get; set; }
	public string? Error { get; set; }
}
