namespace App.ServiceInvoker.Interfaces;

/// <summary>
/// Marker for manager classes that an invoker may expose.
/// </summary>
public interface IManagerService
{
}
