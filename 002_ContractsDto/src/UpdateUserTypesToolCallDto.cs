using Contracts.Dto.CoreContext;

namespace Contracts.Dto
{
    /// <summary>
    /// Update-specific DTO for tool argument payloads.
    /// </summary>
    public class UpdateUserTypesToolCallDto
    {
        /// <summary>
        /// Entries to add or replace, plus the keys to remove.
        /// </summary>
        public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
        public List<string> RemoveKeys { get; set; } = new();
    }
}
