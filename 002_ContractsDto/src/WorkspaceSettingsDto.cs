using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Billing and membership view of one workspace, with amounts carried as strings or cents rather
/// than floating point.
/// </summary>
public class WorkspaceSettingsDto
{
    public Guid WorkspaceId { get; set; }
    public string WorkspaceName { get; set; } = string.Empty;
    public List<UserWithRoleDto> Owners { get; set; } = new();
    public List<UserWithRoleDto> Members { get; set; } = new();
    public List<InvitationDto> Invitations { get; set; } = new();
    public bool InviteEnabled { get; set; } = true;
    /// <summary>Workspace balance as a decimal string (e.g. "0", "20.50").</summary>
    public string? CurrentBalance { get; set; }
    /// <summary>Maximum credits the recharge can bring the balance up to (e.g. "200").</summary>
    public string? RechargeUpTo { get; set; }
    /// <summary>Effective recharge-enabled state: explicit override if set, otherwise default to enabled when a payment method is on file.</summary>
    public bool RechargeEnabled { get; set; }
    /// <summary>The saved payment method (brand, last4, expiry) or null when no card is on file.</summary>
    public PaymentMethodSummaryDto? PaymentMethod { get; set; }
    /// <summary>True when the workspace has buildable credit (live balance > $0, not paywall).</summary>
    public bool HasPositiveBalance { get; set; }
    /// <summary>True when the positive balance is the one-time free trial.</summary>
    public bool IsFreeTrialBalance { get; set; }
    /// <summary>The user who holds the workspace's saved card, when known.</summary>
    public Guid? PaymentMethodOwnerUserId { get; set; }
    /// <summary>Resolved name for <see cref="PaymentMethodOwnerUserId"/>.</summary>
    public string? PaymentMethodOwnerName { get; set; }

    /// <summary>Projects in this workspace that count toward today's monthly hosting (includes the cost-line project).</summary>
    public int EnvironmentCount { get; set; }

    /// <summary>Cent-accurate monthly hosting for today's active environments (the same amount the billing thread charges). Null when none are active.</summary>
    public long? MonthlyHostingCents { get; set; }

    /// <summary>
    /// Decimal string like CurrentBalance; defaults to "0" when the sender leaves it out.
    /// </summary>
    public string RechargeThreshold { get; set; } = "0";

    /// <summary>
    /// Computed from both lists and tolerates either being null, so a payload that sets Owners to
    /// null still counts Members, e.g. 2 owners and 3 members give 5.
    /// </summary>
    public int UserCount => (Owners?.Count ?? 0) + (Members?.Count ?? 0);
}

public class UserWithRoleDto
{
    /// <summary>
    /// May be null, so readers must check it before using name or id.
    /// </summary>
    public UserDto? User { get; set; }
    public WorkspaceRole Role { get; set; }
}
