namespace RalviNor.Core.Notes;

/// <summary>Which artifact a shared or exported capture writes.</summary>
public enum NoteShare
{
    Note,
    Summary,
    Both,
}
