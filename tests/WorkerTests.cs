/*
 * Runs the saga worker against a real database context and checks what it persists after each run.
 * Each test builds a SagaTestHost, with optional configuration overrides, and scripts step and
 * compensation delegates by step name. It then enqueues a saga and drives a set number of worker
 * passes with Process. Afterwards it reads back the saga row, the step progress rows, the error
 * inbox and the history to check status, attempts, errors and scheduling. Choreography tests
 * register handler classes instead of scripts. The last two tests call the worker's deadline
 * helpers directly on entities built by NewSaga.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.Sagas.Interfaces;
using Melnolio.Common.Infrastructure.Sagas.Models;
using Melnolio.Common.Infrastructure.Sagas.Postgresql.Entities;
using static Melnolio.Common.Infrastructure.Sagas.Models.SagaStepExecutionResult;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql.Tests;

/// <summary>
/// Sagas run through the registered worker's passes, as the background service runs them
/// </summary>
public sealed class WorkerTests
{
    [Fact]
    public async Task Orchestrated_steps_run_in_order_hand_on_the_updated_payload_and_complete()
    {
        await using var host = await SagaTestHost.Create();
        var seen = new List<string>();
        // First records the value it received and hands Second a payload one higher, so the trace
        // shows whether the updated payload travelled: enqueuing 1 must produce First:1 then
        // Second:2.
        host.Script.Steps["First"] = (_, p) => { seen.Add($"First:{p.Value}"); return Script.Step(Success, "Second", new TestPayload(p.Value + 1)); };
        host.Script.Steps["Second"] = (_, p) => { seen.Add($"Second:{p.Value}"); return Script.Step(Success); };

        var id = await host.Enqueue("First", new TestPayload(1));
        // One pass per step: the first leaves the saga on Second, and the second runs Second and
        // completes the saga.
        await host.Process(2);

        Assert.Equal(["First:1", "Second:2"], seen);
        Assert.Equal(SagaStatus.Completed, (await host.Saga(id)).Status);
        // Ordering by CreatedAt makes the assertion check the order in which the steps started
        // rather than the order the rows are stored in.
        var progress = await host.Db(db => db.SagaStepProgressEntity.Where(p => p.SagaId == id).OrderBy(p => p.CreatedAt).ToListAsync());
        Assert.Equal(["First", "Second"], progress.Select(p => p.StepName));
        Assert.All(progress, p => Assert.Equal(SagaStepProgressStatus.Completed, p.Status));
        var history = await host.History(id);
        Assert.Equal(["First", "Second"], history.Select(h => h.StepName));
        Assert.All(history, h => Assert.Equal(SagaStepHistoryResult.Success, h.Result));
    }

    [Fact]
    public async Task Choreography_runs_the_handler_whose_saga_type_and_step_match()
    {
        // OtherSagaFirstHandler is registered first and also answers step First. The saga can only
        // complete with history First, Second if the worker matches on saga type as well as step
        // name, not on registration order.
        await using var host = await SagaTestHost.Create(register: (services, configuration) => services
            .AddSagaServices<TestDbContext>(configuration)
            .AddSagaChoreographyHandler<ChoreographyPayload, OtherSagaFirstHandler>()
            .AddSagaChoreographyHandler<ChoreographyPayload, FirstHandler>()
            .AddSagaChoreographyHandler<ChoreographyPayload, SecondHandler>());

        // Saga type Chore matches FirstHandler and SecondHandler only.
        var id = await host.Enqueue("First", new ChoreographyPayload(1), sagaType: "Chore");
        await host.Process(2);

        Assert.Equal(SagaStatus.Completed, (await host.Saga(id)).Status);
        Assert.Equal(["First", "Second"], (await host.History(id)).Select(h => h.StepName));
    }

    [Fact]
    public async Task Retry_returns_the_saga_to_pending_at_the_step_time_or_the_backoff()
    {
        await using var host = await SagaTestHost.Create();
        // A retry time an hour out keeps this saga pending for the rest of the test, so later
        // passes do not run it again.
        var retryAt = DateTimeOffset.UtcNow.AddHours(1);
        host.Script.Steps["Given"] = (_, _) => Script.Step(Retry, retryAt: retryAt);
        host.Script.Steps["Backoff"] = (_, _) => Script.Step(Retry);

        var given = await host.Enqueue("Given", new TestPayload(1));
        var backoff = await host.Enqueue("Backoff", new TestPayload(1));
        // Taken before the pass so that it lower-bounds the backoff time computed during the pass.
        var before = DateTimeOffset.UtcNow;
        // The single pass must reach both sagas, since each is expected to show exactly one
        // attempt.
        await host.Process();

        var saga = await host.Saga(given);
        Assert.Equal((SagaStatus.Pending, 1), (saga.Status, saga.Attempts));
        Assert.Equal(retryAt, saga.NextExecutionAt!.Value, TimeSpan.FromMilliseconds(1));
        // The default backoff waits one second after the first attempt
        saga = await host.Saga(backoff);
        Assert.Equal((SagaStatus.Pending, 1), (saga.Status, saga.Attempts));
        // Backoff gives no retry time, so the worker schedules from its backoff settings, and the
        // window from before plus one second to now plus one second covers however long the pass
        // took.
        Assert.InRange(saga.NextExecutionAt!.Value, before.AddSeconds(1), DateTimeOffset.UtcNow.AddSeconds(1));
        var progress = await host.Db(db => db.SagaStepProgressEntity.SingleAsync(p => p.SagaId == given));
        // The progress row keeps the step's own message, here "step Retry", as its last error.
        Assert.Equal((SagaStepProgressStatus.Pending, 1, "step Retry"), (progress.Status, progress.Attempts, progress.LastErrorMessage));
        Assert.Equal(SagaStepHistoryResult.Retry, (await host.History(given)).Single().Result);

        // A step that succeeds after a retry hands the next step all its attempts
        var recovered = 0;
        // The first call retries due immediately, so the second pass runs Recovers again; that
        // call succeeds and moves the saga on to Given.
        host.Script.Steps["Recovers"] = (_, _) => ++recovered == 1 ? Script.Step(Retry, retryAt: DateTimeOffset.UtcNow) : Script.Step(Success, "Given");
        var recovers = await host.Enqueue("Recovers", new TestPayload(1));
        await host.Process(2);
        saga = await host.Saga(recovers);
        // Attempts reads 0 because the retry count belongs to the step that used it; the one retry
        // of Recovers does not carry over to Given.
        Assert.Equal((SagaStatus.Processing, "Given", 0), (saga.Status, saga.CurrentStep, saga.Attempts));
    }

    [Fact]
    public async Task Retry_at_max_attempts_compensates()
    {
        // A zero initial delay keeps backoff from holding a retry past the next pass.
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:BackoffSettings:InitialDelay"] = "00:00:00" });
        var compensations = 0;
        host.Script.Steps["First"] = (_, _) => Script.Step(Retry, retryAt: DateTimeOffset.UtcNow);
        host.Script.Compensations["First"] = (_, _) =>
            Script.Compensation(++compensations == 1 ? CompensationExecutionResult.Retry : CompensationExecutionResult.Success);

        var id = await host.Enqueue("First", new TestPayload(1));
        // Three passes of First returning Retry are expected to exhaust its attempts and switch
        // the saga to Compensating, with Attempts reset for the compensation.
        await host.Process(3);
        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.Compensating, 0), (saga.Status, saga.Attempts));
        // The first pass gets Retry from the compensation and the second gets Success.
        await host.Process(2);

        // The compensation counts its own attempts, so its first retry is not the last
        Assert.Equal(SagaStatus.Compensated, (await host.Saga(id)).Status);
        // Three forward Retry entries, then the compensation's Retry and Success entries.
        Assert.Equal([false, false, false, true, true], (await host.History(id)).Select(h => h.IsCompensation));
    }

    [Fact]
    public async Task Retry_due_past_the_step_deadline_compensates_at_once()
    {
        // A 60 second step timeout gives every step a deadline a minute after it starts.
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:StepTimeoutSeconds"] = "60" });
        host.Script.Steps["First"] = (_, _) => Script.Step(Success, "Second");
        // A retry an hour out lands past Second's one-minute deadline, so the worker is expected
        // to record a timeout and compensate instead of scheduling the retry.
        host.Script.Steps["Second"] = (_, _) => Script.Step(Retry, retryAt: DateTimeOffset.UtcNow.AddHours(1));

        var id = await host.Enqueue("First", new TestPayload(1));
        await host.Process(2);

        // Pass one runs First and pass two runs Second, whose retry is refused; no pass has yet
        // run the compensation.
        Assert.Equal(SagaStatus.Compensating, (await host.Saga(id)).Status);
        var timeout = (await host.History(id)).Last();
        Assert.Equal((SagaStepHistoryResult.Timeout, "Retry scheduled past step deadline"), (timeout.Result, timeout.ErrorMessage));
    }

    [Fact]
    public async Task Fail_records_the_error_and_a_successful_compensation_ends_compensated()
    {
        await using var host = await SagaTestHost.Create();
        host.Script.Steps["First"] = (_, _) => Script.Step(Fail);
        host.Script.Compensations["First"] = (_, _) => Script.Compensation(CompensationExecutionResult.Success);

        var id = await host.Enqueue("First", new TestPayload(1));
        await host.Process();

        Assert.Equal(SagaStatus.Compensating, (await host.Saga(id)).Status);
        // SingleAsync also asserts that the failure wrote exactly one inbox row.
        var error = await host.Db(db => db.SagaErrorInboxEntity.SingleAsync());
        Assert.Equal((id, "step Fail"), (error.SagaId, error.ErrorMessage));
        // This pass runs First's compensation, which succeeds.
        await host.Process();
        Assert.Equal(SagaStatus.Compensated, (await host.Saga(id)).Status);
        Assert.Equal(
            [(SagaStepHistoryResult.Failed, false), (SagaStepHistoryResult.Success, true)],
            (await host.History(id)).Select(h => (h.Result, h.IsCompensation)));
    }

    /// <summary>
    /// Each row gives the compensation outcome (null means none is registered unless throws is
    /// set), the error expected on the dead-lettered saga, and the expected number of error inbox
    /// rows.
    /// </summary>
    [Theory]
    [InlineData(CompensationExecutionResult.Fail, "compensation Fail", 2)]
    [InlineData(CompensationExecutionResult.Retry, "Compensation max attempts reached", 1)]
    [InlineData(null, "Compensation not found for step First", 1)]
    [InlineData(null, "compensation threw", 1, true)]
    public async Task A_compensation_that_fails_runs_out_or_is_missing_dead_letters(
        CompensationExecutionResult? compensation, string error, int inboxRows, bool throws = false)
    {
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:BackoffSettings:InitialDelay"] = "00:00:00" });
        var forwardRuns = 0;
        host.Script.Steps["First"] = (_, _) => { forwardRuns++; return Script.Step(Fail); };
        if (throws)
        {
            host.Script.Compensations["First"] = (_, _) => throw new InvalidOperationException("compensation threw");
        }
        else if (compensation is { } result)
        {
            // NextRetryAt is now, so a compensation Retry is due on the very next pass.
            host.Script.Compensations["First"] = (_, _) =>
                new CompensationResult { ExecutionResult = result, ErrorMessage = "compensation " + result, NextRetryAt = DateTimeOffset.UtcNow };
        }

        var id = await host.Enqueue("First", new TestPayload(1));
        // Four passes leave room for a retrying compensation to exhaust its attempts; the other
        // cases dead-letter sooner.
        await host.Process(4);

        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.DeadLettered, error), (saga.Status, saga.ErrorMessage));
        // A dead-lettered saga must have no next execution time, so it is never picked up again.
        Assert.Null(saga.NextExecutionAt);
        // A compensation retry, or one after it threw, runs the compensation again, never the forward step
        Assert.Equal(1, forwardRuns);
        Assert.Equal(inboxRows, await host.Db(db => db.SagaErrorInboxEntity.CountAsync()));
    }

    [Fact]
    public async Task A_step_that_throws_is_retried_then_dead_lettered_at_max_attempts()
    {
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:BackoffSettings:InitialDelay"] = "00:00:00" });
        host.Script.Steps["First"] = (_, _) => throw new InvalidOperationException("boom");

        var id = await host.Enqueue("First", new TestPayload(1));
        // An exception counts as an attempt: the saga returns to Pending with Attempts 1 and an
        // Error history entry carrying the exception message.
        await host.Process();

        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.Pending, 1), (saga.Status, saga.Attempts));
        var error = (await host.History(id)).Single();
        Assert.Equal((SagaStepHistoryResult.Error, "boom"), (error.Result, error.ErrorMessage));
        // The third throw is expected to reach max attempts, dead-letter the saga with the
        // exception message and mark the progress row Failed.
        await host.Process(2);

        saga = await host.Saga(id);
        Assert.Equal((SagaStatus.DeadLettered, "boom"), (saga.Status, saga.ErrorMessage));
        Assert.Equal(SagaStepProgressStatus.Failed, (await host.Db(db => db.SagaStepProgressEntity.SingleAsync())).Status);
    }

    [Theory]
    [InlineData("type", "Payload type No.Such.Payload, No.Such.Assembly not found")]
    [InlineData("null", "Failed to deserialize payload")]
    [InlineData("handler", "No orchestrator or handler found for saga type Test, step First")]
    [InlineData("step", "Step Missing not found in orchestrator")]
    public async Task A_saga_that_cannot_run_is_dead_lettered(string fault, string error)
    {
        await using var host = await SagaTestHost.Create();
        // The step case starts at a step the script lacks. The handler case enqueues a
        // choreography payload under the default saga type, for which nothing is registered.
        var id = await host.Enqueue(fault == "step" ? "Missing" : "First", fault == "handler" ? new ChoreographyPayload(1) : new TestPayload(1));
        // A JSON null body deserializes to null rather than failing to parse.
        var nullJson = "null"u8.ToArray();
        // Each SetProperty writes its column back unchanged unless its own fault was chosen, so
        // only one thing is broken per case.
        await host.Db(db => db.SagaOutboxEntity.ExecuteUpdateAsync(s => s
            .SetProperty(e => e.PayloadTypeName, e => fault == "type" ? "No.Such.Payload, No.Such.Assembly" : e.PayloadTypeName)
            .SetProperty(e => e.Payload, e => fault == "null" ? nullJson : e.Payload)));

        await host.Process();

        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.DeadLettered, error), (saga.Status, saga.ErrorMessage));
    }

    [Fact]
    public async Task A_step_past_its_deadline_records_timeout_and_compensates()
    {
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:StepTimeoutSeconds"] = "60" });
        host.Script.Steps["First"] = (_, _) => Script.Step(Success, "Second");
        // Second throws if it runs at all, so the test fails if the worker executes a step that is
        // past its deadline.
        host.Script.Steps["Second"] = (_, _) => throw new InvalidOperationException("a step past its deadline must not run");
        host.Script.Compensations["Second"] = (_, _) => Script.Compensation(CompensationExecutionResult.Success);

        var id = await host.Enqueue("First", new TestPayload(1));
        // One pass runs First and leaves the saga on Second with a fresh deadline.
        await host.Process();
        // Moving the deadline one second into the past makes Second overdue before it is picked
        // up.
        await host.Set(id, saga => saga.StepTimeoutAt = DateTimeOffset.UtcNow.AddSeconds(-1));
        // The first pass records Second's timeout and starts compensating, and the second pass
        // runs Second's compensation.
        await host.Process(2);

        Assert.Equal(SagaStatus.Compensated, (await host.Saga(id)).Status);
        // Index 1 is Second's entry, after First's Success.
        var timeout = (await host.History(id))[1];
        Assert.Equal(("Second", SagaStepHistoryResult.Timeout, "Step timeout exceeded"), (timeout.StepName, timeout.Result, timeout.ErrorMessage));
    }

    [Fact]
    public async Task A_saga_past_its_ttl_is_dead_lettered_without_running()
    {
        await using var host = await SagaTestHost.Create();
        host.Script.Steps["First"] = (_, _) => throw new InvalidOperationException("an expired saga must not run");

        // A 1 ms TTL followed by a 20 ms delay guarantees the saga has expired before the worker
        // sees it.
        var id = await host.Enqueue("First", new TestPayload(1), ttl: TimeSpan.FromMilliseconds(1));
        await Task.Delay(20);
        await host.Process();

        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.DeadLettered, SagaWorker.TtlExpiredErrorMessage), (saga.Status, saga.ErrorMessage));
        // No history at all: an expired saga is dead-lettered before any step is attempted.
        Assert.Empty(await host.History(id));
    }

    [Fact]
    public async Task No_write_revives_a_saga_dead_lettered_during_its_step()
    {
        await using var host = await SagaTestHost.Create();
        // Declared before the delegate so the step can capture the id, which is assigned after
        // enqueueing.
        Guid id = default;
        host.Script.Steps["First"] = (_, _) =>
        {
            // While the step runs, a separate write marks the saga dead-lettered, blocking
            // synchronously because the delegate is not async. The worker's later write for the
            // successful step must not move it to Second or revive its status.
            host.Set(id, saga => saga.Status = SagaStatus.DeadLettered).GetAwaiter().GetResult();
            return Script.Step(Success, "Second");
        };

        id = await host.Enqueue("First", new TestPayload(1));
        await host.Process();

        var saga = await host.Saga(id);
        Assert.Equal((SagaStatus.DeadLettered, "First"), (saga.Status, saga.CurrentStep));
    }

    [Fact]
    public void Retry_outlives_the_deadline_from_the_deadline_on_except_while_compensating()
    {
        // The deadline check is inclusive: a retry exactly at the deadline outlives it, while one
        // tick earlier does not. Compensating sagas and sagas without a deadline never count as
        // outliving one.
        var deadline = DateTimeOffset.UtcNow;
        var saga = NewSaga(SagaStatus.Processing, stepTimeoutAt: deadline);

        Assert.True(SagaWorker.RetryWouldOutliveStepDeadline(saga, deadline));
        Assert.False(SagaWorker.RetryWouldOutliveStepDeadline(saga, deadline.AddTicks(-1)));
        Assert.False(SagaWorker.RetryWouldOutliveStepDeadline(NewSaga(SagaStatus.Compensating, stepTimeoutAt: deadline), deadline.AddHours(1)));
        Assert.False(SagaWorker.RetryWouldOutliveStepDeadline(NewSaga(SagaStatus.Processing), deadline.AddHours(1)));
    }

    [Fact]
    public async Task First_step_deadline_keeps_the_length_set_at_creation_else_takes_the_settings()
    {
        await using var host = await SagaTestHost.Create(new() { ["SagaWorker:StepTimeoutSeconds"] = "30" });
        // The second host has no step timeout configured, giving the case where neither the saga
        // nor the settings supply a deadline.
        await using var withoutTimeout = await SagaTestHost.Create();
        // The cast reaches ResolveFirstStepTimeoutAt, which is a SagaWorker member rather than
        // part of ISagaWorker.
        var worker = await host.InScope(sp => Task.FromResult((SagaWorker)sp.GetRequiredService<ISagaWorker>()));
        var noSettings = await withoutTimeout.InScope(sp => Task.FromResult((SagaWorker)sp.GetRequiredService<ISagaWorker>()));
        // Placing now an hour after creation shows that results are measured from now and not from
        // the creation time.
        var now = DateTimeOffset.UtcNow.AddHours(1);
        var created = DateTimeOffset.UtcNow;

        // The deadline lies 5 minutes after creation, and that length is kept and measured from
        // now, giving now plus 5 minutes.
        Assert.Equal(now.AddMinutes(5), worker.ResolveFirstStepTimeoutAt(NewSaga(SagaStatus.Pending, created, created.AddMinutes(5)), now));
        // A deadline equal to the creation time is a zero length, so the worker falls back to the
        // 30 second setting.
        Assert.Equal(now.AddSeconds(30), worker.ResolveFirstStepTimeoutAt(NewSaga(SagaStatus.Pending, created, created), now));
        // Once StepStartedAt is set, the length from creation is ignored and the setting applies.
        Assert.Equal(now.AddSeconds(30), worker.ResolveFirstStepTimeoutAt(NewSaga(SagaStatus.Pending, created, created.AddMinutes(5), stepStartedAt: created), now));
        // With neither a deadline on the saga nor a configured timeout, there is no first-step
        // deadline.
        Assert.Null(noSettings.ResolveFirstStepTimeoutAt(NewSaga(SagaStatus.Pending), now));
    }

    /// <summary>
    /// Builds an in-memory entity for the helper tests; only status and the three timestamps vary,
    /// and the other fields are filler for required columns.
    /// </summary>
    private static SagaOutboxEntity NewSaga(
        SagaStatus status,
        DateTimeOffset? createdAt = null,
        DateTimeOffset? stepTimeoutAt = null,
        DateTimeOffset? stepStartedAt = null) => new()
    {
        Id = Guid.NewGuid(),
        SagaType = "Test",
        CurrentStep = "First",
        Status = status,
        CreatedAt = createdAt ?? DateTimeOffset.UtcNow,
        Payload = [],
        PayloadTypeName = typeof(TestPayload).AssemblyQualifiedName!,
        TenantId = Guid.Empty,
        IdempotencyKey = Guid.NewGuid(),
        StepTimeoutAt = stepTimeoutAt,
        StepStartedAt = stepStartedAt,
    };
}

public sealed record ChoreographyPayload(int Value);

/// <summary>
/// Fixes a saga type, step name and next step per subclass. Handle returns Success with that next
/// step, and Compensate returns Success.
/// </summary>
internal abstract class ChoreographyHandler(string sagaType, string stepName, string? nextStep) : ISagaChoreographyHandler<ChoreographyPayload>
{
    public string SagaType => sagaType;

    public string StepName => stepName;

    public Task<SagaStepResult> Handle(SagaContext context, ChoreographyPayload payload, CancellationToken cancellationToken) =>
        Task.FromResult(Script.Step(Success, nextStep));

    public Task<CompensationResult> Compensate(SagaContext context, ChoreographyPayload payload, CancellationToken cancellationToken) =>
        Task.FromResult(Script.Compensation(CompensationExecutionResult.Success));
}

/// <summary>
/// Claims step First for saga type Other and points at step Unknown, so choosing it for a Chore
/// saga would lead the saga away from Second.
/// </summary>
internal sealed class OtherSagaFirstHandler() : ChoreographyHandler("Other", "First", "Unknown");

internal sealed class FirstHandler() : ChoreographyHandler("Chore", "First", "Second");

/// <summary>
/// A null next step is expected to end the saga as Completed after Second.
/// </summary>
internal sealed class SecondHandler() : ChoreographyHandler("Chore", "Second", null);
