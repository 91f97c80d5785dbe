namespace RalviNor.Core;

/// <summary>
/// What the tidy-up step needs from a language model: one chat completion, plus optional
/// preparation, warm-up and read-ahead steps that default to doing nothing.
/// </summary>
public interface ICleanupEngine
{
    string DisplayName { get; }

    /// <summary>
    /// Prepares the engine before first use, reporting progress. No-op by default.
    /// </summary>
    Task PrepareAsync(IProgress<double>? progress = null,
                      CancellationToken cancellationToken = default) => Task.CompletedTask;

    Task<string> CompleteAsync(string system, string userPrefix, string user, int maxTokens,
                               CancellationToken cancellationToken = default);

    /// <summary>
    /// Primes the model with the given <paramref name="prompts"/> ahead of the first
    /// <see cref="CompleteAsync"/>. No-op by default.
    /// </summary>
    Task WarmAsync(IReadOnlyList<PromptMessages> prompts,
                   CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Advances the prompt state with the live transcript while the user is still speaking, so that
    /// only a few tokens remain at send time. No-op on engines that do not support it.
    /// </summary>
    Task ReadAheadAsync(string system, string userPrefix, string user,
                        CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// How many tokens the last <see cref="CompleteAsync"/> had to process itself. 0 by default.
    /// </summary>
    int GeneratedSoFar => 0;
}
