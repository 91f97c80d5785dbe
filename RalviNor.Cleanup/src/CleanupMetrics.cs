namespace RalviNor.Cleanup;

/// <summary>Token counts and timings of one cleanup call.</summary>
public record CleanupMetrics(
    int PromptTokens,
    int CachedTokens,
    long PromptMs,
    int GeneratedTokens,
    long GenerateMs,
    long RestoreMs,
    int DraftedTokens = 0,
    int AcceptedTokens = 0,
    int ForwardPasses = 0,
    int Copied = 0,
    bool Speculated = false);
