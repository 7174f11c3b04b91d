/*
 * Drives stored sagas through their forward steps and compensations, one fetched batch per call,
 * keeping all progress in the saga outbox rows plus per-step progress and history rows. Each
 * fetched saga first gets TTL and step-deadline checks and is then routed by status: Pending is
 * moved to Processing and run, Processing runs its current step, and Compensating runs that step's
 * compensation. The code to run is found at run time by reflection, either an orchestrator
 * registered for the payload type or a choreography handler matching saga type and step name. The
 * step's result decides whether the saga advances, completes, retries, compensates or is
 * dead-lettered. Saga row writes are conditional updates keyed on id that refuse rows already
 * dead-lettered and report whether a row changed, and the result handlers stop without counting or
 * notifying when nothing changed. ReapExpiredSagas separately dead-letters active sagas whose TTL
 * has passed and which are unlocked or whose lock has gone stale.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melnolio.Common.Application.Tracing;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Repositories;
using Melnolio.Common.Infrastructure.Sagas.Settings;
using Melnolio.Common.Interfaces.Providers;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Воркер для обработки Saga State Machine
/// </summary>
internal sealed partial class SagaWorker : ISagaWorker
{
    /// <summary>
    /// Shared error text for TTL expiry. Both the bulk reaper and the per-saga TTL check in
    /// ProcessSaga write it, so every TTL dead-letter carries the same message.
    /// </summary>
    internal const string TtlExpiredErrorMessage = "Saga TTL expired";

    private readonly ISagaOutboxEntityRepository _repository;
    private readonly ISagaStepHistoryRepository _stepHistoryRepository;
    private readonly ISagaStepProgressRepository _stepProgressRepository;
    private readonly INotifySagaPendingService _notifySagaPending;
    /// <summary>
    /// Used on each run to resolve orchestrators and choreography handlers for the payload type of
    /// the saga being processed, not once at construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SagaWorker> _logger;
    private readonly IOpenTelemetryProvider _openTelemetryProvider;
    /// <summary>
    /// Read through CurrentValue inside each operation, so changes to batch size, timeouts, attempt
    /// limits, backoff or notifications take effect from the next call without rebuilding the
    /// worker.
    /// </summary>
    private readonly IOptionsMonitor<SagaWorkerSettings> _settings;
    private readonly IJsonSerializerOptionsProvider _jsonSerializerOptionsProvider;
    private readonly SagaMetrics _metrics;

    public SagaWorker(
        ISagaOutboxEntityRepository repository,
        ISagaStepHistoryRepository stepHistoryRepository,
        ISagaStepProgressRepository stepProgressRepository,
        INotifySagaPendingService notifySagaPending,
        IServiceProvider serviceProvider,
        ILogger<SagaWorker> logger,
        IOpenTelemetryProvider openTelemetryProvider,
        IOptionsMonitor<SagaWorkerSettings> settings,
        IJsonSerializerOptionsProvider jsonSerializerOptionsProvider,
        SagaMetrics metrics)
    {
        _repository = repository;
        _stepHistoryRepository = stepHistoryRepository;
        _stepProgressRepository = stepProgressRepository;
        _notifySagaPending = notifySagaPending;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _openTelemetryProvider = openTelemetryProvider;
        _settings = settings;
        _jsonSerializerOptionsProvider = jsonSerializerOptionsProvider;
        _metrics = metrics;
    }

    /// <inheritdoc />
    public async Task Process(CancellationToken cancellationToken)
    {
        // Handles exactly one batch per call. When nothing is due, ProcessBatch waits
        // DelayBetweenBatches itself before returning, so a caller that loops on Process does not
        // spin against an empty table.
        await ProcessBatch(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<int> ReapExpiredSagas(CancellationToken cancellationToken)
    {
        using var activity = _openTelemetryProvider.StartActivity("SagaWorker.ReapExpiredSagas", ActivityKind.Internal);

        var settings = _settings.CurrentValue;
        var now = DateTimeOffset.UtcNow;
        // Rows that are still locked are left alone unless the lock is older than the lock
        // timeout. Example: LockTimeoutSeconds 300 and now 12:00:00 give 11:55:00, so a saga
        // locked at 11:56:00 is skipped and one locked at 11:54:00 is reaped.
        var lockExpiredBefore = now.AddSeconds(-settings.LockTimeoutSeconds);

        // One set-based update dead-letters every matching row without loading it, using the same
        // assignment builder as MoveToDlq. Only Pending, Processing and Compensating rows qualify,
        // so finished or already dead-lettered sagas are untouched, soft-deleted rows are
        // excluded, and a saga with no Ttl never expires here. A Ttl equal to now already counts
        // as expired.
        var expiredCount = await _repository.Update(
            saga => saga.Ttl != null
                && saga.Ttl <= now
                && (saga.Status == SagaStatus.Pending
                    || saga.Status == SagaStatus.Processing
                    || saga.Status == SagaStatus.Compensating)
                && saga.DeletedAt == null
                && (saga.LockedAt == null || saga.LockedAt < lockExpiredBefore),
            DeadLetterAssignments(TtlExpiredErrorMessage, null, now),
            cancellationToken);

        // The returned row count feeds both the TTL counter and the general failure counter,
        // matching how a single MoveToDlq is counted. Nothing is logged or counted when no row
        // matched.
        if (expiredCount > 0)
        {
            _metrics.SagasTtlExpiredTotal.Add(expiredCount);
            _metrics.SagasFailedTotal.Add(expiredCount);
            _logger.LogWarning("У {SagaCount} Saga истёк TTL, отправлены в DLQ", expiredCount);
        }

        return expiredCount;
    }

    private async Task ProcessBatch(CancellationToken cancellationToken)
    {
        using var activity = _openTelemetryProvider.StartActivity("SagaWorker.ProcessBatch", ActivityKind.Internal);
        _logger.LogTrace("Получаем пачку Saga для обработки");

        // One settings snapshot serves the whole call, so the fetch and the empty-batch delay use
        // the same values even if options change meanwhile.
        var settings = _settings.CurrentValue;

        // NodeId, BatchSize and LockTimeoutSeconds are handed to the repository, which returns the
        // sagas this call will work on, at most BatchSize of them.
        var sagas = await _repository.GetSagasForProcessing(
            settings.NodeId,
            settings.BatchSize,
            settings.LockTimeoutSeconds,
            cancellationToken);

        // Checked after the fetch because the query can return after cancellation was requested;
        // the fetched batch is then dropped without touching any saga.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Обработка Saga отменена");
            return;
        }

        if (sagas.Count == 0)
        {
            _logger.LogInformation("Нет Saga для обработки, ждем {DelayBetweenBatches}", settings.DelayBetweenBatches);
            // Cancellation during this wait ends it with an OperationCanceledException that
            // propagates to the caller instead of a quiet return.
            await Task.Delay(settings.DelayBetweenBatches, cancellationToken);
            return;
        }

        _logger.LogTrace("Началась обработка {SagaCount} Saga", sagas.Count);

        // Sagas run one at a time in fetch order. Exceptions from a saga's own processing are
        // handled inside ProcessSaga, so one failing step does not end the loop for the remaining
        // sagas.
        foreach (var saga in sagas)
        {
            // Checked before each saga so no new saga is started after cancellation; sagas already
            // handled in this batch keep whatever state they wrote.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Обработка Saga отменена");
                return;
            }

            await ProcessSaga(saga, cancellationToken);
        }
    }

    private async Task ProcessSaga(SagaOutboxEntity saga, CancellationToken cancellationToken)
    {
        using var activity = _openTelemetryProvider.StartActivity("SagaWorker.ProcessSaga", ActivityKind.Internal);
        // The tags record the saga as fetched; its status and step can change later in this call,
        // but the tags keep the starting values.
        activity.SetTag("SagaId", saga.Id.ToString());
        activity.SetTag("SagaType", saga.SagaType);
        activity.SetTag("CurrentStep", saga.CurrentStep);
        activity.SetTag("Status", saga.Status.ToString());

        try
        {
            // TTL is checked first, so an expired saga is dead-lettered even if its step deadline
            // also passed. The comparison is strict here, so a Ttl exactly equal to now still lets
            // the saga run in this pass.
            if (saga.Ttl.HasValue && saga.Ttl.Value < DateTimeOffset.UtcNow)
            {
                _logger.LogWarning("Saga {SagaId} истек TTL, отправляем в DLQ", saga.Id);
                var moved = await MoveToDlq(
                    saga.Id,
                    TtlExpiredErrorMessage,
                    null,
                    cancellationToken);
                // MoveToDlq returns false when the row was already dead-lettered, for example by
                // the reaper in between, so the TTL counter grows only for the write that actually
                // moved it. The failure counter is raised inside MoveToDlq.
                if (moved)
                    _metrics.SagasTtlExpiredTotal.Add(1);
                return;
            }

            if (saga.StepTimeoutAt.HasValue && saga.StepTimeoutAt.Value < DateTimeOffset.UtcNow)
            {
                // Pending sagas skip the deadline check because StartFirstStep writes them a fresh
                // deadline, or none when no step timeout is configured, before their step runs.
                if (saga.Status != SagaStatus.Compensating && saga.Status != SagaStatus.Pending)
                {
                    _logger.LogWarning("Saga {SagaId} истек timeout шага {Step}, начинаем компенсацию", saga.Id, saga.CurrentStep);

                    // The timed-out attempt is charged to the forward progress row, numbered
                    // Attempts + 1, the same number a normal result for this attempt would have
                    // received.
                    var progress = await EnsureStepProgress(
                        saga.Id,
                        saga.TenantId,
                        saga.CurrentStep,
                        saga.Attempts,
                        isCompensation: false,
                        cancellationToken);

                    // No attempt id exists for a timeout, so a new version-7 Guid becomes the
                    // history id. The start time falls back from StepStartedAt to UpdatedAt to
                    // CreatedAt, and with no duration passed, RecordStepHistory measures from that
                    // start to the write time.
                    await RecordStepHistory(
                        Guid.CreateVersion7(),
                        progress,
                        saga.Attempts + 1,
                        saga.StepStartedAt ?? saga.UpdatedAt ?? saga.CreatedAt,
                        SagaStepHistoryResult.Timeout,
                        "Step timeout exceeded",
                        null,
                        cancellationToken);

                    // The progress row is closed as completed, not failed; the Timeout result on
                    // the history row is what records why the step ended.
                    await MarkStepProgressCompleted(progress, cancellationToken);
                    // This only switches the row to Compensating with attempts reset and the
                    // compensation due now; the compensation itself runs on a later fetch, not in
                    // this call.
                    await StartCompensation(saga, cancellationToken);
                    return;
                }
            }

            // Only these three statuses do work; any other fetched status falls through and the
            // saga is left unchanged.
            if (saga.Status == SagaStatus.Processing)
            {
                await ProcessSagaStep(saga, cancellationToken);
            }
            else if (saga.Status == SagaStatus.Compensating)
            {
                await ProcessCompensation(saga, cancellationToken);
            }
            else if (saga.Status == SagaStatus.Pending)
            {
                // Moves the row from Pending to Processing with a deadline before the step runs.
                // If another writer already dead-lettered or deleted the row, the write changes
                // nothing and the step is not run.
                var first = await StartFirstStep(saga, cancellationToken);
                if (!first)
                    return;

                // The in-memory saga is not refreshed after StartFirstStep, so later checks in
                // this call, such as the deadline test before a retry or the status chosen in
                // HandleSagaError, see the fetched Status and StepTimeoutAt rather than the values
                // just written.
                await ProcessSagaStep(saga, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обработке Saga {SagaId}", saga.Id);
            activity.SetStatus(ActivityStatusCode.Error, "Failed to process saga");
            activity.AddException(ex);

            // Exceptions from the checks, the step itself or the result writes all end up here.
            // HandleSagaError turns them into a scheduled retry, a compensation or a dead-letter
            // move depending on attempt count and step deadline.
            await HandleSagaError(saga, ex, cancellationToken);
        }
    }

    private async Task ProcessSagaStep(
        SagaOutboxEntity saga,
        CancellationToken cancellationToken)
    {
        _logger.LogTrace(
            "Обрабатываем шаг {Step} для Saga {SagaId}",
            saga.CurrentStep,
            saga.Id);

        // The payload type comes from the stored type name. A name that no loaded assembly
        // resolves is treated as permanent: the saga is dead-lettered at once instead of being
        // retried.
        var payloadType = ResolvePayloadType(saga.PayloadTypeName);
        if (payloadType == null)
        {
            _logger.LogError(
                "Не удалось найти тип {PayloadTypeName} для Saga {SagaId}",
                saga.PayloadTypeName,
                saga.Id);
            await MoveToDlq(
                saga.Id,
                $"Payload type {saga.PayloadTypeName} not found",
                null,
                cancellationToken);
            return;
        }

        // Deserializing to the resolved type hands the step a payload of its generic argument
        // type. A JSON null literal yields null and dead-letters the saga below, while malformed
        // JSON throws and goes through ProcessSaga's catch as a retryable error.
        var payload = JsonSerializer.Deserialize(
            saga.Payload,
            payloadType,
            _jsonSerializerOptionsProvider.JsonSerializerOptions);
        if (payload == null)
        {
            _logger.LogError(
                "Не удалось десериализовать payload для Saga {SagaId}",
                saga.Id);
            await MoveToDlq(
                saga.Id,
                "Failed to deserialize payload",
                null,
                cancellationToken);
            return;
        }

        // Progress is looked up by saga and step, so the forward run and the compensation run of
        // the same step share one progress row.
        var progress = await EnsureStepProgress(
            saga.Id,
            saga.TenantId,
            saga.CurrentStep,
            saga.Attempts,
            isCompensation: false,
            cancellationToken);

        // A fresh attempt id for every execution. It is passed to the step inside the context and
        // reused as the id of the history row written for this attempt, so both refer to the same
        // attempt.
        var attemptId = Guid.CreateVersion7();

        // Attempts carries the count before this execution, so a step sees 0 on its first run and
        // 2 on its third.
        var context = new SagaContext
        {
            SagaId = saga.Id,
            SagaStepId = progress.Id,
            SagaStepAttemptId = attemptId,
            SagaType = saga.SagaType,
            CurrentStep = saga.CurrentStep,
            TenantId = saga.TenantId,
            Tracing = saga.Tracing,
            Attempts = saga.Attempts,
            Payload = payload,
        };

        // Both lookups run, but an orchestrator registered for the payload type takes precedence;
        // the matching choreography handler is used only when no orchestrator exists.
        var orchestrator = GetOrchestrator(saga.SagaType, payloadType);
        var choreographyHandler = GetChoreographyHandler(saga.SagaType, saga.CurrentStep, payloadType);

        if (orchestrator != null)
        {
            await ProcessOrchestrationStep(saga, context, orchestrator, payload, progress, cancellationToken);
        }
        else if (choreographyHandler != null)
        {
            await ProcessChoreographyStep(saga, context, choreographyHandler, payload, progress, cancellationToken);
        }
        else
        {
            _logger.LogError(
                "Не найден orchestrator или choreography handler для Saga {SagaType}, шаг {Step}",
                saga.SagaType,
                saga.CurrentStep);
            // Having no code to run is treated as permanent, so the saga is dead-lettered instead
            // of retried.
            await MoveToDlq(
                saga.Id,
                $"No orchestrator or handler found for saga type {saga.SagaType}, step {saga.CurrentStep}",
                null,
                cancellationToken);
        }
    }

    private async Task ProcessOrchestrationStep(
        SagaOutboxEntity saga,
        SagaContext context,
        object orchestrator,
        object payload,
        SagaStepProgressEntity progress,
        CancellationToken cancellationToken)
    {
        // The interfaces are closed over the payload's runtime type so their generic GetStep and
        // Execute members can be called on an object whose static type is unknown here.
        var orchestratorType = typeof(ISagaOrchestrator<>).MakeGenericType(payload.GetType());
        var getStepMethod = orchestratorType.GetMethod("GetStep");
        // GetStep is called with the stored step name; a null result means the orchestrator has no
        // such step, which dead-letters the saga below.
        var step = getStepMethod!.Invoke(orchestrator, [saga.CurrentStep]);

        if (step == null)
        {
            _logger.LogError(
                "Шаг {Step} не найден в orchestrator для Saga {SagaId}",
                saga.CurrentStep,
                saga.Id);
            await MoveToDlq(
                saga.Id,
                $"Step {saga.CurrentStep} not found in orchestrator",
                null,
                cancellationToken);
            return;
        }

        // startedAt is taken after the step lookup, so the recorded duration covers only Execute
        // and the task it returns.
        var startedAt = DateTimeOffset.UtcNow;
        var stepType = typeof(ISagaStep<>).MakeGenericType(payload.GetType());
        var executeMethod = stepType.GetMethod("Execute");
        // Invoke wraps an exception thrown synchronously by Execute in a
        // TargetInvocationException; that exception and a fault of the returned task both reach
        // ProcessSaga's catch.
        var resultTask = (Task<SagaStepResult>?)executeMethod?.Invoke(
            step,
            [context, payload, cancellationToken]);

        var stepResult = await resultTask!;

        await HandleStepResult(saga, context, stepResult, payload, startedAt, isCompensation: false, progress, cancellationToken);
    }

    private async Task ProcessChoreographyStep(
        SagaOutboxEntity saga,
        SagaContext context,
        object handler,
        object payload,
        SagaStepProgressEntity progress,
        CancellationToken cancellationToken)
    {
        // Same reflection pattern as the orchestration path, except that the handler is the step
        // itself, so Handle is called directly without a step lookup.
        var startedAt = DateTimeOffset.UtcNow;
        var handlerType = typeof(ISagaChoreographyHandler<>).MakeGenericType(payload.GetType());
        var handleMethod = handlerType.GetMethod("Handle");
        var resultTask = (Task<SagaStepResult>?)handleMethod?.Invoke(
            handler,
            [context, payload, cancellationToken]);

        var stepResult = await resultTask!;

        await HandleStepResult(saga, context, stepResult, payload, startedAt, isCompensation: false, progress, cancellationToken);
    }

    private async Task HandleStepResult(
        SagaOutboxEntity saga,
        SagaContext context,
        SagaStepResult result,
        object payload,
        DateTimeOffset startedAt,
        bool isCompensation,
        SagaStepProgressEntity progress,
        CancellationToken cancellationToken)
    {
        // History attempt numbers are one-based: an execution that began with saga.Attempts 0 is
        // recorded as attempt 1, and this same count is compared with MaxAttempts below.
        var newAttempts = saga.Attempts + 1;
        var now = DateTimeOffset.UtcNow;

        // Duration in whole milliseconds, truncated: a run from 10:00:00.000 to 10:00:01.2509
        // gives 1250.
        var durationMs = (long)(now - startedAt).TotalMilliseconds;

        switch (result.ExecutionResult)
        {
            case SagaStepExecutionResult.Success:
                await RecordStepHistory(
                    context.SagaStepAttemptId,
                    progress,
                    newAttempts,
                    startedAt,
                    SagaStepHistoryResult.Success,
                    null,
                    null,
                    cancellationToken,
                    durationMs: durationMs,
                    isCompensation: isCompensation);

                // Progress is completed before the saga row moves on, so the step shows as
                // finished even when the saga write below finds the row already dead-lettered or
                // deleted.
                await MarkStepProgressCompleted(progress, cancellationToken);

                if (result.NextStep != null)
                {
                    // Without an UpdatedPayload this stays null and the write below keeps the
                    // stored payload bytes.
                    byte[]? updatedPayload = null;
                    if (result.UpdatedPayload != null)
                    {
                        updatedPayload = JsonSerializer.SerializeToUtf8Bytes(
                            result.UpdatedPayload,
                            _jsonSerializerOptionsProvider.JsonSerializerOptions);
                    }

                    var settings = _settings.CurrentValue;
                    // The next step gets its own deadline counted from now. Example:
                    // StepTimeoutSeconds 30 and now 10:00:00 give 10:00:30; with the setting unset
                    // the next step runs without a deadline.
                    DateTimeOffset? newStepTimeoutAt = settings.StepTimeoutSeconds is not null
                        ? now.AddSeconds(settings.StepTimeoutSeconds.Value)
                        : null;

                    // Writes the next step name, Processing status, Attempts 0 and NextExecutionAt
                    // now, so the next step is due immediately with a fresh retry count.
                    var stepAdvanced = await UpdateSagaForNextStep(
                        saga.Id,
                        result.NextStep,
                        now,
                        newStepTimeoutAt,
                        updatedPayload,
                        cancellationToken);

                    if (!stepAdvanced)
                        return; // Саг уже в DLQ или удален — не планируем следующий шаг и не нотифицируем

                    // Notification is sent only after the row write succeeded, and only when
                    // EnableNotifications is on.
                    await TryNotifySagaPending(cancellationToken);

                    _logger.LogTrace(
                        "Saga {SagaId} переходит к шагу {NextStep}",
                        saga.Id,
                        result.NextStep);
                }
                else
                {
                    // No next step means the saga is finished. Completed is written with
                    // NextExecutionAt now and, since no stepTimeoutAt is passed, the step deadline
                    // cleared.
                    var completed = await UpdateSagaStatus(saga.Id, SagaStatus.Completed, cancellationToken);
                    if (!completed)
                        return; // Саг уже в DLQ или удален — финализировать уже нечего

                    await TryNotifySagaPending(cancellationToken);

                    // This counter grows once per completed saga, not once per step.
                    _metrics.SagasProcessedTotal.Add(1);
                    _logger.LogInformation("Saga {SagaId} успешно завершена", saga.Id);
                }

                break;

            case SagaStepExecutionResult.Retry:
                var retryErrorMetadata = result.ErrorMetadata != null
                    ? JsonSerializer.Serialize(
                        result.ErrorMetadata,
                        _jsonSerializerOptionsProvider.JsonSerializerOptions)
                    : null;

                await RecordStepHistory(
                    context.SagaStepAttemptId,
                    progress,
                    newAttempts,
                    startedAt,
                    SagaStepHistoryResult.Retry,
                    result.ErrorMessage,
                    retryErrorMetadata,
                    cancellationToken,
                    durationMs: durationMs,
                    isCompensation: isCompensation);

                // Progress keeps the retry reason; a missing message is replaced by fixed text, so
                // this call never stores a null message.
                await UpdateStepProgressRetry(
                    progress,
                    result.ErrorMessage ?? "Retry requested",
                    retryErrorMetadata,
                    newAttempts,
                    now,
                    cancellationToken);

                var settingsForRetry = _settings.CurrentValue;
                // A retry time supplied by the step wins over the configured backoff, which is
                // computed from the new attempt count, 1 after the first failed run.
                var nextRetryAt = result.NextRetryAt
                    ?? settingsForRetry.BackoffSettings.CalculateNextRetry(newAttempts);

                // The updated payload is written only on the scheduling branch below; starting
                // compensation or stopping at the deadline leaves the stored payload as it was.
                byte[]? retryPayload = null;
                if (result.UpdatedPayload != null)
                {
                    retryPayload = JsonSerializer.SerializeToUtf8Bytes(
                        result.UpdatedPayload,
                        _jsonSerializerOptionsProvider.JsonSerializerOptions);
                }

                // The attempt limit is checked before the deadline. Example: MaxAttempts 3 and
                // saga.Attempts 2 give newAttempts 3, so the third Retry result starts
                // compensation instead of scheduling a fourth run.
                if (newAttempts >= settingsForRetry.MaxAttempts)
                {
                    _logger.LogWarning(
                        "Saga {SagaId} достигла максимального количества попыток ({MaxAttempts}), начинаем компенсацию",
                        saga.Id,
                        settingsForRetry.MaxAttempts);
                    await StartCompensation(saga, cancellationToken);
                }
                else if (RetryWouldOutliveStepDeadline(saga, nextRetryAt))
                {
                    // A retry that would fire at or after the step deadline is not scheduled;
                    // compensation starts now instead of waiting for a run the deadline would
                    // already have passed.
                    await CompensateInsteadOfSleepingPastDeadline(
                        saga, progress, newAttempts, startedAt, nextRetryAt, cancellationToken);
                }
                else
                {
                    // The row goes back to Pending, due at the retry time. When fetched again,
                    // StartFirstStep moves it to Processing and writes a new step deadline, while
                    // Attempts keeps the incremented count because that write passes no attempts.
                    var retried = await UpdateSagaForRetry(
                        saga.Id,
                        newAttempts,
                        nextRetryAt,
                        now,
                        retryPayload,
                        cancellationToken);

                    if (!retried)
                        return; // Саг уже в DLQ или удален — не сбрасываем его обратно в Pending

                    _metrics.SagasRetriedTotal.Add(1);
                    await TryNotifySagaPending(cancellationToken);

                    _logger.LogTrace(
                        "Saga {SagaId} будет повторена в {NextRetryAt}",
                        saga.Id,
                        nextRetryAt);
                }

                break;

            case SagaStepExecutionResult.Fail:
                _logger.LogWarning(
                    "Saga {SagaId} завершилась с ошибкой на шаге {Step}: {ErrorMessage}",
                    saga.Id,
                    saga.CurrentStep,
                    result.ErrorMessage);

                string? failErrorMetadata = null;
                if (result.ErrorMetadata != null)
                {
                    failErrorMetadata = JsonSerializer.Serialize(
                        result.ErrorMetadata,
                        _jsonSerializerOptionsProvider.JsonSerializerOptions);
                }

                await RecordStepHistory(
                    context.SagaStepAttemptId,
                    progress,
                    newAttempts,
                    startedAt,
                    SagaStepHistoryResult.Failed,
                    result.ErrorMessage ?? "Unknown error",
                    failErrorMetadata,
                    cancellationToken,
                    durationMs: durationMs,
                    isCompensation: isCompensation);

                // A Fail result ends the forward step regardless of attempts left: failed
                // progress, an error row and then compensation follow.
                await MarkStepProgressFailed(progress, cancellationToken);

                // Appends an error row through the saga repository; the saga status itself is
                // changed only by StartCompensation afterwards.
                await UpdateSagaError(
                    saga.Id,
                    result.ErrorMessage ?? "Unknown error",
                    failErrorMetadata,
                    cancellationToken);
                await StartCompensation(saga, cancellationToken);
                break;
        }
    }

    private async Task ProcessCompensation(SagaOutboxEntity saga, CancellationToken cancellationToken)
    {
        _logger.LogTrace(
            "Обрабатываем компенсацию для Saga {SagaId}, шаг {Step}",
            saga.Id,
            saga.CurrentStep);

        // Type resolution and deserialization mirror the forward path, including dead-lettering on
        // an unknown type or a null payload.
        var payloadType = ResolvePayloadType(saga.PayloadTypeName);
        if (payloadType == null)
        {
            _logger.LogError(
                "Не удалось найти тип {PayloadTypeName} для компенсации Saga {SagaId}",
                saga.PayloadTypeName,
                saga.Id);
            await MoveToDlq(
                saga.Id,
                $"Payload type {saga.PayloadTypeName} not found for compensation",
                null,
                cancellationToken);
            return;
        }

        var payload = JsonSerializer.Deserialize(
            saga.Payload,
            payloadType,
            _jsonSerializerOptionsProvider.JsonSerializerOptions);
        if (payload == null)
        {
            _logger.LogError(
                "Не удалось десериализовать payload для компенсации Saga {SagaId}",
                saga.Id);
            await MoveToDlq(
                saga.Id,
                "Failed to deserialize payload for compensation",
                null,
                cancellationToken);
            return;
        }

        var orchestrator = GetOrchestrator(saga.SagaType, payloadType);
        var choreographyHandler = GetChoreographyHandler(saga.SagaType, saga.CurrentStep, payloadType);

        // Here startedAt is taken before the progress lookup and the compensation lookup, so
        // compensation durations include those calls, unlike the forward path where timing starts
        // just before Execute.
        var startedAt = DateTimeOffset.UtcNow;
        // Progress is looked up with the compensation flag set. context.Attempts then carries the
        // compensation attempt count, which StartCompensation reset to 0.
        var progress = await EnsureStepProgress(
            saga.Id,
            saga.TenantId,
            saga.CurrentStep,
            saga.Attempts,
            isCompensation: true,
            cancellationToken);
        var attemptId = Guid.CreateVersion7();

        var context = new SagaContext
        {
            SagaId = saga.Id,
            SagaStepId = progress.Id,
            SagaStepAttemptId = attemptId,
            SagaType = saga.SagaType,
            CurrentStep = saga.CurrentStep,
            TenantId = saga.TenantId,
            Tracing = saga.Tracing,
            Attempts = saga.Attempts,
            Payload = payload,
        };

        CompensationResult? result = null;
        if (orchestrator != null)
        {
            // GetCompensation returns null when the orchestrator defines no compensation for this
            // step; result then stays null and the saga is dead-lettered below.
            var orchestratorType = typeof(ISagaOrchestrator<>).MakeGenericType(payloadType);
            var getCompensationMethod = orchestratorType.GetMethod("GetCompensation");
            var compensation = getCompensationMethod!.Invoke(orchestrator, [saga.CurrentStep]);

            if (compensation != null)
            {
                var compensationType = typeof(ISagaCompensation<>).MakeGenericType(payloadType);
                var compensateMethod = compensationType.GetMethod("Compensate");
                var resultTask = (Task<CompensationResult>?)compensateMethod?.Invoke(
                    compensation,
                    [context, payload, cancellationToken]);

                result = await resultTask!;
            }
        }
        else if (choreographyHandler != null)
        {
            // A matched choreography handler is its own compensation, so Compensate is called on
            // it directly with the same context and payload.
            var handlerType = typeof(ISagaChoreographyHandler<>).MakeGenericType(payloadType);
            var compensateMethod = handlerType.GetMethod("Compensate");
            var resultTask = (Task<CompensationResult>?)compensateMethod?.Invoke(
                choreographyHandler,
                [context, payload, cancellationToken]);

            result = await resultTask!;
        }

        // Null covers every case with nothing usable: no orchestrator and no handler, an
        // orchestrator without a compensation for this step, or a compensation whose task returned
        // null.
        if (result == null)
        {
            _logger.LogWarning(
                "Компенсация не найдена для шага {Step} Saga {SagaId}, отправляем в DLQ",
                saga.CurrentStep,
                saga.Id);
            await MoveToDlq(
                saga.Id,
                $"Compensation not found for step {saga.CurrentStep}",
                null,
                cancellationToken);
            return;
        }

        await HandleCompensationResult(saga, context, result, startedAt, progress, cancellationToken);
    }

    private async Task HandleCompensationResult(
        SagaOutboxEntity saga,
        SagaContext context,
        CompensationResult result,
        DateTimeOffset startedAt,
        SagaStepProgressEntity progress,
        CancellationToken cancellationToken)
    {
        var newAttempts = saga.Attempts + 1;
        var now = DateTimeOffset.UtcNow;
        var durationMs = (long)(now - startedAt).TotalMilliseconds;

        switch (result.ExecutionResult)
        {
            case CompensationExecutionResult.Success:
                await RecordStepHistory(
                    context.SagaStepAttemptId,
                    progress,
                    newAttempts,
                    startedAt,
                    SagaStepHistoryResult.Success,
                    null,
                    null,
                    cancellationToken,
                    durationMs: durationMs,
                    isCompensation: true);

                await MarkStepProgressCompleted(progress, cancellationToken);

                // Success of the current step's compensation marks the whole saga Compensated; no
                // other step's compensation is run from here. The step deadline is cleared because
                // no stepTimeoutAt is passed.
                var compensated = await UpdateSagaStatus(saga.Id, SagaStatus.Compensated, cancellationToken);
                if (!compensated)
                    return; // Саг уже в DLQ или удален — статус не записываем

                await TryNotifySagaPending(cancellationToken);

                _logger.LogInformation("Компенсация для Saga {SagaId} выполнена успешно", saga.Id);
                break;

            case CompensationExecutionResult.Retry:
                var retryErrorMetadata = result.ErrorMetadata != null
                    ? JsonSerializer.Serialize(
                        result.ErrorMetadata,
                        _jsonSerializerOptionsProvider.JsonSerializerOptions)
                    : null;

                await RecordStepHistory(
                    context.SagaStepAttemptId,
                    progress,
                    newAttempts,
                    startedAt,
                    SagaStepHistoryResult.Retry,
                    result.ErrorMessage,
                    retryErrorMetadata,
                    cancellationToken,
                    durationMs: durationMs,
                    isCompensation: true);

                await UpdateStepProgressRetry(
                    progress,
                    result.ErrorMessage ?? "Compensation retry",
                    retryErrorMetadata,
                    newAttempts,
                    now,
                    cancellationToken);

                var settingsForCompensationRetry = _settings.CurrentValue;
                var nextRetryAt = result.NextRetryAt
                    ?? settingsForCompensationRetry.BackoffSettings.CalculateNextRetry(newAttempts);

                // A compensation that keeps asking for retries is dead-lettered at the limit.
                // Attempts were reset to 0 by StartCompensation, so MaxAttempts 3 allows three
                // compensation runs.
                if (newAttempts >= settingsForCompensationRetry.MaxAttempts)
                {
                    _logger.LogWarning(
                        "Компенсация Saga {SagaId} достигла максимального количества попыток, отправляем в DLQ",
                        saga.Id);
                    await MoveToDlq(
                        saga.Id,
                        "Compensation max attempts reached",
                        null,
                        cancellationToken);
                }
                else
                {
                    // The payload argument is null here, so a compensation retry always keeps the
                    // stored payload. Any UpdatedPayload from the compensation result is never
                    // written. The saga stays Compensating, so the retry runs the compensation
                    // again and not the forward step.
                    var retried = await UpdateSagaForRetry(
                        saga.Id,
                        newAttempts,
                        nextRetryAt,
                        now,
                        null,
                        cancellationToken,
                        SagaStatus.Compensating);

                    if (!retried)
                        return; // Саг уже в DLQ или удален — не сбрасываем его обратно в Pending

                    _metrics.SagasRetriedTotal.Add(1);
                    await TryNotifySagaPending(cancellationToken);

                    _logger.LogTrace(
                        "Компенсация Saga {SagaId} будет повторена в {NextRetryAt}",
                        saga.Id,
                        nextRetryAt);
                }

                break;

            // A failed compensation goes straight to the dead-letter state after its history
            // entry, failed progress and error row are written.
            case CompensationExecutionResult.Fail:
                _logger.LogError(
                    "Компенсация Saga {SagaId} завершилась с ошибкой: {ErrorMessage}",
                    saga.Id,
                    result.ErrorMessage);

                string? compensationErrorMetadata = null;
                if (result.ErrorMetadata != null)
                {
                    compensationErrorMetadata = JsonSerializer.Serialize(
                        result.ErrorMetadata,
                        _jsonSerializerOptionsProvider.JsonSerializerOptions);
                }

                await RecordStepHistory(
                    context.SagaStepAttemptId,
                    progress,
                    newAttempts,
                    startedAt,
                    SagaStepHistoryResult.Failed,
                    result.ErrorMessage ?? "Compensation failed",
                    compensationErrorMetadata,
                    cancellationToken,
                    durationMs: durationMs,
                    isCompensation: true);

                await MarkStepProgressFailed(progress, cancellationToken);

                var errorMessage = result.ErrorMessage ?? "Compensation failed";
                await UpdateSagaError(saga.Id, errorMessage, compensationErrorMetadata, cancellationToken);
                // The metadata dictionary itself is passed so MoveToDlq serializes it again for
                // the dead-letter write.
                await MoveToDlq(
                    saga.Id,
                    errorMessage,
                    result.ErrorMetadata,
                    cancellationToken);
                break;
        }
    }

    private async Task<bool> StartCompensation(SagaOutboxEntity saga, CancellationToken cancellationToken)
    {
        // This test sees only the fetched status; a saga dead-lettered after the fetch is stopped
        // by the conditional write in UpdateSagaStatus instead.
        if (saga.Status == SagaStatus.DeadLettered)
            return false;

        var now = DateTimeOffset.UtcNow;
        var compensationTimeout = _settings.CurrentValue.StepTimeoutSeconds;
        // Compensation gets its own deadline of StepTimeoutSeconds from now. When it expires,
        // ProcessSaga does not restart compensation, because Compensating sagas are exempt from
        // the step-timeout check. Attempts starts again from zero, so the compensation gets its
        // own MaxAttempts.
        DateTimeOffset? compensationTimeoutAt = compensationTimeout is not null
            ? now.AddSeconds(compensationTimeout.Value)
            : null;

        // Writes Compensating with NextExecutionAt now, so the compensation is due on the next
        // fetch, plus the new deadline or none, and Attempts 0.
        var guarded = await UpdateSagaStatus(
            saga.Id,
            SagaStatus.Compensating,
            cancellationToken,
            nextExecutionAt: now,
            stepTimeoutAt: compensationTimeoutAt,
            attempts: 0);
        if (!guarded)
            return false;

        _logger.LogTrace("Начинаем компенсацию для Saga {SagaId}, шаг {Step}", saga.Id, saga.CurrentStep);
        await TryNotifySagaPending(cancellationToken);
        return true;
    }

    private async Task HandleSagaError(
        SagaOutboxEntity saga,
        Exception exception,
        CancellationToken cancellationToken)
    {
        var newAttempts = saga.Attempts + 1;

        // The full exception text, stack trace included, goes into the metadata, while only
        // Message goes into the history and progress message columns.
        var errorMetadataDict = new Dictionary<string, object>
        {
            { "Exception", exception.ToString() },
        };
        var errorMetadataJson = JsonSerializer.Serialize(
            errorMetadataDict,
            _jsonSerializerOptionsProvider.JsonSerializerOptions);

        var progress = await EnsureStepProgress(
            saga.Id,
            saga.TenantId,
            saga.CurrentStep,
            saga.Attempts,
            isCompensation: false,
            cancellationToken);

        // The error attempt is numbered Attempts + 1 like a normal result, with its start taken
        // from StepStartedAt, UpdatedAt or CreatedAt, whichever is set first.
        await RecordStepHistory(
            Guid.CreateVersion7(),
            progress,
            newAttempts,
            saga.StepStartedAt ?? saga.UpdatedAt ?? saga.CreatedAt,
            SagaStepHistoryResult.Error,
            exception.Message,
            errorMetadataJson,
            cancellationToken);

        var settings = _settings.CurrentValue;

        // At the limit an exception dead-letters the saga directly, without compensation, whereas
        // a Retry result at the limit starts compensation. Example: MaxAttempts 3 and Attempts 2
        // give 3, so the third exception moves the saga to the dead-letter state.
        if (newAttempts >= settings.MaxAttempts)
        {
            await MarkStepProgressFailed(progress, cancellationToken);
            await MoveToDlq(saga.Id, exception.Message, errorMetadataDict, cancellationToken);
        }
        else
        {
            await UpdateStepProgressRetry(
                progress,
                exception.Message,
                errorMetadataJson,
                newAttempts,
                DateTimeOffset.UtcNow,
                cancellationToken);

            // Exceptions supply no retry time of their own, so only the configured backoff for the
            // new attempt count applies.
            var nextRetryAt = settings.BackoffSettings.CalculateNextRetry(newAttempts);
            // The same deadline rule as for Retry results: a retry at or after the step deadline
            // becomes an immediate compensation; compensating sagas never match it.
            if (RetryWouldOutliveStepDeadline(saga, nextRetryAt))
            {
                await CompensateInsteadOfSleepingPastDeadline(
                    saga,
                    progress,
                    newAttempts,
                    saga.StepStartedAt ?? saga.UpdatedAt ?? saga.CreatedAt,
                    nextRetryAt,
                    cancellationToken);
                return;
            }

            // The result is not checked here because nothing follows the retry write. A compensation
            // that threw stays Compensating, so its retry runs the compensation again.
            await UpdateSagaForRetry(
                saga.Id,
                newAttempts,
                nextRetryAt,
                DateTimeOffset.UtcNow,
                null,
                cancellationToken,
                saga.Status == SagaStatus.Compensating ? SagaStatus.Compensating : SagaStatus.Pending);
        }
    }

    /// <summary>
    /// Returns true only when this call moved the row, so counting and logging happen once per saga
    /// even when the reaper or another path races it.
    /// </summary>
    private async Task<bool> MoveToDlq(
        Guid sagaId,
        string errorMessage,
        Dictionary<string, object>? errorMetadata,
        CancellationToken cancellationToken)
    {
        string? errorMetadataJson = null;
        if (errorMetadata != null)
        {
            errorMetadataJson = JsonSerializer.Serialize(
                errorMetadata,
                _jsonSerializerOptionsProvider.JsonSerializerOptions);
        }

        var now = DateTimeOffset.UtcNow;

        // The guard matches the saga id while the row is not yet dead-lettered; a second move
        // finds no row and returns false.
        Expression<Func<SagaOutboxEntity, bool>> guard = s =>
            s.Id == sagaId && s.Status != SagaStatus.DeadLettered;

        var updatedCount = await _repository.Update(
            guard,
            DeadLetterAssignments(errorMessage, errorMetadataJson, now),
            cancellationToken);

        if (updatedCount == 0)
        {
            LogGuardedWriteSkipped(sagaId, SagaStatus.DeadLettered);
            return false;
        }

        // Every successful move raises SagasFailedTotal, so a TTL move through ProcessSaga is
        // counted here and in the TTL counter by the caller.
        _metrics.SagasFailedTotal.Add(1);
        _logger.LogWarning("Saga {SagaId} отправлена в DLQ: {ErrorMessage}", sagaId, errorMessage);
        return true;
    }

    private async Task<bool> StartFirstStep(SagaOutboxEntity saga, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        // The deadline keeps a duration preset at creation when one exists, otherwise it comes
        // from settings, or there is none.
        var stepTimeoutAt = ResolveFirstStepTimeoutAt(saga, now);

        var guarded = await UpdateSagaStatus(
            saga.Id,
            SagaStatus.Processing,
            cancellationToken,
            nextExecutionAt: now,
            stepTimeoutAt: stepTimeoutAt);

        if (!guarded)
            return false;

        _logger.LogTrace("Начинаем первый шаг для Saga {SagaId}", saga.Id);
        return true;
    }

    /// <summary>
    /// Turns the attempted status into operation text so every skipped write is logged through one
    /// message template.
    /// </summary>
    private void LogGuardedWriteSkipped(Guid sagaId, SagaStatus attemptedStatus) =>
        LogGuardedWriteSkipped(sagaId, $"запись статуса {attemptedStatus}");

    private void LogGuardedWriteSkipped(Guid sagaId, string operation) =>
        _logger.LogWarning(
            "Saga {SagaId}: {Operation} затронула 0 строк — Saga уже в DLQ или удалена, дальнейшую обработку прекращаем",
            sagaId,
            operation);

    internal DateTimeOffset? ResolveFirstStepTimeoutAt(SagaOutboxEntity saga, DateTimeOffset now)
    {
        // Если таймаут шага уже задан, сохраняем его длительность от момента создания Saga
        if (saga.StepTimeoutAt is not null && saga.StepStartedAt is null)
        {
            // Example: CreatedAt 10:00, StepTimeoutAt 10:05 and no StepStartedAt give five
            // minutes, so a first step started at 10:02 gets 10:07. A preset deadline at or before
            // CreatedAt gives zero or less and falls through to the settings.
            var timeoutDuration = saga.StepTimeoutAt.Value - saga.CreatedAt;
            if (timeoutDuration > TimeSpan.Zero)
            {
                return now.Add(timeoutDuration);
            }
        }

        var settings = _settings.CurrentValue;
        // Если в настройках таймаут шага не задан, то дефолтного значения нет
        if (settings.StepTimeoutSeconds is null)
            return null;

        // Example: StepTimeoutSeconds 60 and now 10:02:00 give 10:03:00.
        return now.AddSeconds(settings.StepTimeoutSeconds.Value);
    }

    /// <summary>
    /// Returns <c>true</c> when the row was the winner of a concurrent update, <c>false</c>
    /// when another worker (a DLQ move, TTL reaper or a finishing write) already settled
    /// the saga status and this write must not be recorded. Callers must stop the current
    /// iteration rather than carry on obligating work off a stale fetch.
    /// </summary>
    private async Task<bool> UpdateSagaStatus(
        Guid sagaId,
        SagaStatus status,
        CancellationToken cancellationToken,
        DateTimeOffset? nextExecutionAt = null,
        DateTimeOffset? stepTimeoutAt = null,
        int? attempts = null)
    {
        var now = DateTimeOffset.UtcNow;

        // Deleted rows are refused as well as dead-lettered ones, so a soft-deleted saga is never
        // revived by a status write.
        Expression<Func<SagaOutboxEntity, bool>> guard = s =>
            s.Id == sagaId
            && s.Status != SagaStatus.DeadLettered
            && s.DeletedAt == null;

        // entity.Attempts refers to the row's stored value, so leaving attempts unset keeps the
        // count as it is. StepTimeoutAt is written on every call, so a call without stepTimeoutAt
        // clears any existing deadline.
        var updatedCount = await _repository.Update(
            guard,
            [
                entity => entity.SetProperty(e => e.Status, status),
                entity => entity.SetProperty(e => e.NextExecutionAt, nextExecutionAt ?? now),
                entity => entity.SetProperty(e => e.StepTimeoutAt, stepTimeoutAt),
                entity => entity.SetProperty(e => e.Attempts, attempts ?? entity.Attempts),
                entity => entity.SetProperty(e => e.UpdatedAt, now)
            ],
            cancellationToken);

        if (updatedCount == 0)
        {
            LogGuardedWriteSkipped(sagaId, status);
            return false;
        }

        return true;
    }

    private async Task<bool> UpdateSagaForNextStep(
        Guid sagaId,
        string nextStep,
        DateTimeOffset nextExecutionAt,
        DateTimeOffset? stepTimeoutAt,
        byte[]? payload,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        Expression<Func<SagaOutboxEntity, bool>> guard = s =>
            s.Id == sagaId
            && s.Status != SagaStatus.DeadLettered
            && s.DeletedAt == null;

        // Attempts is reset so each step starts its own retry count, and the payload falls back to
        // the stored column when no new bytes are given.
        var updatedCount = await _repository.Update(
            guard,
            [
                entity => entity.SetProperty(e => e.CurrentStep, nextStep),
                entity => entity.SetProperty(e => e.Status, SagaStatus.Processing),
                entity => entity.SetProperty(e => e.NextExecutionAt, nextExecutionAt),
                entity => entity.SetProperty(e => e.StepTimeoutAt, stepTimeoutAt),
                entity => entity.SetProperty(e => e.Attempts, 0),
                entity => entity.SetProperty(e => e.Payload, payload ?? entity.Payload),
                entity => entity.SetProperty(e => e.UpdatedAt, now)
            ],
            cancellationToken);

        if (updatedCount == 0)
        {
            LogGuardedWriteSkipped(sagaId, $"переход к следующему шагу {nextStep}");
            return false;
        }

        return true;
    }

    private async Task<bool> UpdateSagaForRetry(
        Guid sagaId,
        int attempts,
        DateTimeOffset nextRetryAt,
        DateTimeOffset updatedAt,
        byte[]? payload,
        CancellationToken cancellationToken,
        SagaStatus status = SagaStatus.Pending)
    {
        // Status is a parameter so one write serves forward retries, left as Pending, and
        // compensation retries, kept as Compensating. StepTimeoutAt is not touched, so the current
        // deadline stays in force across retries.
        Expression<Func<SagaOutboxEntity, bool>> guard = s =>
            s.Id == sagaId
            && s.Status != SagaStatus.DeadLettered
            && s.DeletedAt == null;

        // Payload falls back to the stored value when null is passed, which every compensation and
        // exception retry does.
        var updatedCount = await _repository.Update(
            guard,
            [
                entity => entity.SetProperty(e => e.Status, status),
                entity => entity.SetProperty(e => e.NextExecutionAt, nextRetryAt),
                entity => entity.SetProperty(e => e.Attempts, attempts),
                entity => entity.SetProperty(e => e.Payload, payload ?? entity.Payload),
                entity => entity.SetProperty(e => e.UpdatedAt, updatedAt)
            ],
            cancellationToken);

        if (updatedCount == 0)
        {
            LogGuardedWriteSkipped(sagaId, "ретрай");
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only for a non-compensating saga with a deadline when the retry time is at or after it.
    /// Example: deadline 10:05:00 and nextRetryAt 10:05:00 give true; 10:04:59 gives false.
    /// </summary>
    internal static bool RetryWouldOutliveStepDeadline(SagaOutboxEntity saga, DateTimeOffset nextRetryAt)
    {
        return saga.Status != SagaStatus.Compensating
            && saga.StepTimeoutAt.HasValue
            && nextRetryAt >= saga.StepTimeoutAt.Value;
    }

    private async Task CompensateInsteadOfSleepingPastDeadline(
        SagaOutboxEntity saga,
        SagaStepProgressEntity progress,
        int attempts,
        DateTimeOffset startedAt,
        DateTimeOffset nextRetryAt,
        CancellationToken cancellationToken)
    {
        _logger.LogWarning(
            "Saga {SagaId}: повтор в {NextRetryAt} выходит за дедлайн шага {StepTimeoutAt}, начинаем компенсацию не выполняя попытку",
            saga.Id,
            nextRetryAt,
            saga.StepTimeoutAt);

        // The skipped retry is recorded as a Timeout entry with a new id, followed by the same
        // progress completion and compensation start that ProcessSaga uses for an expired step
        // deadline.
        await RecordStepHistory(
            Guid.CreateVersion7(),
            progress,
            attempts,
            startedAt,
            SagaStepHistoryResult.Timeout,
            "Retry scheduled past step deadline",
            null,
            cancellationToken);

        await MarkStepProgressCompleted(progress, cancellationToken);
        await StartCompensation(saga, cancellationToken);
    }

    private async Task UpdateSagaError(Guid sagaId, string errorMessage, string? errorMetadata, CancellationToken cancellationToken)
    {
        var error = new SagaErrorInboxEntity
        {
            SagaId = sagaId,
            TenantId = Guid.Empty,
            ErrorMessage = errorMessage,
            ErrorMetadata = errorMetadata,
        };

        await _repository.AddError(error, cancellationToken);
    }

    private async Task<SagaStepProgressEntity> EnsureStepProgress(
        Guid sagaId,
        Guid tenantId,
        string stepName,
        int currentAttempts,
        bool isCompensation,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        // Finds the progress row for this saga, step and compensation flag or inserts one; the
        // callback sets the attempt count to the saga's current value and LastAttemptAt to now on
        // that entity.
        return await _stepProgressRepository.FindOrInsertAsync(
            sagaId,
            tenantId,
            stepName,
            isCompensation,
            cancellationToken,
            entity =>
            {
                entity.Attempts = currentAttempts;
                entity.LastAttemptAt = now;
            });
    }

    private async Task RecordStepHistory(
        Guid attemptId,
        SagaStepProgressEntity progress,
        int attemptNumber,
        DateTimeOffset startedAt,
        SagaStepHistoryResult result,
        string? errorMessage,
        string? errorMetadata,
        CancellationToken cancellationToken,
        long? durationMs = null,
        bool isCompensation = false)
    {
        // The write time serves as CompletedAt and, when no duration is passed, the end of the
        // measured interval.
        var completedAt = DateTimeOffset.UtcNow;
        var nodeId = _settings.CurrentValue.NodeId;

        // CreatedAt copies the attempt start rather than the write time. Without a passed
        // duration, DurationMs is start to write time: started 10:00:00.000 and written
        // 10:00:02.500 give 2500.
        var history = new SagaStepHistoryEntity
        {
            Id = attemptId,
            SagaStepProgressId = progress.Id,
            SagaId = progress.SagaId,
            TenantId = progress.TenantId,
            StepName = progress.StepName,
            AttemptNumber = attemptNumber,
            IsCompensation = isCompensation,
            StartedAt = startedAt,
            CreatedAt = startedAt,
            CompletedAt = completedAt,
            Result = result,
            ErrorMessage = errorMessage,
            ErrorMetadata = errorMetadata,
            DurationMs = durationMs ?? (long)(completedAt - startedAt).TotalMilliseconds,
            NodeId = nodeId,
        };

        await _stepHistoryRepository.Add(history, cancellationToken);
    }

    private Task<bool> MarkStepProgressCompleted(SagaStepProgressEntity progress, CancellationToken cancellationToken)
    {
        return _stepProgressRepository.MarkCompleted(progress.Id, cancellationToken);
    }

    private Task<bool> MarkStepProgressFailed(SagaStepProgressEntity progress, CancellationToken cancellationToken)
    {
        return _stepProgressRepository.MarkFailed(progress.Id, cancellationToken);
    }

    private async Task TryNotifySagaPending(CancellationToken cancellationToken)
    {
        // With EnableNotifications off nothing is sent, and pending work is left to the regular
        // fetch.
        if (_settings.CurrentValue.EnableNotifications)
        {
            await _notifySagaPending.NotifySagaPending(cancellationToken);
        }
    }

    private async Task<bool> UpdateStepProgressRetry(
        SagaStepProgressEntity progress,
        string errorMessage,
        string? errorMetadata,
        int attempts,
        DateTimeOffset lastAttemptAt,
        CancellationToken cancellationToken)
    {
        // The attempt count, message, metadata and attempt time are all handed to the repository's
        // retry mark for this progress row.
        return await _stepProgressRepository.MarkRetried(
            progress.Id,
            errorMessage,
            errorMetadata,
            attempts,
            lastAttemptAt,
            cancellationToken);
    }

    private object? GetOrchestrator(string sagaType, Type payloadType)
    {
        // GetService returns null when no orchestrator for this payload type is registered, which
        // sends the callers on to the choreography handler.
        var orchestratorType = typeof(ISagaOrchestrator<>).MakeGenericType(payloadType);
        return _serviceProvider.GetService(orchestratorType);
    }

    private object? GetChoreographyHandler(string sagaType, string stepName, Type payloadType)
    {
        // All handlers registered for the payload type are fetched; their SagaType and StepName
        // are read through the interface's properties.
        var handlerType = typeof(ISagaChoreographyHandler<>).MakeGenericType(payloadType);
        var handlers = _serviceProvider.GetServices(handlerType);

        // Comparison is case-sensitive ordinal string equality on both values, and the first
        // registered handler that matches wins; later matches are ignored.
        foreach (var handler in handlers)
        {
            var sagaTypeProperty = handlerType.GetProperty("SagaType");
            var stepNameProperty = handlerType.GetProperty("StepName");

            var handlerSagaType = sagaTypeProperty!.GetValue(handler)?.ToString();
            var handlerStepName = stepNameProperty!.GetValue(handler)?.ToString();

            if (handlerSagaType == sagaType && handlerStepName == stepName)
            {
                return handler;
            }
        }

        return null;
    }

    private static Type? ResolvePayloadType(string payloadTypeName)
    {
        // Type.GetType finds assembly-qualified names, or plain names in the calling assembly and
        // the core library.
        var type = Type.GetType(payloadTypeName);
        if (type != null)
        {
            return type;
        }

        // Otherwise every loaded assembly is searched by full name and the first match is
        // returned; assemblies not yet loaded are not searched, so such a type resolves to null.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            type = assembly.GetType(payloadTypeName);
            if (type != null)
            {
                return type;
            }
        }

        return null;
    }
}
