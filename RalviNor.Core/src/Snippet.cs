namespace RalviNor.Core;

/// <summary>A trigger phrase and the text it expands to.</summary>
public sealed record Snippet(string Trigger, string Expansion);
