/*
 * Runs the llama.cpp cleanup engine end to end on a one-layer GGUF model that each test instance
 * writes into its own temporary folder. The constructor first asks a process-wide Lazy whether the
 * native library loads and skips the test if not, then writes the model; Dispose deletes the
 * folder, including stored prefixes. Tests build engines through Load with identical settings and
 * compare a fresh engine's answer with that of a warmed, restored or read-ahead engine, so they
 * rely on the same prompt giving the same text. Other tests cover the token limit, cancellation,
 * refused GPU layers and the pipeline's fallback when the model's reply is rejected.
 */
using System.Runtime.InteropServices;
using System.Text;
using LLama.Native;
using RalviNor.Cleanup;
using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

/// <summary>
/// The cleanup model over llama.cpp, run on a tiny llama-architecture GGUF with random weights that
/// the tests write themselves. Skipped where LLamaSharp's native library does not load (its
/// linux-arm64 build needs glibc 2.38).
/// </summary>
public sealed class LlamaModelTests : IDisposable
{
    const string SystemMessage = "Clean up the transcript.";
    /// <summary>
    /// The user message is split here: UserPrefix ends with the opening transcript tag and User
    /// carries the rest, so a stored prefix can cover the system message plus this fixed part while
    /// the dictated words vary.
    /// </summary>
    const string UserPrefix = "<context>\nApp: Mail\n</context>\n<transcript>";
    const string User = "wir sehen uns morgen</transcript>";

    /// <summary>
    /// Lazy runs the native probe once for every test instance; its value is null when the library
    /// loads and otherwise the skip reason shown by each test.
    /// </summary>
    static readonly Lazy<string?> NativeMissing = new(() =>
    {
        try
        {
            LlamaModel.ConfigureBackend(false, _ => { });
            // A cheap native call that makes the runtime load the library, so a missing or
            // incompatible build fails here, inside the try, and not in the middle of a test.
            NativeApi.llama_max_devices();
            return null;
        }
        catch (Exception failure)
        {
            // The inner exception's message is preferred when there is one and is cut at its first
            // period, so the skip reason stays one short clause; "Unable to load library. More
            // text" becomes "Unable to load library".
            var cause = (failure.InnerException ?? failure).Message.Split('.')[0];
            // The note about the arm64 build is appended only on Linux arm64, where the summary
            // says that build fails.
            return $"LLamaSharp's native library does not load on {RuntimeInformation.RuntimeIdentifier}" +
                (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 && OperatingSystem.IsLinux()
                    ? " (the linux-arm64 build in LLamaSharp.Backend.Cpu 0.30.0 needs glibc 2.38)" : "") + ": " + cause;
        }
    });

    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own model file and prefix
    /// folder and none sees another's stored prefixes.
    /// </summary>
    readonly string folder;
    string ModelPath => Path.Combine(folder, "tiny.gguf");
    /// <summary>
    /// Stored prefixes land here as prefix-* files; being inside folder, they are removed by
    /// Dispose along with the model.
    /// </summary>
    string PrefixDir => Path.Combine(folder, "prefixes");

    public LlamaModelTests()
    {
        // The skip throws before the folder exists, and Dispose is not called when a constructor
        // throws, so a skipped test leaves nothing behind.
        Skip.If(NativeMissing.Value is not null, NativeMissing.Value);
        folder = Directory.CreateTempSubdirectory("ralvinor-llama-").FullName;
        WriteTinyModel(ModelPath);
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// Every engine shares the model path and prefix folder, so a second Load in the same test
    /// finds prefixes an earlier engine stored; CPU only, two threads and a 512-token context keep
    /// it small.
    /// </summary>
    LlamaCleanupEngine Load() => new(new LlamaModel(ModelPath, gpuLayers: 0, threads: 2, contextSize: 512, PrefixDir, kvCacheInVram: null, backend: "cpu"));

    [SkippableFact]
    public async Task CompleteStopsAtMaxTokens()
    {
        using var engine = Load();
        var text = await engine.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 6);
        var last = engine.Model.Last!;
        Assert.NotEmpty(text);
        // The end tokens' output rows are cleared in WriteTinyModel, so generation runs to the
        // limit and exactly 6 tokens are counted.
        Assert.Equal(6, last.GeneratedTokens);
        Assert.Equal(6, engine.GeneratedSoFar);
        // A fresh engine has nothing in its context or prefix folder, so no prompt token is
        // reused.
        Assert.Equal(0, last.CachedTokens);
    }

