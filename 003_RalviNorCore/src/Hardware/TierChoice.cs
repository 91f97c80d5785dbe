namespace RalviNor.Core.Hardware;

/// <summary>The size of the model.</summary>
public enum TierModel
{
    /// <summary>
    /// Ordered from smallest to largest model.
    /// </summary>
    Tiny,
    Base,
    Small
}

/// <summary>Where the model runs.</summary>
public enum TierDevice
{
    /// <summary>
    /// Cpu needs no GPU; the others run on a discrete GPU.
    /// </summary>
    Cpu,
    Cuda,
    Vulkan
}

/// <summary>A model and the device it runs on, with the reason they were chosen.</summary>
public sealed record TierChoice(TierModel Model, TierDevice Device, string Reason);
