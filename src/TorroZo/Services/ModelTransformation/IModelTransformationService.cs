using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

/// <summary>
/// Holds the application's model transformers.
/// </summary>
public interface IModelTransformationService
{
    /// <summary>
    /// Registers a transformer; a later one of the same type replaces the earlier.
    /// </summary>
    void RegisterTransformer(IModelTransformer transformer);
}
