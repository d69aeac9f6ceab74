namespace TorroZo.Common.Hosting.Bootstrap;

/// <summary>
/// A startup step that InitOeApp runs through the BootstrapOrchestrator.
/// </summary>
public interface IBootstrapProvider
{
    /// <summary>Settings file of the provider, under the configs folder.</summary>
    string ConfigurationFileName { get; }

    /// <summary>Providers run by ascending priority.</summary>
    int Priority { get; }

    /// <summary>Whether the provider runs at this start.</summary>
    Task<bool> ShouldInitializeAsync();

    /// <summary>Runs the provider.</summary>
    Task InitializeAsync();
}

/// <summary>
/// What GetBootstrapProviders tells of one provider.
/// </summary>
public record BootstrapProviderInfo(string Name, int Priority, string ConfigurationFileName);
