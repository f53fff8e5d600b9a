/*
 * Summarizes one subsystem: its state, the last event text and how many times it restarted.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.BuildAndRun;

public class SubsystemSummaryDto
{
    public SubsystemState State { get; set; }
    public string? LastEvent { get; set; }
    public int RestartCount { get; set; }
}
