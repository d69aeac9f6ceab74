using System.Runtime.Serialization;

namespace TorroZo.Common.Hosting.Exceptions;

/// <summary>
/// Base exception of the TorroZo hosting library, with an error code and details.
/// </summary>
[Serializable]
public class TorroZoException : Exception
{
    /// <summary>
    /// Initializes a new instance of TorroZoException
    /// </summary>
    public TorroZoException(string message, Exception? innerException, string errorCode, object? details = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        Details = details;
    }

    /// <summary>
    /// Initializes a new instance from serialization; Details are not serialized.
    /// </summary>
    protected TorroZoException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
        ErrorCode = info.GetString(nameof(ErrorCode)) ?? "Unknown";
    }

    /// <summary>
    /// Error code of the failure
    /// </summary>
    public string ErrorCode { get; }

    /// <summary>
    /// Details of the failure
    /// </summary>
    public object? Details { get; }

    /// <summary>
    /// Implements ISerializable
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(ErrorCode), ErrorCode);
    }
}
