// Stand-in for the maker's data library (TorroZo.Restme), which can't be had: the provider
// types that the hosting library registers, with no members of their own.
namespace TorroZo.Restme.Abstractions;

/// <summary>A cache provider.</summary>
public interface ICacheProvider
{
}

/// <summary>A message queue provider.</summary>
public interface IQueueProvider
{
}

/// <summary>A file storage provider.</summary>
public interface IStorageProvider
{
}

/// <summary>Cache provider on the Redis server that the connection string names.</summary>
public sealed record RedisCacheProvider(string Configuration) : ICacheProvider;

/// <summary>In-process message queue provider for the queue setting.</summary>
public sealed record MemoryQueueProvider(string Setting) : IQueueProvider;

/// <summary>File storage provider for the storage setting.</summary>
public sealed record FileStorageProvider(string Setting) : IStorageProvider;

/// <summary>
/// One provider setting of an application (cache, queue or storage) and the provider it describes.
/// </summary>
public sealed class ProviderConfig(object? provider)
{
    /// <summary>The provider the setting describes, or null when it describes none of type T.</summary>
    public T? GetProvider<T>() where T : class => provider as T;
}
