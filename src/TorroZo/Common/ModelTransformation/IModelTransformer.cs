namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// A model transformer that the transformer discovery finds and registers.
/// </summary>
public interface IModelTransformer
{
}
