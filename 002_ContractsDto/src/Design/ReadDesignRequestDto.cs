/*
 * Asks to read a project's design; Path is optional and may be null.
 */
using System;

namespace Contracts.Dto.Design;

public class ReadDesignRequestDto
{
    public Guid ProjectId { get; set; }

    public string? Path { get; set; }
}