    [SkippableFact]
    public void GpuLayersAreRefusedWhenTheBackendCannotOffload()
    {
        // Only meaningful on a backend without offload: asking for 99 GPU layers there must throw
        // NotSupportedException from the constructor.
        Skip.If(NativeApi.llama_supports_gpu_offload(), "this backend offers GPU offload");
        Assert.Throws<NotSupportedException>(() =>
            new LlamaModel(ModelPath, gpuLayers: 99, threads: 2, contextSize: 512, PrefixDir, kvCacheInVram: null, backend: "vulkan:test"));
    }

    [SkippableFact]
    public async Task StoredPrefixIsRestoredAndGivesTheSameAnswer()
    {
        using var fresh = Load();
        // The fresh engine's answer is the reference that the restored engine must reproduce
        // exactly.
        var expected = await fresh.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 8);

        using (var warming = Load())
        {
            var prompts = new[] { new PromptMessages(SystemMessage, UserPrefix, User) };
            // Warming the same prompt twice moves the count from the first field of WarmResult to
            // the second, so a second warm sees the prefix already held and does not build it
            // again.
            Assert.Equal(new LlamaCleanupEngine.WarmResult(1, 0, 0), await warming.WarmAsync(prompts));
            Assert.True(warming.Model.HasPrefix(SystemMessage, UserPrefix));
            // HasPrefix matches the exact prefix text; a shorter prefix with the same system
            // message is not found.
            Assert.False(warming.Model.HasPrefix(SystemMessage, "<transcript>"));
            Assert.Equal(new LlamaCleanupEngine.WarmResult(0, 1, 0), await warming.WarmAsync(prompts));
        }
        // One file after two warms confirms the repeated warm did not write a second copy.
        Assert.Single(Directory.GetFiles(PrefixDir, "prefix-*"));

