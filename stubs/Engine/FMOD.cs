// Stand-in for FMOD (Core API, namespace FMOD), FMOD Studio (FMOD.Studio) and the FMOD for Unity
// integration (FMODUnity): no audio output. Sounds are made from existing files only, channels play
// until stopped or their sound is released, events play by GUID, and what played is recorded.
// Handles are int ids into static tables, cleared when the engine loop resets.
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_INVALID_HANDLE,
        ERR_STUDIO_NOT_LOADED,
    }

    [global::System.Flags]
    public enum MODE : uint
    {
        LOOP_OFF = 0x00000001,
        LOOP_NORMAL = 0x00000002,
        LOOP_BIDI = 0x00000004,
        _2D = 0x00000008,
        _3D = 0x00000010,
        CREATESAMPLE = 0x00000100,
        _3D_LINEARROLLOFF = 0x00200000,
        _3D_LINEARSQUAREROLLOFF = 0x00400000,
    }

    public struct VECTOR
    {
        public float x, y, z;

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position, forward, up;
    }

    public struct GUID : global::System.IEquatable<GUID>
    {
        readonly global::System.Guid _g;

        GUID(global::System.Guid g) { _g = g; }

        /// <summary>Reads the "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}" form (braces optional); throws on other text.</summary>
        public static GUID Parse(string s) => new GUID(global::System.Guid.Parse(s));

        public bool Equals(GUID other) => _g == other._g;
        public override bool Equals(object o) => o is GUID g && Equals(g);
        public override int GetHashCode() => _g.GetHashCode();
        public override string ToString() => _g.ToString("B");
    }

    /// <summary>Stand-in extra: what a channel or event instance was set to, for tests to read.</summary>
    public sealed class PlayState
    {
        // the sound's file path for a channel, the "{guid}" text for an event
        public string Source;
        // the channel group's name ("master" or a bus path); null for an event
        public string Group;
        public bool Playing, Paused;
        public float Volume = 1f, Pitch = 1f, MinDistance = 1f, MaxDistance = 10000f;
        public MODE Mode;
        public int LoopCount;
        public VECTOR Position;
        internal int Sound;
        internal bool Heard;
    }

    // The handle tables behind the structs.
    static class Registry
    {
        internal sealed class SoundEntry
        {
            public string Path;
            public MODE Mode;
            public float Min = 1f, Max = 10000f;
        }

        internal sealed class BusEntry
        {
            public string Path;
            public bool LockAsked;
            public int Group;
        }

        internal static readonly List<string> Played = new List<string>();
        internal static readonly Dictionary<int, SoundEntry> Sounds = new Dictionary<int, SoundEntry>();
        internal static readonly Dictionary<int, PlayState> Channels = new Dictionary<int, PlayState>();
        internal static readonly Dictionary<int, PlayState> Events = new Dictionary<int, PlayState>();
        internal static readonly List<string> Groups = new List<string> { null, "master" };
        internal static readonly List<BusEntry> Buses = new List<BusEntry> { null };
        static int _next;

        static Registry() { EngineLoop.Resetting += Clear; }

        internal static int Next() => ++_next;

        static void Clear()
        {
            Played.Clear(); Sounds.Clear(); Channels.Clear(); Events.Clear();
            Groups.RemoveRange(2, Groups.Count - 2);
            Buses.RemoveRange(1, Buses.Count - 1);
        }

        // a channel that is stopped, or whose sound was released, is stale
        internal static PlayState Live(int channel)
            => Channels.TryGetValue(channel, out var c) && c.Playing ? c : null;

        internal static void Hear(PlayState c)
        {
            if (c.Heard || c.Paused) return;
            c.Heard = true;
            Played.Add("sound " + c.Source);
        }
    }

    public struct System
    {
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            if (string.IsNullOrEmpty(name) || !global::System.IO.File.Exists(name)) return RESULT.ERR_FILE_NOTFOUND;
            int id = Registry.Next();
            Registry.Sounds[id] = new Registry.SoundEntry { Path = name, Mode = mode };
            sound = new Sound(id);
            return RESULT.OK;
        }

        /// <summary>Without a channel group the channel plays on the master group.</summary>
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            if (!Registry.Sounds.TryGetValue(sound.id, out var s)) return RESULT.ERR_INVALID_HANDLE;
            int group = channelgroup.hasHandle() ? channelgroup.id : 1;
            if (group >= Registry.Groups.Count) return RESULT.ERR_INVALID_HANDLE;
            var c = new PlayState
            {
                Source = s.Path, Group = Registry.Groups[group], Playing = true, Paused = paused,
                Mode = s.Mode, MinDistance = s.Min, MaxDistance = s.Max, Sound = sound.id,
            };
            int id = Registry.Next();
            Registry.Channels[id] = c;
            Registry.Hear(c);
            channel = new Channel(id);
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = new ChannelGroup(1);
            return RESULT.OK;
        }
    }

    public struct Sound
    {
        internal readonly int id;

        internal Sound(int id) { this.id = id; }

        public bool hasHandle() => id != 0;

        public RESULT set3DMinMaxDistance(float min, float max)
        {
            if (!Registry.Sounds.TryGetValue(id, out var s)) return RESULT.ERR_INVALID_HANDLE;
            s.Min = min; s.Max = max;
            return RESULT.OK;
        }

        /// <summary>Frees the sound; the channels playing it stop.</summary>
        public RESULT release()
        {
            if (!Registry.Sounds.Remove(id)) return RESULT.ERR_INVALID_HANDLE;
            foreach (var c in Registry.Channels.Values)
                if (c.Sound == id) c.Playing = false;
            return RESULT.OK;
        }
    }

    public struct Channel
    {
        internal readonly int id;

        internal Channel(int id) { this.id = id; }

        public bool hasHandle() => id != 0;

        /// <summary>Stand-in extra: the channel's settings, or null for a channel never played.</summary>
        public PlayState State => Registry.Channels.TryGetValue(id, out var c) ? c : null;

        /// <summary>True while playing, paused or not; a stale channel gives ERR_INVALID_HANDLE.</summary>
        public RESULT isPlaying(out bool isplaying)
        {
            isplaying = Registry.Live(id) != null;
            return isplaying ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT stop()
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.Playing = false;
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.Paused = paused;
            Registry.Hear(c);
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.Volume = volume;
            return RESULT.OK;
        }

        public RESULT setPitch(float pitch)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.Pitch = pitch;
            return RESULT.OK;
        }

        /// <summary>A loop flag replaces the channel's loop flag; the other flags are added.</summary>
        public RESULT setMode(MODE mode)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            const MODE loops = MODE.LOOP_OFF | MODE.LOOP_NORMAL | MODE.LOOP_BIDI;
            if ((mode & loops) != 0) c.Mode &= ~loops;
            c.Mode |= mode;
            return RESULT.OK;
        }

        public RESULT setLoopCount(int loopcount)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.LoopCount = loopcount;
            return RESULT.OK;
        }

        /// <summary>
        /// The velocity argument is ignored in this stub, while FMOD uses it for Doppler.
        /// </summary>
        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.Position = pos;
            return RESULT.OK;
        }

        public RESULT set3DMinMaxDistance(float mindistance, float maxdistance)
        {
            var c = Registry.Live(id);
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            c.MinDistance = mindistance; c.MaxDistance = maxdistance;
            return RESULT.OK;
        }
    }

    public struct ChannelGroup
    {
        internal readonly int id;

        internal ChannelGroup(int id) { this.id = id; }

        public bool hasHandle() => id != 0;
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE,
    }

    public struct System
    {
        /// <summary>Carries out queued commands: a bus whose channel group was locked gets it now.</summary>
        public RESULT flushCommands()
        {
            foreach (var b in Registry.Buses)
            {
                if (b == null || !b.LockAsked || b.Group != 0) continue;
                Registry.Groups.Add(b.Path);
                b.Group = Registry.Groups.Count - 1;
            }
            return RESULT.OK;
        }
    }

    public struct Bus
    {
        internal readonly int id;

        internal Bus(int id) { this.id = id; }

        public RESULT lockChannelGroup()
        {
            if (id <= 0 || id >= Registry.Buses.Count) return RESULT.ERR_INVALID_HANDLE;
            Registry.Buses[id].LockAsked = true;
            return RESULT.OK;
        }

        public RESULT unlockChannelGroup()
        {
            if (id <= 0 || id >= Registry.Buses.Count) return RESULT.ERR_INVALID_HANDLE;
            Registry.Buses[id].LockAsked = false;
            Registry.Buses[id].Group = 0;
            return RESULT.OK;
        }

        /// <summary>The group exists only after lockChannelGroup and a flushCommands.</summary>
        public RESULT getChannelGroup(out ChannelGroup group)
        {
            group = default;
            if (id <= 0 || id >= Registry.Buses.Count) return RESULT.ERR_INVALID_HANDLE;
            int g = Registry.Buses[id].Group;
            if (g == 0) return RESULT.ERR_STUDIO_NOT_LOADED;
            group = new ChannelGroup(g);
            return RESULT.OK;
        }
    }

    public struct EventInstance
    {
        internal readonly int id;

        internal EventInstance(int id) { this.id = id; }

        /// <summary>False for the default instance and after release.</summary>
        public bool isValid() => Registry.Events.ContainsKey(id);

        public RESULT start()
        {
            if (!Registry.Events.TryGetValue(id, out var e)) return RESULT.ERR_INVALID_HANDLE;
            e.Playing = true;
            Registry.Played.Add("event " + e.Source + " start");
            return RESULT.OK;
        }

        /// <summary>
        /// Both stop modes end the event at once in this stub, while in FMOD ALLOWFADEOUT lets the
        /// event fade out first.
        /// </summary>
        public RESULT stop(STOP_MODE mode)
        {
            if (!Registry.Events.TryGetValue(id, out var e)) return RESULT.ERR_INVALID_HANDLE;
            if (e.Playing) Registry.Played.Add("event " + e.Source + " stop");
            e.Playing = false;
            return RESULT.OK;
        }

        /// <summary>
        /// This stub frees the instance at once, even while it plays, and records no stop. FMOD
        /// only marks the instance for release and destroys it once it has stopped.
        /// </summary>
        public RESULT release() => Registry.Events.Remove(id) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;

        public RESULT setVolume(float volume)
        {
            if (!Registry.Events.TryGetValue(id, out var e)) return RESULT.ERR_INVALID_HANDLE;
            e.Volume = volume;
            return RESULT.OK;
        }

        /// <summary>
        /// Only the position is kept in this stub. FMOD also applies the velocity, forward and up
        /// vectors.
        /// </summary>
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            if (!Registry.Events.TryGetValue(id, out var e)) return RESULT.ERR_INVALID_HANDLE;
            e.Position = attributes.position;
            return RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>Stand-in extra: what played, in order: "sound &lt;path&gt;" when a channel is first
        /// unpaused, "oneshot &lt;guid&gt;", "event &lt;guid&gt; start" / "stop". Cleared on EngineLoop.Reset.</summary>
        public static readonly List<string> Played = FMOD.Registry.Played;

        /// <summary>Stand-in extra: the channels played since the last reset, oldest first, with their settings.</summary>
        public static IEnumerable<FMOD.PlayState> Channels => FMOD.Registry.Channels.Values;

        /// <summary>
        /// This stub gives the default struct, not a live FMOD system. Its methods work off static
        /// tables, so every handle reaches the same state.
        /// </summary>
        public static FMOD.System CoreSystem => default;

        public static FMOD.Studio.System StudioSystem => default;

        /// <summary>Every path under "bus:/" is a bus; other paths throw.</summary>
        public static FMOD.Studio.Bus GetBus(string path)
        {
            if (path == null || !path.StartsWith("bus:/")) throw new global::System.ArgumentException("bus not found: " + path);
            var buses = FMOD.Registry.Buses;
            for (int i = 1; i < buses.Count; i++)
                if (buses[i].Path == path) return new FMOD.Studio.Bus(i);
            buses.Add(new FMOD.Registry.BusEntry { Path = path });
            return new FMOD.Studio.Bus(buses.Count - 1);
        }

        /// <summary>
        /// The position is ignored in this stub, while FMOD for Unity plays the event at that
        /// position.
        /// </summary>
        public static void PlayOneShot(FMOD.GUID guid, Vector3 position = default)
        {
            FMOD.Registry.Played.Add("oneshot " + guid);
        }

        /// <summary>
        /// Any GUID gives a valid instance in this stub, while FMOD for Unity throws
        /// EventNotFoundException for an event it cannot find.
        /// </summary>
        public static FMOD.Studio.EventInstance CreateInstance(FMOD.GUID guid)
        {
            int id = FMOD.Registry.Next();
            FMOD.Registry.Events[id] = new FMOD.PlayState { Source = guid.ToString() };
            return new FMOD.Studio.EventInstance(id);
        }
    }

    public static class RuntimeUtils
    {
        public static FMOD.ATTRIBUTES_3D To3DAttributes(Vector3 pos)
        {
            return new FMOD.ATTRIBUTES_3D
            {
                position = new FMOD.VECTOR { x = pos.x, y = pos.y, z = pos.z },
                forward = new FMOD.VECTOR { z = 1f },
                up = new FMOD.VECTOR { y = 1f },
            };
        }
    }
}
