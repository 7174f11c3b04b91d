/*
 * Counts the long-valued measurements recorded on the host's telemetry meter during one processing
 * pass over four sagas with different outcomes.
 */
using System.Diagnostics.Metrics;
using static Melnolio.Common.Infrastructure.Sagas.Models.SagaStepExecutionResult;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

public sealed class MetricsTests
{
    [Fact]
    public async Task Processed_failed_retried_and_ttl_expired_sagas_count_on_the_provider_meter()
    {
        await using var host = await SagaTestHost.Create();
        var counts = new Dictionary<string, long>();
        using var listener = new MeterListener();
        listener.InstrumentPublished = (instrument, l) =>
        {
            // Comparing the meter instance keeps measurements from other hosts out of these
            // counts.
            if (instrument.Meter == host.Telemetry.Meter)
            {
                l.EnableMeasurementEvents(instrument);
            }
        };
        listener.SetMeasurementEventCallback<long>((instrument, value, _, _) =>
        {
            // Measurement callbacks may come from any thread, so the dictionary is updated under a
            // lock.
            lock (counts)
            {
                counts[instrument.Name] = counts.GetValueOrDefault(instrument.Name) + value;
            }
        });
        listener.Start();
        host.Script.Steps["Done"] = (_, _) => Script.Step(Success);
        // A retry an hour ahead counts once as retried and is not due again in this pass.
        host.Script.Steps["Again"] = (_, _) => Script.Step(Retry, retryAt: DateTimeOffset.UtcNow.AddHours(1));
        await host.Enqueue("Done", new TestPayload(1));
        await host.Enqueue("Again", new TestPayload(2));
        // No step named Missing is scripted, so this saga fails.
        await host.Enqueue("Missing", new TestPayload(3));
        await host.Enqueue("Done", new TestPayload(4), ttl: TimeSpan.FromMilliseconds(1));
        // The 1 ms TTL has passed after the delay, so the fourth saga expires instead of running;
        // together with the missing step, that makes failed total 2.
        await Task.Delay(20);

        await host.Process();

        Assert.Equal(1, counts["sagas_processed_total"]);
        Assert.Equal(1, counts["sagas_retried_total"]);
        Assert.Equal(2, counts["sagas_failed_total"]);
        Assert.Equal(1, counts["sagas_ttl_expired_total"]);
    }
}
