namespace Contracts.Dto
{
    /// <summary>
    /// Result of a switch-to-updates operation.
    /// </summary>
    public class SwitchToUpdatesResultDto
    {
        /// <summary>
        /// TryAgainLater means the switch did not happen and may be retried.
        /// </summary>
        public bool Switched { get; set; }
        public bool TryAgainLater { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
