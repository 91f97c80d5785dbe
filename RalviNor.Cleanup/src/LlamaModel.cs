using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using LLama;
using LLama.Common;
using LLama.Exceptions;
using LLama.Native;

namespace RalviNor.Cleanup;

/// <summary>
/// A GGUF model loaded with llama.cpp (through LLamaSharp) on one context and one sequence.
/// Chat completion is greedy and deterministic. The <c>system + user_prefix</c> part of a prompt
/// is stored as a state file <c>prefix-*</c> in the prefix cache folder and restored instead of
/// being evaluated again. Models with recurrent layers cannot cut their memory back to a shorter
/// prompt: they restore the whole prefix each time and do neither read-ahead nor lookup drafts.
/// Not thread-safe: <see cref="LlamaCleanupEngine"/> serialises every call.
/// </summary>
public sealed class LlamaModel : IDisposable
{
    /// <summary>Prompt tokens evaluated between two polls of a stop callback.</summary>
    private const int PollTokens = 128;

    /// <summary>Longest draft taken from the transcript or the read-ahead answer.</summary>
    private const int MaxDraft = 8;

    private static readonly object BackendGate = new();
    private static bool backendConfigured;

    private readonly LLamaWeights weights;
    private readonly LLamaContext context;
    private readonly string prefixCacheDir;
    private readonly string modelKey;
    private readonly string backendKey;

    /// <summary>The tokens whose state the context holds, from position 0.</summary>
    private readonly List<LLamaToken> evaluated = new();

    /// <summary>What the last read-ahead evaluated and the answer it generated for it.</summary>
    private (string System, string UserPrefix, string User, List<LLamaToken> Answer, bool Ended)? readAhead;

    private int generatedSoFar;

    /// <summary>
    /// Chooses the native backend once per process and forwards llama.cpp's log lines to
    /// <paramref name="log"/>. Later calls change nothing, since the library is then loaded.
    /// </summary>
    public static void ConfigureBackend(bool vulkan, Action<string> log)
    {
        lock (BackendGate)
        {
            if (backendConfigured) return;
            backendConfigured = true;
            NativeLibraryConfig.All
                .WithVulkan(vulkan)
                .WithAutoFallback(true)
                .WithLogCallback((level, message) =>
                {
                    var line = message.TrimEnd();
                    if (line.Length > 0) log(line);
                });
        }
    }

    /// <summary>Loads the GGUF file at <paramref name="modelPath"/>; throws when it cannot be loaded.</summary>
    /// <param name="gpuLayers">Layers offloaded to the GPU; 0 runs on the processor. More than 0 throws
    /// <see cref="NotSupportedException"/> when the backend cannot offload.</param>
    /// <param name="kvCacheInVram">Whether the KV cache lives on the GPU; null leaves llama.cpp's default.</param>
    /// <param name="backend">Names the device the model runs on; prefix states of other backends are not reused.</param>
    public LlamaModel(string modelPath, int gpuLayers, int threads, uint contextSize, string prefixCacheDir, bool? kvCacheInVram, string backend)
    {
        // Without GPU offload llama.cpp would quietly run on the processor; refusing lets the
        // caller fall back and report the processor itself.
        if (gpuLayers > 0 && !NativeApi.llama_supports_gpu_offload())
            throw new NotSupportedException("The loaded llama.cpp backend offers no GPU offload.");
        var parameters = new ModelParams(modelPath)
        {
            ContextSize = contextSize,
            GpuLayerCount = gpuLayers,
            Threads = threads,
            BatchThreads = threads,
            NoKqvOffload = kvCacheInVram == false,
        };
        weights = LLamaWeights.LoadFromFile(parameters);
        try { context = weights.CreateContext(parameters); }
        catch { weights.Dispose(); throw; }
        this.prefixCacheDir = prefixCacheDir;
        var file = new FileInfo(modelPath);
        modelKey = $"{file.Name}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        backendKey = backend;
        DisplayName = weights.Metadata.TryGetValue("general.name", out var name) && name.Length > 0
            ? name : Path.GetFileNameWithoutExtension(modelPath);
        // A pure recurrent model or a hybrid one with state-space layers keeps a running state that
        // cannot be cut back to an earlier position.
        IsHybrid = weights.NativeHandle.IsRecurrent || weights.Metadata.Keys.Any(key => key.Contains(".ssm."));
        // Chat templates that switch reasoning with enable_thinking get an empty think block after
        // the assistant turn opens, which turns the reasoning off.
        ThinkingOff = weights.Metadata.TryGetValue("tokenizer.chat_template", out var template) && template.Contains("enable_thinking");
    }

    /// <summary>The model's own name, or the file name when it has none.</summary>
    public string DisplayName { get; }

