using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Melnolio.Common.Application.Tracing;

/// <summary>
/// The service's activity source and meter
/// </summary>
public interface IOpenTelemetryProvider
{
    /// <summary>
    /// The service's meter
    /// </summary>
    Meter Meter { get; }

    /// <summary>
    /// Starts an internal activity; never null
    /// </summary>
    Activity StartActivity(string name);

    /// <summary>
    /// Starts an activity of the kind; never null
    /// </summary>
    Activity StartActivity(string name, ActivityKind kind);
}
