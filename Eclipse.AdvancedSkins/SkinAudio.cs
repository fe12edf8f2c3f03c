using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// An outfit's sounds: cues by key, and the native sound events that a cue replaces.
    /// </summary>
    public sealed class SkinSoundProfile
    {
        public Dictionary<string, SkinSound> Cues { get; } = new Dictionary<string, SkinSound>();

        public Dictionary<string, string> NativeEventReplacements { get; } = new Dictionary<string, string>();
    }

    public sealed class SkinSound
    {
        public string Id { get; set; }

        public string Anchor { get; set; }

        public string Provenance { get; set; }

        public WwiseEventSoundAsset Asset { get; set; }

        public float Gain { get; set; }

        public float MinDistance { get; set; }

        public float MaxDistance { get; set; }

        public float Cooldown { get; set; }

        public int MaxVoices { get; set; }
    }

    public sealed class WwiseEventSoundAsset
    {
        public string BankId { get; set; }

        public string[] Events { get; set; }
    }

    public sealed class WwiseSkinEvent
    {
        public WwiseSkinEvent(string name, float gain, float minDistance, float maxDistance)
        {
            Name = name;
            Gain = gain;
            MinDistance = minDistance;
            MaxDistance = maxDistance;
        }

        public string Name { get; }

        public float Gain { get; }

        public float MinDistance { get; }

        public float MaxDistance { get; }
    }

    /// <summary>
    /// A sound bank's bytes and the events it declares.
    /// </summary>
    public sealed class WwiseSkinBank
    {
        public WwiseSkinBank(string name, byte[] data, string sha256, string wwiseVersion, string routing, WwiseSkinEvent[] events)
        {
            Name = name;
            Data = data;
            Sha256 = sha256;
            WwiseVersion = wwiseVersion;
            Routing = routing;
            Events = events;
        }

        public string Name { get; }

        public byte[] Data { get; }

        public string Sha256 { get; }

        public string WwiseVersion { get; }

        public string Routing { get; }

        public WwiseSkinEvent[] Events { get; }
    }

    /// <summary>
    /// Plays the events of one bank through the sound engine. The bank's bytes are loaded once, however
    /// many backends share it.
    /// </summary>
    public sealed class WwiseSkinSoundBackend
    {
        private static readonly HashSet<string> loaded = new HashSet<string>();
        private readonly WwiseSkinBank bank;

        public WwiseSkinSoundBackend(WwiseSkinBank bank)
        {
            this.bank = bank;
            if (loaded.Add(bank.Name)) AkSoundEngine.LoadBankMemoryCopy(bank.Name, bank.Data, out _);
        }

        /// <summary>
        /// Posts the event on the anchor with the event's gain and returns the playing id, or 0 when
        /// the bank does not declare the event.
        /// </summary>
        public uint Post(string eventName, GameObject anchor)
        {
            var declared = Array.Find(bank.Events, e => e.Name == eventName);
            if (declared == null) return 0;
            AkSoundEngine.SetRTPCValue("Volume", declared.Gain, anchor);
            return AkSoundEngine.PostEvent(eventName, anchor);
        }

        public void Stop(uint playingId)
        {
            AkSoundEngine.StopPlayingID(playingId);
        }
    }

    /// <summary>
    /// Plays a profile's cues: no anchor, no sound; a cue is not repeated within its cooldown; at most
    /// MaxVoices voices of one cue play at once, the oldest being stopped.
    /// </summary>
    public sealed class SkinAudioRouter
    {
        private readonly WwiseSkinSoundBackend backend;
        private readonly Func<string, Transform> anchorFor;
        private readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        private readonly Dictionary<string, Queue<uint>> voices = new Dictionary<string, Queue<uint>>();

        public SkinAudioRouter(SkinSoundProfile profile, WwiseSkinSoundBackend backend, Func<string, Transform> anchorFor)
        {
            Profile = profile;
            this.backend = backend;
            this.anchorFor = anchorFor;
        }

        public SkinSoundProfile Profile { get; }

        /// <summary>
        /// Returns the playing id, or 0 when nothing started.
        /// </summary>
        public uint Play(string cue)
        {
            if (cue == null || !Profile.Cues.TryGetValue(cue, out var sound)) return 0;
            var anchor = anchorFor(sound.Anchor);
            float now = Time.unscaledTime;
            if (!anchor || (lastPlayed.TryGetValue(cue, out float last) && now - last < sound.Cooldown)) return 0;
            uint id = backend.Post(sound.Asset.Events[0], anchor.gameObject);
            if (id == 0) return 0;
            lastPlayed[cue] = now;
            if (!voices.TryGetValue(cue, out var playing)) voices[cue] = playing = new Queue<uint>();
            playing.Enqueue(id);
            while (playing.Count > sound.MaxVoices) backend.Stop(playing.Dequeue());
            return id;
        }
    }

    /// <summary>
    /// What a hooked native sound call does: Forward plays the native sound; SuppressNative returns
    /// PlayingId in place of the native id.
    /// </summary>
    public struct NativeSoundDecision
    {
        public static readonly NativeSoundDecision Forward = default(NativeSoundDecision);

        public bool SuppressNative { get; private set; }

        public uint PlayingId { get; private set; }

        public static NativeSoundDecision Suppress(uint playingId)
        {
            return new NativeSoundDecision { SuppressNative = true, PlayingId = playingId };
        }
    }
}
