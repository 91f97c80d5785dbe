using RalviNor.Core;

namespace RalviNor.Cleanup;

/// <summary>
/// <see cref="ICleanupEngine"/> over a loaded <see cref="LlamaModel"/>. A single
/// <see cref="SemaphoreSlim"/> serialises every use of the model; a real request
/// (<see cref="CompleteAsync"/>, <see cref="LoadPrefixAsync"/>) takes priority over
/// background read-ahead and warm-up work.
/// </summary>
public sealed class LlamaCleanupEngine : ICleanupEngine, IDisposable
{
    private readonly LlamaModel model;
    private readonly SemaphoreSlim gate;
    private int waiting;

    public LlamaCleanupEngine(LlamaModel model)
    {
        this.model = model;
        gate = new SemaphoreSlim(1, 1);
    }

    /// <inheritdoc />
    public string DisplayName => model.DisplayName;

    /// <summary>The underlying model.</summary>
    public LlamaModel Model => model;

    /// <summary>Tokens the model has generated so far.</summary>
    public int GeneratedSoFar => model.GeneratedSoFar;

    /// <summary>Number of <see cref="CompleteAsync"/> calls that acquired the gate.</summary>
    public int Calls { get; set; }

    /// <inheritdoc />
    public async Task<string> CompleteAsync(string system, string userPrefix, string user, int maxTokens, CancellationToken cancellationToken = default)
    {
        // Raising the waiting count before queueing on the gate makes read-ahead and warm-up see
        // this request and stop, so it gets the gate next. The count is lowered once the gate is
        // taken or the wait fails.
        Interlocked.Increment(ref waiting);
        try { await gate.WaitAsync(cancellationToken).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref waiting); }
        try
        {
            // Only the caller holding the gate touches this counter, so the plain increment is
            // serialised.
            Calls++;
            return await Task.Run(() => model.Complete(system, userPrefix, user, maxTokens, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <inheritdoc />
    public async Task ReadAheadAsync(string system, string userPrefix, string user, CancellationToken cancellationToken = default)
    {
        // A read-ahead that finds a real request already waiting, or the gate busy,
        // backs off instead of queueing; it also stops once a real request arrives.
        if (Volatile.Read(ref waiting) > 0 || !await gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            await Task.Run(() =>
            {
                // The callback is polled during read-ahead, so work in progress stops as soon as a
                // real request queues or the token is cancelled.
                model.ReadAhead(system, userPrefix, user, () => Volatile.Read(ref waiting) > 0 || cancellationToken.IsCancellationRequested);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>One finished pass of <see cref="WarmAsync"/>.</summary>
    /// <param name="Computed">Prefixes that were computed.</param>
    /// <param name="Present">Prefixes that were already cached.</param>
    /// <param name="Interrupted">Prefix computations that were interrupted by a waiting
    /// request and retried.</param>
    public readonly record struct WarmResult(int Computed, int Present, int Interrupted);

    /// <summary>Compute the <c>system + user_prefix</c> prefixes of <paramref name="prompts"/>
    /// in order. Each pass waits while a real request is pending, and a pass that is
    /// interrupted is retried until it completes or <paramref name="cancellationToken"/>
    /// is cancelled.</summary>
    public async Task<WarmResult> WarmAsync(IReadOnlyList<PromptMessages> prompts, CancellationToken cancellationToken = default)
    {
        var computed = 0; var present = 0; var interrupted = 0;
        foreach (var prompt in prompts)
        {
            while (true)
            {
                // If a real request is already waiting, this warm-up backs off:
                while (Volatile.Read(ref waiting) > 0) await Task.Delay(50, cancellationToken).ConfigureAwait(false);

                int cachedTokens;
                // The waiting check above is only advisory; a real request can still arrive
                // between it and this wait, and the prefix callback then ends the pass early.
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // A cached prefix counts as present and leaves the retry loop without any
                    // model work.
                    if (model.HasPrefix(prompt.System, prompt.UserPrefix)) { present++; break; }
                    cachedTokens = await Task.Run(() => model.Prefix(prompt.System, prompt.UserPrefix, () => Volatile.Read(ref waiting) > 0 || cancellationToken.IsCancellationRequested), cancellationToken).ConfigureAwait(false);
                }
                finally { gate.Release(); }
                // A negative count means the prefix pass stopped early, either for a waiting
                // request or for cancellation; cancellation throws here, otherwise the same prompt
                // is tried again from the top.
                if (cachedTokens >= 0) { computed++; break; }
                cancellationToken.ThrowIfCancellationRequested();
                interrupted++;
            }
        }
        return new WarmResult(computed, present, interrupted);
    }

    /// <summary>Compute one prompt's <c>system + user_prefix</c> prefix as a real request,
    /// ahead of the call that will reuse it.</summary>
    public async Task LoadPrefixAsync(PromptMessages prompt, CancellationToken cancellationToken = default)
    {
        // Counted as waiting like CompleteAsync, so background work yields to this prefix load.
        Interlocked.Increment(ref waiting);
        try { await gate.WaitAsync(cancellationToken).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref waiting); }
        try
        {
            // No backoff callback: this is itself a real request.
            await Task.Run(() => model.Prefix(prompt.System, prompt.UserPrefix, null), cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Taking the gate first lets any running call finish before the model is disposed. It is
        // never released, since the semaphore is disposed straight after.
        gate.Wait();
        model.Dispose();
        gate.Dispose();
    }
}
