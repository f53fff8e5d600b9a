/*
 * Outcome of a PDF conversion: a success flag, the PDF bytes and, where set, the step that failed.
 */
namespace Contracts.Domain.Logic;

public sealed class PdfConversionResult
{
    public bool Success { get; init; }
    public byte[]? PdfBytes { get; init; }
    public string? FailureStep { get; init; }
}
