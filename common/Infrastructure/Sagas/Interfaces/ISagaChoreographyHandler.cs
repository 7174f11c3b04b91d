using Melnolio.Common.Infrastructure.Sagas.Models;

namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Handles one step of a choreography saga
/// </summary>
public interface ISagaChoreographyHandler<TPayload>
{
    /// <summary>
    /// Saga type the handler serves
    /// </summary>
    string SagaType { get; }

    /// <summary>
    /// Step the handler serves
    /// </summary>
    string StepName { get; }

    /// <summary>
    /// Executes the step
    /// </summary>
    Task<SagaStepResult> Handle(SagaContext context, TPayload payload, CancellationToken cancellationToken);

    /// <summary>
    /// Compensates the step
    /// </summary>
    Task<CompensationResult> Compensate(SagaContext context, TPayload payload, CancellationToken cancellationToken);
}
