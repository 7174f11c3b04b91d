using System.Text.Json;

namespace Melnolio.Common.Interfaces.Providers;

/// <summary>
/// Web defaults: camelCase names, case-insensitive reads
/// </summary>
public sealed class JsonSerializerOptionsProvider : IJsonSerializerOptionsProvider
{
    /// <inheritdoc />
    public JsonSerializerOptions JsonSerializerOptions { get; } = new(JsonSerializerDefaults.Web);
}
