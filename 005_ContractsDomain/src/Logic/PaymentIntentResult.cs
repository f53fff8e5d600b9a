namespace Contracts.Domain.Logic;

/// <summary>
/// ClientSecret carries SensitiveData, so anything that honours the attribute must keep it out of
/// logs and traces; Error and DeclineCode describe a failed intent.
/// </summary>
public class PaymentIntentResult
{
	public string? PaymentIntentId { get; set; }
	[SensitiveData]
	public string? ClientSecret { get; set; }
	public string? Error { get; set; }
	/// <summary>
	/// When present, this code represents the exact decision Stripe sent back for why the card/bank was not approved.
	/// Use it on error-handling pages so the user sees a real decline type below your own UI if at all possible,
	/// instead of only your own generic copy.
	/// </summary>
	public string? DeclineCode { get; set; }
}
