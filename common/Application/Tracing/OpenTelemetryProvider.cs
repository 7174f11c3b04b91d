using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Melnolio.Common.Application.Tracing;

/// <summary>
/// An activity source and a meter under one service name
/// </summary>
public sealed class OpenTelemetryProvider(string serviceName) : IOpenTelemetryProvider, IDisposable
{
    private readonly ActivitySource _activitySource = new(serviceName);

    /// <inheritdoc />
    public Meter Meter { get; } = new(serviceName);

    /// <inheritdoc />
    public Activity StartActivity(string name) => StartActivity(name, ActivityKind.Internal);

    /// <inheritdoc />
    public Activity StartActivity(string name, ActivityKind kind) =>
        // With no listener on the source there is no sampled activity: a plain one is started instead
        _activitySource.StartActivity(name, kind) ?? new Activity(name).Start();

    /// <inheritdoc />
    public void Dispose()
    {
        _activitySource.Dispose();
        Meter.Dispose();
    }
}
