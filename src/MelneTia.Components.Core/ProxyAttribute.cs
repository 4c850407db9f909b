using System;

namespace MelneTia.Components.Core
{
    /// <summary>
    /// Marks a virtual driver method that the driver's proxy runs on the driver's <see cref="InvokeQueueThread"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true)]
    public sealed class ProxyAttribute : Attribute
    {
    }
}
