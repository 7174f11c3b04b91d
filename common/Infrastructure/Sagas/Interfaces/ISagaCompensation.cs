using Melnolio.Common.Infrastructure.Sagas.Models;

namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Undo action of a saga step
/// </summary>
public interface ISagaCompensation<TPayload>
{
    /// <summary>
    /// Compensates the step
    /// </summary>
    Task<CompensationResult> Compensate(SagaContext context, TPayload payload, CancellationToken cancellationToken);
}
