/*
 * One environment in the switch view: its name, two test-role flags, an optional web address and
 * the time its running work began.
 */
namespace Contracts.Dto
{
    public class SwitchedEnvironmentDto
    {
        public string Name { get; set; } = string.Empty;
        public bool IsTest { get; set; }
        public bool IsMainTest { get; set; }
        public string? WebAddress { get; set; }
        public DateTime? RunningWorkFromUtc { get; set; }
    }
}
