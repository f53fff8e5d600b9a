using Contracts.Domain.Enums;

namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for updating a system context config value.
    /// </summary>
    public class UpdateConfigRequestDto
    {
        /// <summary>
        /// Gets or sets the name of the configuration.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the value to set on the config.
        /// </summary>
        public string? Value { get; set; }
        /// <summary>
        /// Gets or sets the description to set on the config.
        /// </summary>
        public string? Description { get; set; }
        /// <summary>
        /// Gets or sets the config type.
        /// </summary>
        public ConfigType Type { get; set; }
        /// <summary>
        /// Gets or sets whether the config is secret.
        /// </summary>
        public bool IsSecret { get; set; }
        /// <summary>
        /// Gets or sets the project id.
        /// </summary>
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Gets or sets the optional task id.
        /// </summary>
        public Guid? TaskId { get; set; }
        /// <summary>
        /// Gets or sets the diff operation.
        /// </summary>
        public ConfigDiffOperation Operation { get; set; }
    }
}
