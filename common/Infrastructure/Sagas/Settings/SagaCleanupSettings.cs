namespace Melnolio.Common.Infrastructure.Sagas.Settings;

/// <summary>
/// Settings of the cleanup of finished sagas, bound from the "SagaCleanup" section
/// </summary>
public sealed class SagaCleanupSettings
{
    /// <summary>
    /// Runs are skipped while false
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Interval between runs
    /// </summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Age after which a finished saga is deleted
    /// </summary>
    public TimeSpan MaxAge { get; set; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Sagas deleted in one run at most
    /// </summary>
    public int BatchSize { get; set; } = 1000;
}
