/*
 * Lists the active capture or render endpoints as id/name records, reports the default endpoint's
 * name, and picks a device to open from a preferred id plus fallbacks. Listing and the
 * default-name query turn any failure into an empty list or null. Resolve is what both the
 * recorder and the sound player call to get a device.
 */
using NAudio.CoreAudioApi;

namespace RalviNor.App;

/// <summary>Mikrofone und Ausgabegeräte. Leer ist ein zulässiger Zustand.</summary>
internal static class AudioDevices
{
    public sealed record Device(string Id, string Name);

    public static IReadOnlyList<Device> Inputs() => List(DataFlow.Capture);

    public static IReadOnlyList<Device> Outputs() => List(DataFlow.Render);

    private static IReadOnlyList<Device> List(DataFlow flow)
    {
        // Any exception during enumeration is reported as an empty list instead of being thrown.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
                .Select(d => new Device(d.ID, d.FriendlyName))
                .ToList();
        }
        catch (Exception) { return []; }
    }

    public static string? DefaultName(DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Gives null both when no default exists for the Console role and when the query
            // throws.
            return enumerator.TryGetDefaultAudioEndpoint(flow, Role.Console, out var device) ? device.FriendlyName : null;
        }
        catch (Exception) { return null; }
    }

    public static MMDevice? Resolve(DataFlow flow, string? preferred, IEnumerable<string> fallbacks)
    {
        using var enumerator = new MMDeviceEnumerator();
        // The preferred id is tried first, and OfType drops null entries. With preferred null and
        // fallbacks "a","b", only "a" and then "b" are tried.
        foreach (var id in new[] { preferred }.Concat(fallbacks).OfType<string>())
        {
            try
            {
                var device = enumerator.GetDevice(id);
                // An unknown id makes GetDevice throw and is skipped; a device that is found but
                // not active is skipped too.
                if (device.State == DeviceState.Active) return device;
            }
            catch (Exception) { }
        }
        // Unlike the other methods, Resolve lets exceptions from creating the enumerator or from
        // this default query propagate.
        return enumerator.TryGetDefaultAudioEndpoint(flow, Role.Console, out var fallback) ? fallback : null;
    }
}
