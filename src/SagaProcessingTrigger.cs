namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Wakes the background worker on NOTIFY 'saga_pending'. A notification that comes while nobody
/// waits is kept, so the next wait returns at once; several such notifications wake it once.
/// </summary>
internal sealed class SagaProcessingTrigger : ISagaProcessingTrigger
{
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly Lock _lock = new();

    public Task OnSagaPending(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_signal.CurrentCount == 0)
            {
                _signal.Release();
            }
        }

        return Task.CompletedTask;
    }

    public Task<bool> WaitForTrigger(TimeSpan timeout, CancellationToken cancellationToken = default) =>
        _signal.WaitAsync(timeout, cancellationToken);
}