    /// <summary>Whether the model has recurrent layers (no read-ahead, no lookup, whole prefix restores).</summary>
    public bool IsHybrid { get; }

    /// <summary>Whether every answer starts with an empty think block.</summary>
    public bool ThinkingOff { get; }

    /// <summary>Tokens generated so far by the running <see cref="Complete"/>; readable from any thread.</summary>
    public int GeneratedSoFar => Volatile.Read(ref generatedSoFar);

    /// <summary>Token counts and timings of the last finished <see cref="Complete"/>.</summary>
    public CleanupMetrics? Last { get; private set; }

    /// <summary>
    /// Answers the chat <paramref name="system"/>, <paramref name="userPrefix"/> + <paramref name="user"/>
    /// with at most <paramref name="maxTokens"/> tokens. Throws <see cref="OperationCanceledException"/>
    /// when <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public string Complete(string system, string userPrefix, string user, int maxTokens, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Volatile.Write(ref generatedSoFar, 0);
        var prompt = Tokens(system, userPrefix, user);
        var ahead = readAhead is { } last && last.System == system && last.UserPrefix == userPrefix ? last.Answer : null;
        // Decoding is greedy, so a finished read-ahead of this very transcript already is the reply.
        if (readAhead is { Ended: true } done && ahead is not null && done.User == user && ahead.Count <= maxTokens)
        {
            readAhead = null;
            Volatile.Write(ref generatedSoFar, ahead.Count);
            Last = new CleanupMetrics(prompt.All.Count, prompt.All.Count, 0, ahead.Count, 0, 0, Copied: ahead.Count, Speculated: true);
            return Text(ahead);
        }
        readAhead = null;

        var restoreMs = Reuse(prompt, evaluateLast: true);
        var cached = evaluated.Count;
        var clock = Stopwatch.StartNew();
        if (!Evaluate(prompt.All, () => cancellationToken.IsCancellationRequested))
            cancellationToken.ThrowIfCancellationRequested();
        var promptMs = clock.ElapsedMilliseconds;

