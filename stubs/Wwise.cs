// Stand-in for the game's Wwise sound engine: banks loaded from memory, event ids, posting and
// stopping events. No audio is produced; every post and stop is written to Log for the host to read.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1,
    AK_Fail = 2
}

public struct AkEventIdArg
{
    public readonly uint id;

    public AkEventIdArg(uint id)
    {
        this.id = id;
    }

    public static explicit operator uint(AkEventIdArg arg) => arg.id;
}

public sealed class AkLogEntry
{
    public string Event;
    public GameObject Target;
    public uint PlayingId;
    public float Volume;
    public bool Stopped;
}

public static class AkSoundEngine
{
    public static readonly List<AkLogEntry> Log = new List<AkLogEntry>();
    private static readonly Dictionary<uint, string> names = new Dictionary<uint, string>();
    private static readonly Dictionary<(GameObject, string), float> parameters = new Dictionary<(GameObject, string), float>();
    private static uint nextPlayingId;

    /// <summary>
    /// FNV-1 32-bit hash of the lower-cased name.
    /// </summary>
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name.ToLowerInvariant())
        {
            hash *= 16777619;
            hash ^= (byte)c;
        }
        names[hash] = name;
        return hash;
    }

    public static AKRESULT LoadBankMemoryCopy(string bankName, byte[] data, out uint bankId)
    {
        bankId = GetIDFromString(bankName);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetRTPCValue(string name, float value, GameObject target)
    {
        parameters[(target, name)] = value;
        return AKRESULT.AK_Success;
    }

    public static uint PostEvent(string eventName, GameObject target)
    {
        parameters.TryGetValue((target, "Volume"), out float volume);
        Log.Add(new AkLogEntry { Event = eventName, Target = target, PlayingId = ++nextPlayingId, Volume = volume });
        return nextPlayingId;
    }

    /// <summary>
    /// Posts an event by id; the log names it when its name was hashed here before.
    /// </summary>
    public static uint PostEvent(uint eventId, GameObject target)
    {
        return PostEvent(names.TryGetValue(eventId, out var name) ? name : eventId.ToString(), target);
    }

    public static void StopPlayingID(uint playingId)
    {
        var posted = Log.Find(entry => entry.PlayingId == playingId && !entry.Stopped);
        Log.Add(new AkLogEntry { Event = posted?.Event, Target = posted?.Target, PlayingId = playingId, Stopped = true });
    }
}
