namespace TorroZo.Common.Infrastructure;

/// <summary>
/// Marks an options type that the automatic DI registration picks up.
/// </summary>
public interface IOEliteOptions
{
}
