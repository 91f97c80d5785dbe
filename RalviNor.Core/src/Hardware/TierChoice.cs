namespace RalviNor.Core.Hardware;

/// <summary>A model and the device it runs on, with the reason they were chosen.</summary>
public sealed record TierChoice(TierModel Model, TierDevice Device, string Reason);
