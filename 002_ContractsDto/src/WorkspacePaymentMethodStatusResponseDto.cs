/*
 * Reports whether one workspace has a valid payment method, along with a success flag and message.
 */
namespace Contracts.Dto
{
    public class WorkspacePaymentMethodStatusResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public Guid WorkspaceId { get; set; }
        public bool HasValidPaymentMethod { get; set; }
    }
}
