using System.ComponentModel.DataAnnotations.Schema;

namespace Melnolio.Common.Primitives.Traces;

/// <summary>
/// Trace of the request that created a record. Stored as columns of the owning table
/// </summary>
[ComplexType]
public sealed class RequestTraceModel
{
    /// <summary>
    /// W3C trace id
    /// </summary>
    public string? TraceId { get; init; }

    /// <summary>
    /// W3C span id
    /// </summary>
    public string? SpanId { get; init; }
}
