/*
 * Result shape with a success flag, an optional error message and an untyped configuration
 * payload.
 */
using Newtonsoft.Json;

namespace TorroZo.Services.Configuration;

public class KortexConfigurationResponse
{
  public bool Success { get; set; }
  public string? ErrorMessage { get; set; }
  public object? Configuration { get; set; }
}
