// Stand-in for the game's mod API (namespace AGD.ModAPI): the plug-in interface, the context a mod is
// loaded with, the mod network and its byte writer and reader. ModContext, LoopbackNetwork and ModPlayer
// are stand-in extras for the host program and the tests: one process is both server and client.
using System;
using System.Collections.Generic;
using Character;

namespace AGD.ModAPI
{
    public interface IModPlugin
    {
        void OnLoad(IModContext context);
        void OnUnload();
    }

    public interface IModContext
    {
        string ModId { get; }
        string ModDirectory { get; }
        IModNetwork Network { get; }

        // ids are the game's own ("wet") or "modId:id" for an effect another mod registered
        bool TryGetStatusEffect(string id, out StatusEffectDefinition def);
    }

    public interface IModNetwork
    {
        void SendToClients(string message, Action<ModWriter> write);
        void SendToServer(string message, Action<ModWriter> write);
        bool RegisterServerHandler(string message, Action<IModPlayer, ModReader> handler);
        bool RegisterClientHandler(string message, Action<ModReader> handler);
    }

    public interface IModPlayer
    {
        int ClientId { get; }
    }

    // Writes the values of one message into a byte buffer.
    public class ModWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteFloat(float value)
        {
            _bytes.AddRange(BitConverter.GetBytes(value));
        }

        public void WriteBool(bool value)
        {
            _bytes.Add(value ? (byte)1 : (byte)0);
        }

        public void WriteInt(int value)
        {
            _bytes.AddRange(BitConverter.GetBytes(value));
        }

        public byte[] ToArray()
        {
            return _bytes.ToArray();
        }
    }

    // Reads the values back in the order they were written; reading past the end throws.
    public class ModReader
    {
        private readonly byte[] _bytes;
        private int _at;

        public ModReader(byte[] bytes)
        {
            _bytes = bytes ?? new byte[0];
        }

        public float ReadFloat()
        {
            Need(4);
            float v = BitConverter.ToSingle(_bytes, _at);
            _at += 4;
            return v;
        }

        public bool ReadBool()
        {
            Need(1);
            return _bytes[_at++] != 0;
        }

        public int ReadInt()
        {
            Need(4);
            int v = BitConverter.ToInt32(_bytes, _at);
            _at += 4;
            return v;
        }

        private void Need(int n)
        {
            if (_at + n > _bytes.Length) throw new InvalidOperationException("read past the end of the message");
        }
    }

    // Stand-in extra: the context the host hands to a mod's OnLoad.
    public class ModContext : IModContext
    {
        private readonly IDictionary<string, StatusEffectDefinition> _effects;

        public ModContext(string modId, string modDirectory, IModNetwork network, IDictionary<string, StatusEffectDefinition> effects)
        {
            ModId = modId;
            ModDirectory = modDirectory;
            Network = network;
            _effects = effects;
        }

        public string ModId { get; }
        public string ModDirectory { get; }
        public IModNetwork Network { get; }

        public bool TryGetStatusEffect(string id, out StatusEffectDefinition def)
        {
            def = null;
            if (_effects == null || id == null || !_effects.TryGetValue(id, out def) || def == null)
            {
                def = null;
                return false;
            }
            return true;
        }
    }

    // Stand-in extra: the host is server and its only client. A message goes straight to its handler;
    // a message with no handler is dropped. One handler per message: a second registration is refused.
    public class LoopbackNetwork : IModNetwork
    {
        private readonly IModPlayer _local;
        private readonly Dictionary<string, Action<IModPlayer, ModReader>> _server = new Dictionary<string, Action<IModPlayer, ModReader>>();
        private readonly Dictionary<string, Action<ModReader>> _client = new Dictionary<string, Action<ModReader>>();

        public LoopbackNetwork(IModPlayer local)
        {
            _local = local;
        }

        // Stand-in extra: every message sent, oldest first, as "clients <message>" or "server <message>".
        public List<string> Sent { get; } = new List<string>();

        public void SendToClients(string message, Action<ModWriter> write)
        {
            Sent.Add("clients " + message);
            Action<ModReader> handler;
            if (message == null || !_client.TryGetValue(message, out handler)) return;
            handler(new ModReader(Write(write)));
        }

        public void SendToServer(string message, Action<ModWriter> write)
        {
            Sent.Add("server " + message);
            Action<IModPlayer, ModReader> handler;
            if (message == null || !_server.TryGetValue(message, out handler)) return;
            handler(_local, new ModReader(Write(write)));
        }

        public bool RegisterServerHandler(string message, Action<IModPlayer, ModReader> handler)
        {
            if (message == null || handler == null || _server.ContainsKey(message)) return false;
            _server[message] = handler;
            return true;
        }

        public bool RegisterClientHandler(string message, Action<ModReader> handler)
        {
            if (message == null || handler == null || _client.ContainsKey(message)) return false;
            _client[message] = handler;
            return true;
        }

        private static byte[] Write(Action<ModWriter> write)
        {
            ModWriter w = new ModWriter();
            if (write != null) write(w);
            return w.ToArray();
        }
    }

    // Stand-in extra: a connected player.
    public class ModPlayer : IModPlayer
    {
        public ModPlayer(int clientId, string name)
        {
            ClientId = clientId;
            Name = name;
        }

        public int ClientId { get; }
        public string Name { get; }
    }
}
