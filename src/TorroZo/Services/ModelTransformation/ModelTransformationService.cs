using System.Collections.Concurrent;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

/// <summary>
/// Keeps one transformer per type; registered by the automatic DI registration as a singleton.
/// </summary>
public class ModelTransformationService : IModelTransformationService, ISingletonService, IOEliteService
{
    private readonly ConcurrentDictionary<Type, IModelTransformer> _transformers = new();

    /// <inheritdoc />
    public void RegisterTransformer(IModelTransformer transformer)
    {
        _transformers[transformer.GetType()] = transformer;
    }
}
