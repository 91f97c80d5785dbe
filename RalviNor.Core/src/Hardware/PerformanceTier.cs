/*
 * Picks a model and device from a hardware summary and adds a German reason string. Checks run in
 * order and the first match wins: no AVX2 or low RAM, then the GPU path, then the full model on
 * CPU, otherwise LektorKompakt.
 */
namespace RalviNor.Core.Hardware;

public static class PerformanceTier
{
    public const double GpuMinimumGb = 6;

    public static TierChoice Choose(HardwareSummary hardware, bool gpuVerified = false)
    {
        // The cutoff is 7.5 GB while the message says 8 GB, so a 7.9 GB machine with AVX2 passes.
        if (!hardware.Avx2 || hardware.RamGb < 7.5)
        {
            return new TierChoice(
                TierModel.RulesOnly,
                TierDevice.Cpu,
                !hardware.Avx2
                    ? "Prozessor ohne AVX2: nur Regeln, ohne Sprachmodell"
                    : "weniger als 8 GB Arbeitsspeicher: nur Regeln, ohne Sprachmodell");
        }

        // gpuVerified lets a non-NVIDIA card in; a card under 6 GB falls through to the CPU
        // checks.
        if (gpuVerified || hardware.DiscreteGpuVendor == "NVIDIA")
        {
            if (hardware.DiscreteGpuGb >= GpuMinimumGb)
            {
                return new TierChoice(
                    TierModel.Lektor,
                    TierDevice.Gpu,
                    $"Grafikkarte mit {hardware.DiscreteGpuGb:0} GB");
            }
        }

        // Example: 16 GB, no AVX-512 and 12 logical cores gives Lektor on CPU, reason "16 GB, 12
        // Threads".
        if (hardware.RamGb >= 15
            && (hardware.Avx512 || hardware.LogicalCores >= 12))
        {
            return new TierChoice(
                TierModel.Lektor,
                TierDevice.Cpu,
                $"{hardware.RamGb:0} GB, " +
                $"{(hardware.Avx512 ? "AVX-512" : $"{hardware.LogicalCores} Threads")}");
        }

        // Reaching here with 15 GB or more means neither AVX-512 nor 12 cores, hence the
        // older-processor reason.
        return new TierChoice(
            TierModel.LektorKompakt,
            TierDevice.Cpu,
            hardware.RamGb < 15
                ? $"{hardware.RamGb:0} GB Arbeitsspeicher: kleineres Modell"
                : $"älterer Prozessor ({hardware.LogicalCores} Threads, " +
                  "ohne AVX-512): kleineres Modell");
    }
}
