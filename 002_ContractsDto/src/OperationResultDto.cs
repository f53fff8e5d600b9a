/*
 * A generic success flag with an optional message, built through two factory helpers.
 */
namespace Contracts.Dto;

public class OperationResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }

    public static OperationResultDto SuccessResult(string? message = null) => new() { Success = true, Message = message };

    /// <summary>
    /// Unlike SuccessResult, this factory gives the message argument no default.
    /// </summary>
    public static OperationResultDto Failure(string? message) => new() { Success = false, Message = message };
}
