using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;

namespace TorroZo.Common.Hosting.ModelTransformation;

/// <summary>
/// Service that automatically discovers and registers model transformers
/// </summary>
public interface ITransformerDiscoveryService
{
    /// <summary>
    /// Discovers and registers all model transformers in the application
    /// </summary>
    /// <param name="transformationService">The transformation service to register transformers with</param>
    /// <param name="options">Discovery options</param>
    /// <returns>Task representing the async operation</returns>
    Task DiscoverAndRegisterTransformersAsync(IModelTransformationService transformationService, TransformerDiscoveryOptions? options = null);
    
    /// <summary>
    /// Discovers transformer types without registering them
    /// </summary>
    /// <param name="options">Discovery options</param>
    /// <returns>List of discovered transformer types</returns>
    Task<IEnumerable<Type>> DiscoverTransformerTypesAsync(TransformerDiscoveryOptions? options = null);
}
