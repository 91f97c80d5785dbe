using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

/// <summary>Faults found by running the Core jobs on input written here, one test per mend.</summary>
public sealed class CoreReviewTests
{
    /// <summary>A cleanup model that gives one fixed reply.</summary>
    private sealed class Reply(string text) : ICleanupEngine
    {
        public string DisplayName => "reply";

        public Task<string> CompleteAsync(string system, string userPrefix, string user, int maxTokens, CancellationToken cancellationToken = default)
            => Task.FromResult(text);
    }

    [Fact]
    public async Task CommandThatOnlyReflowsTheSelectionLeavesItUnchanged()
    {
        var pipeline = new DictationPipeline(new Reply("Hallo Frau Meyer, ich komme morgen um zehn."), new PromptBuilder("", ""));

        var result = await pipeline.CommandAsync("korrigier das", "Hallo Frau Meyer,\nich komme morgen um zehn.", 0, new PipelineOptions());

        Assert.True(result.CommandUnchanged);
    }

    [Fact]
    public async Task ReplyOfUnderAQuarterOfTheWordsIsRejected()
    {
        // Ten words allow no fewer than three back.
        var pipeline = new DictationPipeline(new Reply("Treffen morgen."), new PromptBuilder("", ""));

        var result = await pipeline.CleanupAsync("wir treffen uns morgen um zehn uhr im büro oben", 0, new PipelineOptions());

        Assert.False(result.UsedLlm);
        Assert.Equal("wir treffen uns morgen um zehn uhr im büro oben", result.FinalText);
    }

    [Fact]
    public void StableBoundaryKeepsTheEarliestOfEqualGaps()
    {
        // A 10 s rest looks for gaps between 6 and 8 s; both gaps here are 1 s wide.
        TimedWord[] words = [new("eins", 5.5, 6), new("zwei", 6.5, 7), new("drei", 7.5, 8)];

        Assert.Equal(6.25, ChunkedDictation.StableBoundary(words, 10));
    }
}
