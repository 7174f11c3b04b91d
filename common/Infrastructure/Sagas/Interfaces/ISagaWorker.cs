namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Runs the sagas that are due
/// </summary>
public interface ISagaWorker
{
    /// <summary>
    /// Runs one pass over a batch of due sagas
    /// </summary>
    Task Process(CancellationToken cancellationToken);

    /// <summary>
    /// Dead-letters the sagas past their TTL and returns their count
    /// </summary>
    Task<int> ReapExpiredSagas(CancellationToken cancellationToken);
}
