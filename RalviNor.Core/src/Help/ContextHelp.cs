namespace RalviNor.Core.Help;

/// <summary>
/// What one button tells you about itself: a line of text and the chapter
/// that goes further.
/// </summary>
/// <param name="Text">The shared line.</param>
/// <param name="Chapter">The chapter that goes further, or null.</param>
/// <param name="Windows">The line as it reads on Windows, or null to use the shared line.</param>
/// <param name="Mac">The line as it reads on other platforms, or null to use the shared line.</param>
public sealed record ContextItem(string Text, string? Chapter,
                                 string? Windows = null, string? Mac = null)
{
    /// <summary>The item as it reads on one platform: the platform's own
    /// line where it has one, the shared line everywhere else.</summary>
    public ContextItem ForPlatform(string platform)
        => this with { Text = (platform == "windows" ? Windows : Mac) ?? Text };
}

/// <summary>Context help: a link to more, and an item per control.</summary>
public sealed record ContextHelp(string MoreLink, IReadOnlyDictionary<string, ContextItem> Items);