        using var restoring = Load();
        var answer = await restoring.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 8);
        var last = restoring.Model.Last!;
        Assert.Equal(expected, answer);
        // The restored part covers more than 10 tokens but not the whole prompt, because the user
        // tail after the prefix still has to be evaluated.
        Assert.True(last.CachedTokens > 10 && last.CachedTokens < last.PromptTokens);
        // The second call keeps the prompt in the context and evaluates its last token only.
        await restoring.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 8);
        Assert.Equal(restoring.Model.Last!.PromptTokens - 1, restoring.Model.Last.CachedTokens);
    }

    [SkippableFact]
    public async Task ReadAheadAnswerIsCopiedIntoTheReply()
    {
        using var fresh = Load();
        var expected = await fresh.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 12);

        using var engine = Load();
        // The read-ahead runs before the completion; the answer must still equal the fresh one,
        // while Copied above zero and fewer than 12 forward passes show tokens were taken from it
        // instead of each costing its own pass.
        await engine.ReadAheadAsync(SystemMessage, UserPrefix, User);
        Assert.Equal(expected, await engine.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 12));
        var last = engine.Model.Last!;
        Assert.True(last.Copied > 0 && last.AcceptedTokens >= last.Copied && last.ForwardPasses < 12, last.ToString());
    }

    [SkippableFact]
    public async Task CancellationStopsTheCompletion()
    {
        using var engine = Load();
        using var cancel = new CancellationTokenSource();
        // Not awaited: the loop polls until the first token is counted, so the cancel lands
        // mid-generation; the IsCompleted check ends the wait if the task finishes or fails before
        // any token appears.
        var running = engine.CompleteAsync(SystemMessage, UserPrefix, User, maxTokens: 300, cancel.Token);
        while (engine.GeneratedSoFar == 0 && !running.IsCompleted) await Task.Delay(1);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        Assert.True(engine.GeneratedSoFar < 300);
    }

    [SkippableFact]
    public async Task PipelineRejectsTheRandomTextAndKeepsTheRules()
    {
        using var engine = Load();
        // With random weights the reply is nonsense, so the pipeline's checks should reject it.
        var pipeline = new DictationPipeline(engine, new PromptBuilder(SystemMessage, "Follow the instruction."));
        var options = new PipelineOptions();
        const string raw = "ähm also wir treffen uns morgen um zehn im büro";
        var result = await pipeline.CleanupAsync(raw, 0, options);
        // Exactly one model call shows the rejection does not trigger a retry.
        Assert.Equal(1, engine.Calls);
        Assert.False(result.UsedLlm);
        // The rejected result must equal a run with UseLlm turned off, so the fallback is the rule
        // passes' output.
        Assert.Equal((await pipeline.CleanupAsync(raw, 0, options with { UseLlm = false })).FinalText, result.FinalText);
    }

    /// <summary>
    /// Writes a GGUF v3 file of a one-layer llama model: 32-wide, random F32 weights, a vocabulary of
    /// control, byte and letter tokens, and a ChatML template. The output rows of the end tokens
    /// are zero, so the model never ends on its own.
    /// </summary>
    static void WriteTinyModel(string path)
    {
        const int embd = 32, ff = 64, heads = 4;
        // These five take ids 0 to 4, which the bos, eos and unknown ids below and the cleared
        // output rows refer to.
        var tokens = new List<string> { "<unk>", "<s>", "</s>", "<|im_start|>", "<|im_end|>" };
        var types = new List<int> { 2, 3, 3, 3, 3 };
        // One token per byte value, written as <0x00> to <0xFF>, after the five fixed ones.
        for (var b = 0; b < 256; b++) { tokens.Add($"<0x{b:X2}>"); types.Add(6); }
        // Single letters plus the word-start mark, and two whole-word pieces for words that occur
        // in User.
        foreach (var piece in "▁abcdefghijklmnopqrstuvwxyz".Select(c => c.ToString()).Concat(["▁wir", "▁uns"]))
        { tokens.Add(piece); types.Add(1); }

        // A fixed seed makes the written weights identical on every run, so answers compared
        // across engines come from the same model.
        var random = new Random(7);
        // Weights are uniform in [-0.5, 0.5); ones is used for the norm weights so they scale
        // nothing.
        float[] Values(int count, bool ones = false) =>
            Enumerable.Range(0, count).Select(_ => ones ? 1f : (float)random.NextDouble() - 0.5f).ToArray();
        var output = Values(embd * tokens.Count);
        // Each output row is embd floats starting at id * embd, so id 4 clears floats 128 to 159.
        foreach (var end in new[] { 2, 4 }) Array.Clear(output, end * embd, embd);
        var tensors = new List<(string Name, long[] Shape, float[] Data)>
        {
            ("token_embd.weight", [embd, tokens.Count], Values(embd * tokens.Count)),
            ("output_norm.weight", [embd], Values(embd, ones: true)),
            ("output.weight", [embd, tokens.Count], output),
            ("blk.0.attn_norm.weight", [embd], Values(embd, ones: true)),
            ("blk.0.ffn_norm.weight", [embd], Values(embd, ones: true)),
            ("blk.0.ffn_gate.weight", [embd, ff], Values(embd * ff)),
            ("blk.0.ffn_up.weight", [embd, ff], Values(embd * ff)),
            ("blk.0.ffn_down.weight", [ff, embd], Values(embd * ff)),
        };
        foreach (var name in new[] { "attn_q", "attn_k", "attn_v", "attn_output" })
            tensors.Add(($"blk.0.{name}.weight", [embd, embd], Values(embd * embd)));

        using var writer = new BinaryWriter(File.Create(path));
        // A GGUF string: uint64 byte length, then the UTF-8 bytes without a terminator.
        void Text(string text) { var bytes = Encoding.UTF8.GetBytes(text); writer.Write((ulong)bytes.Length); writer.Write(bytes); }
        // Pads the file to a 32-byte boundary, the alignment the tensor offsets below are rounded
        // to.
        void Pad() { while (writer.BaseStream.Position % 32 != 0) writer.Write((byte)0); }
        // GGUF value types: 4 uint32, 5 int32, 6 float32, 8 string, 9 array.
        var metadata = new List<(string Key, uint Type, Action Value)>
        {
            ("general.architecture", 8, () => Text("llama")),
            ("general.name", 8, () => Text("tiny")),
            ("llama.context_length", 4, () => writer.Write(2048u)),
            ("llama.embedding_length", 4, () => writer.Write((uint)embd)),
            ("llama.block_count", 4, () => writer.Write(1u)),
            ("llama.feed_forward_length", 4, () => writer.Write((uint)ff)),
            ("llama.attention.head_count", 4, () => writer.Write((uint)heads)),
            ("llama.attention.head_count_kv", 4, () => writer.Write((uint)heads)),
            ("llama.attention.layer_norm_rms_epsilon", 6, () => writer.Write(1e-5f)),
            ("tokenizer.ggml.model", 8, () => Text("llama")),
            ("tokenizer.ggml.tokens", 9, () => { writer.Write(8u); writer.Write((ulong)tokens.Count); tokens.ForEach(Text); }),
            ("tokenizer.ggml.scores", 9, () => { writer.Write(6u); writer.Write((ulong)tokens.Count); tokens.ForEach(_ => writer.Write(0f)); }),
            ("tokenizer.ggml.token_type", 9, () => { writer.Write(5u); writer.Write((ulong)types.Count); types.ForEach(writer.Write); }),
            ("tokenizer.ggml.bos_token_id", 4, () => writer.Write(1u)),
            ("tokenizer.ggml.eos_token_id", 4, () => writer.Write(4u)),
            ("tokenizer.ggml.unknown_token_id", 4, () => writer.Write(0u)),
            ("tokenizer.chat_template", 8, () => Text("{% for message in messages %}{{'<|im_start|>' + message['role'] + '\\n' + message['content'] + '<|im_end|>\\n'}}{% endfor %}{% if add_generation_prompt %}{{ '<|im_start|>assistant\\n' }}{% endif %}")),
        };
        // Header: magic, version 3, tensor count, metadata count, in that order.
        writer.Write("GGUF"u8);
        writer.Write(3u);
        writer.Write((ulong)tensors.Count);
        writer.Write((ulong)metadata.Count);
        // Each metadata entry is key string, uint32 value type, then the value; arrays write their
        // element type and uint64 count first.
        foreach (var (key, type, value) in metadata) { Text(key); writer.Write(type); value(); }
        // Offsets count from the start of the tensor data section, not from the file start.
        ulong offset = 0;
        foreach (var (name, shape, data) in tensors)
        {
            Text(name);
            writer.Write((uint)shape.Length);
            foreach (var size in shape) writer.Write((ulong)size);
            writer.Write(0u); // F32
            writer.Write(offset);
            // Rounds each tensor's byte size up to 32; a 32-float norm is 128 bytes and stays 128,
            // keeping offsets in step with the padding written after each tensor's data.
            offset += (ulong)(data.Length * 4 + 31) / 32 * 32;
        }
        // The data section starts aligned after the tensor descriptions.
        Pad();
        // Data is written in the same order as the descriptions, each padded, so the stored
        // offsets match.
        foreach (var (_, _, data) in tensors) { foreach (var value in data) writer.Write(value); Pad(); }
    }
}
