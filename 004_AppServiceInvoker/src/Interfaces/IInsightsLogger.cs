/*
 * Contract for asynchronously recording one invocation log entry.
 */
using System.Threading.Tasks;
using Contracts.Dto;

namespace App.ServiceInvoker.Interfaces;

public interface IInsightsLogger
{
    Task LogInvocation(LogInvocationRequestDto request);
}
