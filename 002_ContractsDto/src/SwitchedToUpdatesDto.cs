/*
 * Describes a project's switch-to-updates state: whether and when it switched, what the caller may
 * do, an optional test database task reference, and lists of environments and updates.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto
{
    /// <summary>
    /// One update entry, given by name, number, kind and number of tasks.
    /// </summary>
    public class SwitchedUpdateDto
    {
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public MigrationUpdateKind Kind { get; set; }
        public int TaskCount { get; set; }
    }

    public class SwitchedToUpdatesDto
    {
        public Guid ProjectId { get; set; }
        public bool Switched { get; set; }
        public DateTime? SwitchedAtUtc { get; set; }
        public bool CallerIsOwner { get; set; }
        public bool CanChangeRoles { get; set; }
        public string? TestDatabaseTaskName { get; set; }
        public int? TestDatabaseUpdateNumber { get; set; }
        public bool BuildItForMe { get; set; }
        public List<SwitchedEnvironmentDto> Environments { get; set; } = new List<SwitchedEnvironmentDto>();
        public List<SwitchedUpdateDto> Updates { get; set; } = new List<SwitchedUpdateDto>();
    }
}
