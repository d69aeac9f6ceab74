using System;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Marks an application class with the specific OeAppType it represents
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class OeAppTypeAttribute : Attribute
{
  /// <summary>
  /// Read back by reflection to tell which application type a class stands for; only classes can
  /// carry it.
  /// </summary>
  public OeAppType AppType { get; }
  
  public OeAppTypeAttribute(OeAppType appType)
  {
    AppType = appType;
  }
}
