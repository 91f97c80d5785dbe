namespace RalviNor.Core.Help;

/// <summary>
/// One step of the guided tour.
/// </summary>
public sealed record TourStep(
    string Id,
    string Title,
    string Instruction,
    string Say,
    string Success);

/// <summary>
/// A guided tour: its id and the words it speaks and shows.
/// </summary>
public sealed record HelpTour(
    string Id,
    TourContent Content);

/// <summary>
/// All the words a tour speaks and shows.
/// </summary>
public sealed record TourContent(
    string Title,
    string Intro,
    string StepLabel,
    string SayLabel,
    string Back,
    string Next,
    string Skip,
    string Finish,
    string DoneTitle,
    string DoneText,
    string OpenGuide,
    string Waiting,
    string NotYet,
    IReadOnlyList<TourStep> Steps,
    string? Package = null,
    string? Chapter = null);
