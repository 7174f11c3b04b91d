using Melnolio.Common.Infrastructure.Sagas.Models;

namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Forward step of a saga
/// </summary>
public interface ISagaStep<TPayload>
{
    /// <summary>
    /// Executes the step
    /// </summary>
    Task<SagaStepResult> Execute(SagaContext context, TPayload payload, CancellationToken cancellationToken);
}
