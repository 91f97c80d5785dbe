/*
 * Lowers every other process's audio sessions on the default multimedia render device to a fifth
 * of their volume, then sets them back. Lower stores each original volume by process id, both in
 * memory and in a JSON file under AppPaths.Data. Restore reapplies those volumes and clears both
 * stores. RestoreAfterCrash handles the case where the process ended before Restore ran: it reads
 * the leftover file and applies it. A second Lower before Restore does nothing.
 */
using System.IO;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace RalviNor.App;

/// <summary>
/// Senkt die Wiedergabe anderer Programme, solange diktiert wird.
/// </summary>
internal static class AudioDucker
{
    /// <summary>
    /// Multiplies each session's current volume: a session at 0.5 drops to 0.1.
    /// </summary>
    private const float Factor = 0.2f;
    /// <summary>
    /// Original volumes keyed by process id. A non-empty map means ducking is active, and Lower
    /// uses that as its guard.
    /// </summary>
    private static readonly Dictionary<uint, float> lowered = new();
    private static string StateFile => Path.Combine(AppPaths.Data, "ducked.json");

    public static void Lower()
    {
        if (lowered.Count > 0) return;                       // schon abgesenkt
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device)) return;
            var sessions = device.AudioSessionManager.Sessions;
            var ownPid = (uint)Environment.ProcessId;
            for (var i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                // Skips the system sounds session, sessions of this process and sessions reporting
                // process id 0.
                if (session.IsSystemSoundsSession || session.GetProcessID == ownPid || session.GetProcessID == 0) continue;
                // The volume is stored before it is lowered, so the saved value is the original.
                lowered[session.GetProcessID] = session.SimpleAudioVolume.Volume;
                session.SimpleAudioVolume.Volume *= Factor;
            }
            // The file is written only if something was lowered, so its presence means volumes are
            // still reduced.
            if (lowered.Count > 0)
                File.WriteAllText(StateFile, JsonSerializer.Serialize(lowered));
        }
        catch (Exception ex) { Log.Write("Wiedergabe leiser stellen: " + ex.Message); }
    }

    public static void Restore()
    {
        // Applied to the sessions present now. Sessions that have vanished are ignored.
        if (lowered.Count > 0) Apply(lowered);
        // Clearing re-arms Lower's guard even when Apply failed.
        lowered.Clear();
        // File.Delete does not throw for a missing file, and other IO errors are ignored here.
        try { File.Delete(StateFile); } catch (IOException) { }
    }

    /// <summary>Nach einem Absturz zurückstellen, was ein Vorgang leiser stellte und noch hält.</summary>
    public static void RestoreAfterCrash()
    {
        try
        {
            if (!File.Exists(StateFile)) return;
            // If reading or parsing throws, the file is not deleted and stays for the next call.
            var saved = JsonSerializer.Deserialize<Dictionary<uint, float>>(File.ReadAllText(StateFile));
            if (saved != null) Apply(saved);
            File.Delete(StateFile);
            Log.Write("Lautstärke anderer Apps nach Absturz wiederhergestellt");
        }
        catch (Exception ex) { Log.Write("Lautstärke wiederherstellen: " + ex.Message); }
    }

    private static void Apply(IReadOnlyDictionary<uint, float> volumes)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device)) return;
            var sessions = device.AudioSessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                // Matching is by process id only. Any current session of a recorded process gets
                // the stored volume, including one opened after ducking.
                if (volumes.TryGetValue(session.GetProcessID, out var volume))
                    session.SimpleAudioVolume.Volume = volume;
            }
        }
        catch (Exception ex) { Log.Write("Lautstärke zurücksetzen: " + ex.Message); }
    }
}
