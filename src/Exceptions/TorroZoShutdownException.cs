using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroZo.Common.Hosting.Exceptions;

/// <summary>
/// Shutdown-related exception for issues during application termination
/// </summary>
[Serializable]
public class TorroZoShutdownException : TorroZoLifecycleException
{
    /// <summary>
    /// Initializes a new instance of TorroZoShutdownException
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="failedProcesses">Processes that failed to shutdown</param>
    /// <param name="innerException">Inner exception that caused this exception</param>
    public TorroZoShutdownException(string message, List<string> failedProcesses, Exception? innerException = null)
        : base(message, innerException, "Shutdown", LifecycleStage.Shutdown)
    {
        // A null list becomes an empty list, so FailedProcesses is never null. A non-null list is
        // stored as given, not copied, so the caller's later changes show through.
        FailedProcesses = failedProcesses ?? new List<string>();
    }

    /// <summary>
    /// Initializes a new instance from serialization
    /// </summary>
    protected TorroZoShutdownException(SerializationInfo info, StreamingContext context) 
        : base(info, context)
    {
        // A missing or null entry deserializes as an empty list.
        FailedProcesses = (List<string>?)info.GetValue(nameof(FailedProcesses), typeof(List<string>)) ?? new List<string>();
    }

    /// <summary>
    /// Implements ISerializable
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        // The list object itself is serialized, so its element type must stay serializable.
        info.AddValue(nameof(FailedProcesses), FailedProcesses);
    }

    /// <summary>
    /// List of processes that failed during shutdown
    /// </summary>
    public List<string> FailedProcesses { get; }
}
