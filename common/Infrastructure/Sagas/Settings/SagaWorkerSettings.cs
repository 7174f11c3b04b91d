namespace Melnolio.Common.Infrastructure.Sagas.Settings;

/// <summary>
/// Settings of the saga worker, bound from the "SagaWorker" section
/// </summary>
public sealed class SagaWorkerSettings
{
    /// <summary>
    /// Id of this node, written to the step history
    /// </summary>
    public string NodeId { get; set; } = Environment.MachineName;

    /// <summary>
    /// Sagas taken in one pass
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Age after which a node's lock no longer holds
    /// </summary>
    public int LockTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Wait after a pass that found no saga
    /// </summary>
    public TimeSpan DelayBetweenBatches { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Deadline of one step; null — no deadline
    /// </summary>
    public int? StepTimeoutSeconds { get; set; }

    /// <summary>
    /// Attempts of a step or compensation before it gives up
    /// </summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>
    /// Delays between retries
    /// </summary>
    public BackoffSettings BackoffSettings { get; set; } = new();

    /// <summary>
    /// Wake the worker on NOTIFY saga_pending
    /// </summary>
    public bool EnableNotifications { get; set; } = true;

    /// <summary>
    /// Longest wait for a notification before a pass runs anyway
    /// </summary>
    public TimeSpan FallbackPollingInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Polling delay without notifications, and the pause after a failed pass
    /// </summary>
    public TimeSpan DelayBeforeProcessing { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Interval of the TTL sweep; null turns it off
    /// </summary>
    public TimeSpan? TtlSweepInterval { get; set; } = TimeSpan.FromMinutes(5);
}
