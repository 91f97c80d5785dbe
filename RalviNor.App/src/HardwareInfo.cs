using System.Globalization;
using System.Runtime.Intrinsics.X86;
using Microsoft.Win32;
using RalviNor.Core.Hardware;
using Windows.System.Power;

namespace RalviNor.App;

/// <summary>
/// What this PC brings for the language model: memory, processor features and graphics cards,
/// read once at start.
/// </summary>
internal sealed class HardwareInfo
{
    /// <summary>A graphics card as its driver registers it.</summary>
    /// <param name="Driver">The driver version, which decides whether a card that failed once may be tried again.</param>
    public sealed record Gpu(string Name, string Vendor, string Driver, double MemoryGb)
    {
        /// <summary>
        /// NVIDIA makes no integrated graphics; other cards count as discrete with dedicated memory
        /// beyond what an integrated one reserves.
        /// </summary>
        public bool Discrete => Vendor == "NVIDIA" || MemoryGb >= 4;
    }

    /// <summary>Display adapters, the device class every graphics driver registers under.</summary>
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Compute accelerators, the device class NPU drivers register under.</summary>
    private const string AcceleratorClass = @"SYSTEM\CurrentControlSet\Control\Class\{f01a9d53-3ff6-48d2-9f97-c8a7004be10c}";

    private double RamGb { get; init; }
    private bool HasNpu { get; init; }
    public IReadOnlyList<Gpu> Gpus { get; private init; } = [];

    /// <summary>The discrete card with the most memory, if there is one.</summary>
    public Gpu? BestDiscreteGpu => Gpus.Where(g => g.Discrete).MaxBy(g => g.MemoryGb);

    /// <summary>The cards with their drivers: a blocked card is only unblocked by another card or driver.</summary>
    public string Fingerprint => string.Join(" | ", Gpus.Select(g => $"{g.Name}@{g.Driver}"));

    public HardwareSummary Summary => new(
        RamGb,
        Avx2.IsSupported,
        Avx512F.IsSupported,
        Environment.ProcessorCount,
        BestDiscreteGpu?.MemoryGb ?? 0,
        BestDiscreteGpu?.Vendor ?? "",
        HasNpu);

    /// <summary>Whether the PC runs on its battery right now.</summary>
    public static bool OnBattery
    {
        get
        {
            try { return PowerManager.PowerSupplyStatus == PowerSupplyStatus.NotPresent; }
            catch (Exception) { return false; }
        }
    }

    public static HardwareInfo Read()
    {
        var memory = new Native.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
        return new HardwareInfo
        {
            // Gibibytes, as Windows shows them: an 8 GB PC reports a little under 8.
            RamGb = Native.GlobalMemoryStatusEx(ref memory) ? memory.ullTotalPhys / (1024.0 * 1024 * 1024) : 0,
            Gpus = Devices(DisplayClass, ReadGpu),
            HasNpu = Devices(AcceleratorClass, key => key.Name).Count > 0,
        };
    }

    /// <summary>A registered card; null for the Microsoft software adapters for remote and basic display.</summary>
    private static Gpu? ReadGpu(RegistryKey device)
    {
        var provider = device.GetValue("ProviderName") as string ?? "";
        if (device.GetValue("DriverDesc") is not string name || provider == "Microsoft")
            return null;
        var vendor = (name + " " + provider) switch
        {
            var text when text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) => "NVIDIA",
            var text when text.Contains("AMD", StringComparison.OrdinalIgnoreCase)
                          || text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) => "AMD",
            var text when text.Contains("Intel", StringComparison.OrdinalIgnoreCase) => "Intel",
            _ => provider,
        };
        var bytes = Bytes(device.GetValue("HardwareInformation.qwMemorySize"))
                    ?? Bytes(device.GetValue("HardwareInformation.MemorySize")) ?? 0;
        return new Gpu(name, vendor, device.GetValue("DriverVersion") as string ?? "", bytes / (1024.0 * 1024 * 1024));
    }

    /// <summary>What <paramref name="read"/> finds in each device key of a class: the numbered keys, not Properties or Configuration.</summary>
    private static List<T> Devices<T>(string deviceClass, Func<RegistryKey, T?> read) where T : class
    {
        var found = new List<T>();
        using var root = Registry.LocalMachine.OpenSubKey(deviceClass);
        foreach (var name in root?.GetSubKeyNames().Where(n => n.All(char.IsAsciiDigit)) ?? [])
        {
            // Some device keys are closed to normal users; they are skipped.
            try
            {
                using var key = root!.OpenSubKey(name);
                if (key is not null && read(key) is { } item) found.Add(item);
            }
            catch (System.Security.SecurityException) { }
        }
        return found;
    }

    /// <summary>The memory size as drivers write it: a number or its bytes.</summary>
    private static ulong? Bytes(object? value) => value switch
    {
        long q => (ulong)q,
        int d => (uint)d,
        byte[] { Length: >= 8 } b => BitConverter.ToUInt64(b),
        byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b),
        _ => null,
    };

    /// <param name="forUser">Short and in words for the settings page; otherwise complete for the log and the diagnostic report.</param>
    public string Describe(bool forUser = false)
    {
        var german = CultureInfo.GetCultureInfo("de-DE");
        var parts = new List<string>
        {
            string.Format(german, forUser ? "{0:0} GB Arbeitsspeicher" : "RAM {0:0.0} GB", RamGb),
            $"{Environment.ProcessorCount} Threads",
        };
        if (!forUser)
            parts.Add((Avx512F.IsSupported ? "AVX-512" : Avx2.IsSupported ? "AVX2" : "ohne AVX2") + (HasNpu ? ", NPU" : ""));
        parts.AddRange(Gpus.Select(g => forUser
            ? string.Format(german, "{0} ({1:0} GB)", g.Name, g.MemoryGb)
            : string.Format(german, "{0} ({1:0.0} GB, {2}, Treiber {3})", g.Name, g.MemoryGb, g.Discrete ? "eigene Karte" : "integriert", g.Driver)));
        if (Gpus.Count == 0) parts.Add("keine Grafikkarte erkannt");
        return string.Join(", ", parts);
    }
}
