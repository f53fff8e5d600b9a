using Contracts.Domain.Logic;

namespace Contracts.Dto
{
    // ---------- Listing the user's saved payment methods ----------

    public sealed class SavedPaymentMethodDto
    {
        /// <summary>
        /// Only the brand and last four digits are carried, never the full card number.
        /// </summary>
        public string PaymentMethodId { get; set; } = string.Empty;
        public string? Brand { get; set; }
        public string? Last4 { get; set; }
        public int ExpMonth { get; set; }
        public int ExpYear { get; set; }
        public string? CardholderName { get; set; }
        public bool IsValid { get; set; }
        public DateTime? CreatedUtc { get; set; }
        /// <summary>
        /// Workspace where the card was added; null when unknown.
        /// </summary>
        public Guid? AddedInWorkspaceId { get; set; }
        public string? AddedInWorkspaceName { get; set; }
        /// <summary>
        /// The id and name lists describe the same workspaces and are filled side by side.
        /// </summary>
        public List<Guid> UsedByWorkspaceIds { get; set; } = new List<Guid>();
        public List<string> UsedByWorkspaceNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// Empty body; the server decides which user is meant.
    /// </summary>
    public sealed class ListMyPaymentMethodsRequestDto
    {
    }

    public sealed class ListMyPaymentMethodsResponseDto
    {
        public List<SavedPaymentMethodDto> PaymentMethods { get; set; } = new List<SavedPaymentMethodDto>();
    }

    // ---------- Billing overview across the user's owned workspaces ----------

    public sealed class GetMyBillingOverviewRequestDto
    {
    }

    public sealed class WorkspaceBillingOverviewDto
    {
        public Guid WorkspaceId { get; set; }
        public string WorkspaceName { get; set; } = string.Empty;
        public int OwnerCount { get; set; }
        /// <summary>True when no owner has a saved Stripe customer id yet (i.e. still on the free trial balance).</summary>
        public bool IsFreeTrialBalance { get; set; }
        /// <summary>
        /// Balances and thresholds are preformatted display strings, not numbers.
        /// </summary>
        public string CurrentBalance { get; set; } = "$0.00";
        /// <summary>Primary owner's default payment method summary (card brand/last4). Null when balance is free trial, or no owner has a funding card on file.</summary>
        public PaymentMethodSummaryDto? PaymentMethod { get; set; }
        public string RechargeThreshold { get; set; } = "0";
        public string RechargeUpTo { get; set; } = "0";

        public int EnvironmentCount { get; set; }
        /// <summary>Monthly always-on hosting charge in cents across all environments. Null when not yet determinable (e.g. not a single resource group).</summary>
        public long? MonthlyHostingCents { get; set; }
        /// <summary>
        /// Who owns the card shown; PaymentMethodIsMine is true when that owner is the caller.
        /// </summary>
        public Guid? PaymentMethodOwnerUserId { get; set; }
        public string? PaymentMethodOwnerName { get; set; }
        public bool PaymentMethodIsMine { get; set; }
        public bool RechargeEnabled { get; set; }
        public DateTime? LastCreditChargeUtc { get; set; }
        /// <summary>
        /// LastCreditChargeCents is in cents, so 1250 means $12.50.
        /// </summary>
        public long? LastCreditChargeCents { get; set; }
    }

    public sealed class GetMyBillingOverviewResponseDto
    {
        public List<WorkspaceBillingOverviewDto> Workspaces { get; set; } = new List<WorkspaceBillingOverviewDto>();
    }

    // ---------- Set a workspace shared payment method (for Pay As You Go owners) ----------

    public sealed class SetWorkspacePaymentMethodRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public string PaymentMethodId { get; set; } = string.Empty;
    }

    public sealed class SetWorkspacePaymentMethodResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// OwnerSwitched reports whether the workspace's paying owner changed.
        /// </summary>
        public bool OwnerSwitched { get; set; }
        /// <summary>How many environments the default payment method was applied to.</summary>
        public int EnvironmentsUpdated { get; set; }
        /// <summary>Environment names the default payment method could not be applied to (e.g. permission issues), for a warning toast.</summary>
        public List<string> EnvironmentsFailed { get; set; } = new List<string>();
    }

    // ---------- Remove a saved payment method ----------

    public sealed class RemovePaymentMethodRequestDto
    {
        public string PaymentMethodId { get; set; } = string.Empty;
    }

    public sealed class RemovePaymentMethodResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Names of the workspaces still using the card, for when removal is refused.
        /// </summary>
        public List<string> InUseByWorkspaceNames { get; set; } = new List<string>();
    }

    // ---------- Rename a saved payment method ----------

    public sealed class UpdatePaymentMethodNameRequestDto
    {
        public string PaymentMethodId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    // ---------- Set up or replace the account-level default payment method ----------

    public sealed class SetupAccountPaymentMethodRequestDto
    {
    }

    // ---------- Checking if creating a new workspace needs billing setup first ----------

    public sealed class GetWorkspaceCreationRequirementsRequestDto
    {
    }

    public sealed class GetWorkspaceCreationRequirementsResponseDto
    {
        public bool FreeTrialAvailable { get; set; }
        /// <summary>
        /// Free trial credit is given in dollars as a decimal, unlike the cents fields above.
        /// </summary>
        public decimal FreeTrialCreditDollars { get; set; }
        public bool RequiresPaymentMethod { get; set; }
        public bool HasSavedPaymentMethod { get; set; }
        /// <summary>
        /// SavedPaymentMethod is null when HasSavedPaymentMethod is false.
        /// </summary>
        public PaymentMethodSummaryDto? SavedPaymentMethod { get; set; }
        /// <summary>All saved payment methods usable for a new workspace; first is the account default.</summary>
        public List<PaymentMethodSummaryDto> SavedPaymentMethods { get; set; } = new List<PaymentMethodSummaryDto>();
    }

    // ---------- Set up or replace the default payment method for a new workspace ----------

    public sealed class SetupWorkspaceCreationPaymentMethodRequestDto
    {
    }
}
