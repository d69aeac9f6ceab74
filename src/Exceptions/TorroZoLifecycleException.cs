using System;
using System.Runtime.Serialization;

namespace TorroZo.Common.Hosting.Exceptions;

/// <summary>
/// Lifecycle-related exception for issues during startup/shutdown phases
/// </summary>
[Serializable]
public class TorroZoLifecycleException : TorroZoException
{
    /// <summary>
    /// Initializes a new instance of TorroZoLifecycleException
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="innerException">Inner exception that caused this exception</param>
    /// <param name="phaseName">Lifecycle phase that failed</param>
    /// <param name="stage">Lifecycle stage</param>
    public TorroZoLifecycleException(string message, Exception? innerException, 
        string phaseName, LifecycleStage stage = LifecycleStage.Startup)
        : base(message, innerException, "LIFECYCLE_ERROR", new { PhaseName = phaseName, Stage = stage.ToString() })
    {
        // The phase and stage are also passed to the base as an anonymous details object. The
        // stage is stored there as a string, while the Stage property keeps the enum.
        PhaseName = phaseName;
        Stage = stage;
    }

    /// <summary>
    /// Initializes a new instance from serialization
    /// </summary>
    protected TorroZoLifecycleException(SerializationInfo info, StreamingContext context) 
        : base(info, context)
    {
        // A missing phase reads as "Unknown". Stage has no fallback, because GetInt32 throws if
        // the entry is absent.
        PhaseName = info.GetString(nameof(PhaseName)) ?? "Unknown";
        // The stage is stored as its integer value. Reordering or renumbering LifecycleStage
        // changes how older serialized data is read.
        Stage = (LifecycleStage)info.GetInt32(nameof(Stage));
    }

    /// <summary>
    /// Implements ISerializable
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(PhaseName), PhaseName);
        // Written as an int to match the GetInt32 read in the serialization constructor.
        info.AddValue(nameof(Stage), (int)Stage);
    }

    /// <summary>
    /// Lifecycle phase that failed
    /// </summary>
    public string PhaseName { get; }

    /// <summary>
    /// Lifecycle stage when the error occurred
    /// </summary>
    public LifecycleStage Stage { get; }
}