        clock.Restart();
        var answer = new List<LLamaToken>();
        var generation = Generate(answer, maxTokens, prompt.All[prompt.Prefix.Count..], ahead, publish: true,
            () => cancellationToken.IsCancellationRequested);
        cancellationToken.ThrowIfCancellationRequested();
        Last = new CleanupMetrics(prompt.All.Count, cached, promptMs, answer.Count, clock.ElapsedMilliseconds, restoreMs,
            generation.Drafted, generation.Accepted, generation.Passes, generation.Copied);
        return Text(answer);
    }

    /// <summary>
    /// Evaluates the prompt with the transcript so far and then answers it ahead of time, so that
    /// <see cref="Complete"/> has little left to do. Stops as soon as <paramref name="shouldStop"/>
    /// returns true. Does nothing on a hybrid model.
    /// </summary>
    public void ReadAhead(string system, string userPrefix, string user, Func<bool> shouldStop)
    {
        if (IsHybrid) return;
        var prompt = Tokens(system, userPrefix, user);
        readAhead = null;
        Reuse(prompt, evaluateLast: true);
        if (!Evaluate(prompt.All, shouldStop)) return;
        var answer = new List<LLamaToken>();
        var generation = Generate(answer, int.MaxValue, prompt.All[prompt.Prefix.Count..], null, publish: false, shouldStop);
        // An unfinished answer still serves Complete as a draft.
        readAhead = (system, userPrefix, user, answer, generation.Ended);
    }

    /// <summary>Whether the state of the <c>system + user_prefix</c> prefix is stored.</summary>
    public bool HasPrefix(string system, string userPrefix) => File.Exists(PrefixFile(PrefixText(system, userPrefix)));

    /// <summary>
    /// Brings the state of the <c>system + user_prefix</c> prefix into the context: restored when
    /// stored, else evaluated and stored. Returns the prefix's token count, or a negative number
    /// when <paramref name="shouldStop"/> ended the evaluation early.
    /// </summary>
    public int Prefix(string system, string userPrefix, Func<bool>? shouldStop)
    {
        var text = PrefixText(system, userPrefix);
        var tokens = context.Tokenize(text, true, true).ToList();
        var prompt = new Prompt(text, tokens, tokens);
        var file = PrefixFile(text);
        Reuse(prompt, evaluateLast: false);
        if (!Evaluate(tokens, shouldStop ?? (() => false))) return -1 - evaluated.Count;
        if (File.Exists(file)) return tokens.Count;
        Directory.CreateDirectory(prefixCacheDir);
        // Written under another name first, so a half-written state is never taken for a stored one.
        var partial = file + ".part";
        context.SaveState(partial, LLamaSeqId.Zero);
        File.Move(partial, file, overwrite: true);
        return tokens.Count;
    }

    public void Dispose()
    {
        context.Dispose();
        weights.Dispose();
    }

    /// <summary>A prompt's token list and the tokens of its <c>system + user_prefix</c> start.</summary>
    private sealed record Prompt(string PrefixText, List<LLamaToken> Prefix, List<LLamaToken> All);

    /// <summary>The chat prompt up to the end of <paramref name="userPrefix"/>; empty when the
    /// template does not keep the user message as it is.</summary>
    private string PrefixText(string system, string userPrefix)
    {
        // The template is applied to the whole chat and cut after the prefix; a marker stands for
        // the rest of the user message.
        const string marker = "\u0001";
        var chat = Chat(system, userPrefix + marker);
        var end = chat.IndexOf(userPrefix + marker, StringComparison.Ordinal);
        return end < 0 ? "" : chat[..(end + userPrefix.Length)];
    }

    /// <summary>The chat in the model's template: system, one user message, the assistant's turn.</summary>
    private string Chat(string system, string user)
    {
        var template = new LLamaTemplate(weights) { AddAssistant = true };
        template.Add("system", system);
        template.Add("user", user);
        var chat = Encoding.UTF8.GetString(template.Apply());
        return ThinkingOff ? chat + "<think>\n\n</think>\n\n" : chat;
    }

    /// <summary>
    /// The prompt's tokens: the prefix's tokens, then those of the rest, so that the prefix tokens
    /// are the same whatever transcript follows.
    /// </summary>
    private Prompt Tokens(string system, string userPrefix, string user)
    {
        var prefixText = PrefixText(system, userPrefix);
        var chat = Chat(system, userPrefix + user);
        if (prefixText.Length == 0 || !chat.StartsWith(prefixText, StringComparison.Ordinal))
            return new Prompt("", new List<LLamaToken>(), context.Tokenize(chat, true, true).ToList());
        var prefix = context.Tokenize(prefixText, true, true).ToList();
        var all = new List<LLamaToken>(prefix);
        all.AddRange(context.Tokenize(chat[prefixText.Length..], false, true));
        return new Prompt(prefixText, prefix, all);
    }

    /// <summary>File name of a prefix state: model, backend and prompt each leave a hash in it.</summary>
    private string PrefixFile(string prefixText) =>
        Path.Combine(prefixCacheDir, $"prefix-{Hash(modelKey, 8)}-{Hash(backendKey, 8)}-{Hash(prefixText, 16)}.state");

    private static string Hash(string text, int length) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..length];

    /// <summary>
    /// Brings the context to the longest usable start of <paramref name="prompt"/>: the tokens it
    /// already holds, or the stored prefix when that reaches further. With
    /// <paramref name="evaluateLast"/>, at least the last token is left to evaluate so that its
    /// logits are fresh. Returns the milliseconds spent restoring a stored state.
    /// </summary>
    private long Reuse(Prompt prompt, bool evaluateLast)
    {
        var keep = 0;
        while (keep < evaluated.Count && keep < prompt.All.Count && evaluated[keep] == prompt.All[keep]) keep++;
        if (evaluateLast && keep == prompt.All.Count) keep--;
        // A recurrent state cannot be cut back: anything but an extension starts over.
        if (IsHybrid && keep < evaluated.Count) keep = 0;
        var file = PrefixFile(prompt.PrefixText);
        var restorable = prompt.Prefix.Count > keep && (prompt.Prefix.Count < prompt.All.Count || !evaluateLast);
        if (restorable && File.Exists(file))
        {
            var clock = Stopwatch.StartNew();
            context.NativeHandle.MemoryClear(true);
            evaluated.Clear();
            context.LoadState(file, LLamaSeqId.Zero);
            evaluated.AddRange(prompt.Prefix);
            return clock.ElapsedMilliseconds;
        }
        if (keep == 0) context.NativeHandle.MemoryClear(true);
        else if (keep < evaluated.Count) context.NativeHandle.MemorySequenceRemove(LLamaSeqId.Zero, keep, -1);
        evaluated.RemoveRange(keep, evaluated.Count - keep);
        return 0;
    }

    /// <summary>
    /// Evaluates the tokens of <paramref name="tokens"/> the context does not hold yet, polling
    /// <paramref name="shouldStop"/> between chunks. Only the last token gets logits. Returns false
    /// when stopped early.
    /// </summary>
    private bool Evaluate(List<LLamaToken> tokens, Func<bool> shouldStop)
    {
        var batch = new LLamaBatch();
        while (evaluated.Count < tokens.Count)
        {
            if (shouldStop()) return false;
            var count = Math.Min(PollTokens, tokens.Count - evaluated.Count);
            batch.Clear();
            for (var i = evaluated.Count; i < evaluated.Count + count; i++)
                batch.Add(tokens[i], i, LLamaSeqId.Zero, i == tokens.Count - 1);
            Decode(batch);
            evaluated.AddRange(tokens.GetRange(evaluated.Count, count));
        }
        return true;
    }

    /// <summary>
    /// Generates greedily after the evaluated prompt into <paramref name="answer"/> until an end
    /// token, <paramref name="maxTokens"/>, a full context or <paramref name="shouldStop"/>. Each
    /// forward pass also checks a draft: the tokens that follow the answer's last tokens in the
    /// read-ahead answer (<paramref name="earlier"/>) or in <paramref name="transcript"/>; the
    /// ones the model agrees with are taken without a pass of their own.
    /// </summary>
    private (int Passes, int Drafted, int Accepted, int Copied, bool Ended) Generate(List<LLamaToken> answer, int maxTokens,
        List<LLamaToken> transcript, List<LLamaToken>? earlier, bool publish, Func<bool> shouldStop)
    {
        int passes = 0, drafted = 0, accepted = 0, copied = 0;
        var vocab = weights.Vocab;
        var batch = new LLamaBatch();
        var next = Best(-1);
        while (!next.IsEndOfGeneration(vocab))
        {
            if (answer.Count >= maxTokens || evaluated.Count >= context.ContextSize || shouldStop())
                return (passes, drafted, accepted, copied, false);
            answer.Add(next);
            if (publish) Volatile.Write(ref generatedSoFar, answer.Count);
            if (answer.Count == maxTokens) return (passes, drafted, accepted, copied, false);
            var room = Math.Min(MaxDraft, Math.Min(maxTokens - answer.Count, (int)context.ContextSize - evaluated.Count - 1));
            var (draft, fromEarlier) = IsHybrid ? (new List<LLamaToken>(), false) : Draft(answer, earlier, transcript, room);
            batch.Clear();
            batch.Add(next, evaluated.Count, LLamaSeqId.Zero, true);
            for (var i = 0; i < draft.Count; i++) batch.Add(draft[i], evaluated.Count + 1 + i, LLamaSeqId.Zero, true);
            Decode(batch);
            passes++;
            evaluated.Add(next);
            var taken = 0;
            next = Best(0);
            while (taken < draft.Count && next == draft[taken] && !next.IsEndOfGeneration(vocab))
            {
                answer.Add(next);
                evaluated.Add(next);
                next = Best(++taken);
            }
            drafted += draft.Count;
            accepted += taken;
            if (fromEarlier) copied += taken;
            // The rejected part of the draft leaves the context again.
            if (taken < draft.Count) context.NativeHandle.MemorySequenceRemove(LLamaSeqId.Zero, evaluated.Count, -1);
            if (publish) Volatile.Write(ref generatedSoFar, answer.Count);
        }
        return (passes, drafted, accepted, copied, true);
    }

    /// <summary>
    /// The tokens that follow the answer's last three, two or one tokens where these stand first
    /// in <paramref name="earlier"/> or else in <paramref name="transcript"/>, at most
    /// <paramref name="room"/> of them.
    /// </summary>
    private static (List<LLamaToken> Draft, bool FromEarlier) Draft(List<LLamaToken> answer, List<LLamaToken>? earlier, List<LLamaToken> transcript, int room)
    {
        if (room <= 0) return (new List<LLamaToken>(), false);
        for (var n = Math.Min(3, answer.Count); n > 0; n--)
        {
            foreach (var (source, fromEarlier) in new[] { (earlier, true), (transcript, false) })
            {
                if (source is null) continue;
                for (var at = n; at < source.Count; at++)
                {
                    var match = true;
                    for (var k = 1; k <= n && match; k++) match = source[at - k] == answer[^k];
                    if (match) return (source.GetRange(at, Math.Min(room, source.Count - at)), fromEarlier);
                }
            }
        }
        return (new List<LLamaToken>(), false);
    }

    private void Decode(LLamaBatch batch)
    {
        var result = context.Decode(batch);
        if (result != DecodeResult.Ok) throw new LLamaDecodeError(result);
    }

    /// <summary>The most likely token after the <paramref name="index"/>th token of the last batch (-1: its last).</summary>
    private LLamaToken Best(int index)
    {
        var logits = context.NativeHandle.GetLogitsIth(index);
        var best = 0;
        for (var i = 1; i < logits.Length; i++)
            if (logits[i] > logits[best]) best = i;
        return best;
    }

    private string Text(List<LLamaToken> tokens)
    {
        var decoder = new StreamingTokenDecoder(context);
        foreach (var token in tokens) decoder.Add(token);
        return decoder.Read();
    }
}
