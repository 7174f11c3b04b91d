using System.Text.Json;

namespace Melnolio.Common.Interfaces.Providers;

/// <summary>
/// The service's JSON options
/// </summary>
public interface IJsonSerializerOptionsProvider
{
    /// <summary>
    /// Options for every serialization of the service
    /// </summary>
    JsonSerializerOptions JsonSerializerOptions { get; }
}
