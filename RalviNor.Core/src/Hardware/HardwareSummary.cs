namespace RalviNor.Core.Hardware;

/// <summary>What is known about the machine's hardware.</summary>
public sealed record HardwareSummary(
    double RamGb,
    bool Avx2,
    bool Avx512,
    int LogicalCores,
    double DiscreteGpuGb,
    string DiscreteGpuVendor,
    bool HasNpu);
