namespace Melnolio.Common.Infrastructure.Sagas.Settings;

/// <summary>
/// Exponential delays between retries
/// </summary>
public sealed class BackoffSettings
{
    /// <summary>
    /// Delay after the first attempt
    /// </summary>
    public TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Growth of the delay with each attempt
    /// </summary>
    public double Multiplier { get; set; } = 2;

    /// <summary>
    /// Longest delay
    /// </summary>
    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Time of the next try after <paramref name="attempts"/> attempts: InitialDelay × Multiplier^(attempts − 1), at most MaxDelay
    /// </summary>
    public DateTimeOffset CalculateNextRetry(int attempts)
    {
        var delayMs = InitialDelay.TotalMilliseconds * Math.Pow(Multiplier, Math.Max(attempts - 1, 0));
        return DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(Math.Min(delayMs, MaxDelay.TotalMilliseconds));
    }
}
