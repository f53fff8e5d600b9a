using System;
using App.ServiceInvoker.Interfaces;

namespace App.ServiceInvoker.Attributes;

/// <summary>
/// Asks the hosting application not to record a method's invocations to its invocation-logging
/// endpoint.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class SkipInvocationLoggingAttribute : Attribute;
