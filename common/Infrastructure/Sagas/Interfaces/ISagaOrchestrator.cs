namespace Melnolio.Common.Infrastructure.Sagas.Interfaces;

/// <summary>
/// Gives the steps and compensations of an orchestrated saga with payload <typeparamref name="TPayload"/>
/// </summary>
public interface ISagaOrchestrator<TPayload>
{
    /// <summary>
    /// Step of that name, or null when there is none
    /// </summary>
    ISagaStep<TPayload>? GetStep(string stepName);

    /// <summary>
    /// Compensation of the step of that name, or null when there is none
    /// </summary>
    ISagaCompensation<TPayload>? GetCompensation(string stepName);
}
