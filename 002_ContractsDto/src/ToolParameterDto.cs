/*
 * Wire form of a tool parameter. Going to the DTO, enum-typed values are turned into their
 * member-name strings; going back, Value is copied as it is.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto;

public class ToolParameterDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public object? Value { get; set; }
    public bool IsRequired { get; set; } = true;

    public ToolParameterDto()
    {
    }

    public ToolParameterDto(ToolParameter toolParameter)
    {
        this.Name = toolParameter.Name;
        this.Description = toolParameter.Description;
        // Example: if Type is an enum and Value is the integer 2, Enum.ToObject gives the member
        // with value 2 and ToString gives its name. If no member has that value, the result is
        // "2".
        if (toolParameter.Type != null && toolParameter.Type.IsEnum && toolParameter.Value != null)
        {
            try
            {
                object enumValue = toolParameter.Value.GetType().IsEnum
                    ? toolParameter.Value
                    : Enum.ToObject(toolParameter.Type, toolParameter.Value);
                this.Value = enumValue?.ToString() ?? string.Empty;
            }
            catch
            {
                this.Value = toolParameter.Value;
            }
        }
        else
        {
            this.Value = toolParameter.Value;
        }
        this.IsRequired = toolParameter.IsRequired;
    }

    public ToolParameter ToToolParameter()
    {
        return new ToolParameter
        {
            Name = this.Name,
            Description = this.Description,
            Value = this.Value,
            IsRequired = this.IsRequired
        };
    }
}
