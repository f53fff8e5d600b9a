/*
 * Sets one workspace's auto-recharge switch, plus its threshold and target as integers.
 */
namespace Contracts.Dto;


public class UpdateAutoRechargeSettingsRequestDto
{
    public Guid WorkspaceId { get; set; }
    public bool RechargeEnabled { get; set; }
    public int RechargeThreshold { get; set; }
    public int RechargeUpTo { get; set; }
}
