/*
 * Carries the co-op mode's traffic over Netcode named messages, with JSON bodies made by
 * JsonUtility. Register wires each message name to a handler. Host-only messages reach a client
 * through Receive and Deliver, while the host hands its own copy straight to the local handler
 * instead of sending it. Photo binaries are split by EnqueueChunks into a static queue that Tick
 * drains one chunk per interval, and OnPhotoBinChunk rebuilds them per sender. PingPlayers and
 * OnPing measure round trips using only the host's clock. All of this shared static state lives
 * for the session and is cleared by ResetChunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex
{
    /// <summary>
    /// Payload of a Skill message, sent by the host to every client or to chosen ones and applied
    /// by Passives.OnSkill on each receiver.
    /// </summary>
    [Serializable]
    internal class Skill
    {
        public string Kind;
        public int Target;
        public int By;
        public float X;
        public float Y;
        public float Z;
        public long Id;
        public string Text;
        public Vector3 A;
        public List<Vector3> Path = new List<Vector3>();
        public List<long> Ids = new List<long>();
    }

    [Serializable]
    internal class Reply
    {
        public string Kind;
        public string Reason;
        public bool Ok;
    }

    [Serializable]
    internal class Note
    {
        public string Label;
        public int Xp;
    }

    /// <summary>
    /// Position handoff that either side can send; the host relays it to the other clients only
    /// after Specialties.SentBy accepts the sender.
    /// </summary>
    [Serializable]
    internal class Grip
    {
        public int Player;
        public Vector3 PlayerPosition;
        public Vector3 ItemsPosition;
        public Vector3 ItemsRotation;
        public Vector3 CameraPosition;
        public Vector3 CameraRotation;
        public bool InShip;
        public bool InElevator;
        public List<long> Drop = new List<long>();
    }

    [Serializable]
    internal class Grant
    {
        public string Upgrade;
        public int Levels;
    }

    [Serializable]
    internal class GrantList
    {
        public List<Grant> Grants = new List<Grant>();
    }

    /// <summary>
    /// Every send checks NetworkManager.Singleton and its role first, so calling these before a
    /// session starts or on the wrong side does nothing.
    /// </summary>
    internal static class Net
    {
        internal const string StateMessage = "BrariDex.State";
        internal const string ReportMessage = "BrariDex.Report";
        internal const string AskMessage = "BrariDex.Ask";
        internal const string GrantMessage = "BrariDex.Grant";
        internal const string PingMessage = "BrariDex.Ping";
        internal const string SkillMessage = "BrariDex.Skill";
        internal const string GripMessage = "BrariDex.Grip";
        internal const string ReplyMessage = "BrariDex.Reply";
        internal const string NoteMessage = "BrariDex.Note";
        internal const string LogMessage = "BrariDex.Log";
        internal const string PhotoMessage = "BrariDex.Share";
        internal const string PhotoBinMessage = "BrariDex.ShareBin";
        /// <summary>
        /// The byte cap already limits a transfer to 2,621,440 / 32,768 = 80 chunks, which is below
        /// MaxChunks.
        /// </summary>
        private const int ChunkBytes = 32 * 1024;
        private const int MaxChunks = 96;
        private const int MaxReassembleBytes = 5 * 512 * 1024;
        private const float ChunkIntervalOrbit = 0.085f; // spread sends while the ship is in orbit
        private const float ChunkIntervalMoon = 0.18f; // slower while the ship is on a moon
        /// <summary>
        /// Numbers outgoing chunked transfers; a receiver keys on sender plus this id, so ids from
        /// different senders can't collide.
        /// </summary>
        private static int _nextTransferId = 1;
        private static readonly Queue<OutChunk> OutChunks = new Queue<OutChunk>();
        /// <summary>
        /// Keyed "sender:id" and holding only transfers of more than one chunk; Tick removes
        /// entries older than 90 seconds.
        /// </summary>
        private static readonly Dictionary<string, InTransfer> InTransfers = new Dictionary<string, InTransfer>();
        private static float _nextChunkPrune;
        private static float _nextChunkSend;

        internal static bool HasOutgoingChunks => OutChunks.Count > 0;
        internal static bool HasPendingTransfers => OutChunks.Count > 0 || InTransfers.Count > 0;

        private sealed class OutChunk
        {
            /// <summary>
            /// Used only when Targets is null, which is the client-to-host case.
            /// </summary>
            internal ulong SingleTarget;
            internal List<ulong> Targets;
            internal byte[] Packet;
        }

        private sealed class InTransfer
        {
            internal byte[][] Parts;
            internal int Received;
            internal int TotalBytes;
            internal float CreatedAt;
        }

        private static readonly string[] FromHost =
        {
            StateMessage, ReportMessage, GrantMessage, SkillMessage, ReplyMessage, NoteMessage, LogMessage,
        };

        /// <summary>
        /// Must run after the NetworkManager exists, because with no messaging manager it returns
        /// and registers nothing.
        /// </summary>
        internal static void Register()
        {
            var manager = NetworkManager.Singleton?.CustomMessagingManager;
            if (manager == null) return;
            foreach (string name in FromHost)
            {
                // The handler must know its own name to route, so it's built per name.
                string message = name;
                // Receive, not this lambda, decides whether the message is accepted.
                manager.RegisterNamedMessageHandler(message, (sender, reader) => Receive(message, sender, Read(reader)));
            }
            manager.RegisterNamedMessageHandler(AskMessage, (sender, reader) =>
            {
                // A client that receives an Ask ignores it; only the server acts on one.
                if (NetworkManager.Singleton.IsServer) Host.HandleAsk(sender, Parse<Ask>(Read(reader)));
            });
            manager.RegisterNamedMessageHandler(PingMessage, OnPing);
            manager.RegisterNamedMessageHandler(PhotoMessage, (sender, reader) =>
            {
                // Reads the length-prefixed form that Packed writes, capped at 4,718,592 bytes; a
                // null result means the body was malformed and is dropped.
                string json = Unpacked(reader, 9 * 512 * 1024);
                if (json == null) return;
                if (NetworkManager.Singleton.IsServer) PhotoShare.OnHost(sender, json);
                else if (sender == NetworkManager.ServerClientId) PhotoShare.Receive(json);
            });
            manager.RegisterNamedMessageHandler(PhotoBinMessage, OnPhotoBinChunk);
            manager.RegisterNamedMessageHandler(GripMessage, (sender, reader) =>
            {
                string json = Read(reader);
                var grip = Parse<Grip>(json);
                if (grip == null) return;
                if (!NetworkManager.Singleton.IsServer) { Specialties.OnGrip(grip); return; }
                // The host applies and relays a grip only when Specialties.SentBy accepts this
                // sender for it, and the relay skips the original sender.
                if (!Specialties.SentBy(sender, grip)) return;
                Specialties.OnGrip(grip);
                ToClients(GripMessage, json, except: sender);
            });
        }

        /// <summary>
        /// Accepted only on a client and only from the host. The host never takes these through the
        /// network because it delivers to itself directly.
        /// </summary>
        private static void Receive(string name, ulong sender, string json)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null) return;
            if (network.IsServer || sender != NetworkManager.ServerClientId) { Ignored(name, sender); return; }
            Deliver(name, json);
        }

        private static void Deliver(string name, string json)
        {
            // An unknown name falls through and does nothing. Typed messages can arrive as null
            // when Parse fails, and that null is passed on to the handler.
            switch (name)
            {
                case StateMessage: Client.OnState(json); break;
                case ReportMessage: Client.OnReport(json); break;
                case GrantMessage: Client.OnGrant(json); break;
                case SkillMessage: Passives.OnSkill(Parse<Skill>(json)); break;
                case ReplyMessage: Client.OnReply(Parse<Reply>(json)); break;
                case NoteMessage: Client.OnNote(Parse<Note>(json)); break;
                case LogMessage: Client.OnLog(Parse<LogList>(json)); break;
            }
        }

        // A client could send a host-only message type anyway; say so once every few seconds instead of staying silent.
        private static float _nextIgnored = -1f;

        /// <summary>
        /// A single shared timer covers every name and sender, so at most one warning is logged per
        /// five seconds of real time. It starts at -1 so the first warning always appears.
        /// </summary>
        private static void Ignored(string name, ulong sender)
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextIgnored) return;
            _nextIgnored = now + 5f;
            Plugin.Log.LogWarning($"Net: ignored a {name} message from client {sender}: only the host sends those");
        }

        // Diagnostic: feed the host a Skill from a pretend client, to watch it ignored.
        internal static void TestForged()
        {
            // Resets the limiter so this test's warning can't be suppressed. On the host Receive
            // rejects the message because IsServer is true, and on a client sender 99 isn't the
            // server, so either way it is ignored.
            _nextIgnored = -1f;
            Receive(SkillMessage, 99, JsonUtility.ToJson(new Skill { Kind = "heal" }));
            Plugin.Log.LogInfo($"Net: test forged Skill sent to the host as client 99 ({(NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer ? "host" : "not host")})");
        }

        // Diagnostic: the packed message body as the game would put it on the wire.
        internal static byte[] TestPack(string json, bool photo = false)
        {
            using FastBufferWriter writer = photo ? Packed(json) : Writer(json);
            // The bytes are copied out before the using declaration disposes the temporary writer.
            return writer.ToArray();
        }

        // Applies a grip locally and passes it on: the host to every client, a client to the host.
        internal static void Grip(Grip grip)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening) return;
            // Applied locally first because neither path below sends the grip back to this peer.
            Specialties.OnGrip(grip);
            string json = JsonUtility.ToJson(grip);
            // ToClients already skips the host, so the default exclusion leaves every client as a
            // target.
            if (network.IsServer) ToClients(GripMessage, json);
            else
            {
                using FastBufferWriter writer = Writer(json);
                network.CustomMessagingManager.SendNamedMessage(GripMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        internal static void SkillToAll(Skill skill)
        {
            // ToClients never includes the host, so the host applies the skill here itself.
            Passives.OnSkill(skill);
            ToClients(SkillMessage, JsonUtility.ToJson(skill));
        }

        internal static void State(string json)
        {
            // Unlike Report and SkillToAll, nothing is delivered locally here, so only clients
            // receive the state.
            ToClients(StateMessage, json);
        }

        // To just these clients (0 is the host, reached by local delivery; a gone one is skipped).
        internal static void SkillTo(IEnumerable<ulong> clients, Skill skill)
        {
            ToClientIds(clients, SkillMessage, JsonUtility.ToJson(skill));
        }

        internal static void SendReply(ulong client, Reply reply)
        {
            ToClientIds(new[] { client }, ReplyMessage, JsonUtility.ToJson(reply));
        }

        internal static void SendNote(ulong client, Note note)
        {
            ToClientIds(new[] { client }, NoteMessage, JsonUtility.ToJson(note));
        }

        internal static void SendLog(ulong client, LogList entries)
        {
            ToClientIds(new[] { client }, LogMessage, JsonUtility.ToJson(entries));
        }

        /// <summary>
        /// Duplicate ids are sent once and disconnected ids are skipped. For example, {0, 3, 3, 7}
        /// with 7 gone delivers locally once and sends one message to [3]. Only the host can call
        /// this usefully.
        /// </summary>
        internal static void ToClientIds(IEnumerable<ulong> clients, string name, string json)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || clients == null) return;
            var ids = new List<ulong>();
            bool toHost = false;
            foreach (ulong id in clients)
            {
                if (id == NetworkManager.ServerClientId) { toHost = true; continue; }
                if (!ids.Contains(id) && Connected(network, id)) ids.Add(id);
            }
            // Local delivery happens even when no remote client is left.
            if (toHost) Deliver(name, json); // the host is its own delivery
            if (ids.Count == 0) return;
            using FastBufferWriter writer = Writer(json);
            network.CustomMessagingManager.SendNamedMessage(name, ids, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static bool Connected(NetworkManager network, ulong client)
        {
            // A linear scan of the connected list, run once per requested id.
            foreach (ulong c in network.ConnectedClientsIds) if (c == client) return true;
            return false;
        }

        internal static void Report(DayReport report)
        {
            string json = JsonUtility.ToJson(report);
            // The host applies its own report first, then sends it to every client.
            Client.OnReport(json);
            ToClients(ReportMessage, json);
        }

        internal static void Grants(ulong client, GrantList grants)
        {
            string json = JsonUtility.ToJson(grants);
            // The host grants to itself by calling the handler directly rather than through a
            // message.
            if (client == NetworkManager.ServerClientId) { Client.OnGrant(json); return; }
            ToClient(client, GrantMessage, json);
        }

        internal static void ToHost(Ask ask)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening) return;
            // On the host an Ask goes straight to Host.HandleAsk with the server id as sender, so
            // requests from the host and from clients take the same path.
            if (network.IsServer) { Host.HandleAsk(NetworkManager.ServerClientId, ask); return; }
            using FastBufferWriter writer = Writer(JsonUtility.ToJson(ask));
            // Unlike the other sends this uses ReliableSequenced without fragmentation.
            network.CustomMessagingManager.SendNamedMessage(AskMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        internal static void SharePhotoBin(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return;
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening) return;
            // The host needs no chunking and treats its own photo as if it had arrived from
            // itself.
            if (network.IsServer) { PhotoShare.OnHostBin(NetworkManager.ServerClientId, payload); return; }
            // A client queues its chunks to the host alone; Tick sends them later.
            EnqueueChunks(payload, NetworkManager.ServerClientId, null);
        }

        internal static void PassPhotoBin(byte[] payload, ulong sender)
        {
            if (payload == null || payload.Length == 0) return;
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            // Every chunk of this transfer shares the same list object, which was built once here.
            var others = new List<ulong>();
            foreach (ulong id in network.ConnectedClientsIds)
            {
                if (id == NetworkManager.ServerClientId || id == sender) continue;
                others.Add(id);
            }
            if (others.Count == 0) return;
            // The sender gets nothing back and neither does the host. If no other client is
            // connected, nothing is queued at all.
            EnqueueChunks(payload, NetworkManager.ServerClientId, others);
        }

        internal static void SharePhoto(string json)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening) return;
            if (network.IsServer) { PhotoShare.OnHost(NetworkManager.ServerClientId, json); return; }
            using FastBufferWriter writer = Packed(json);
            network.CustomMessagingManager.SendNamedMessage(PhotoMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void PassPhoto(string json, ulong sender)
        {
            // Relays in the packed form, skipping the client who shared the photo.
            ToClients(PhotoMessage, json, sender, packed: true);
        }

        private static void EnqueueChunks(byte[] payload, ulong singleTarget, List<ulong> targets)
        {
            int total = payload.Length;
            // Oversized or empty payloads are dropped silently and use no transfer id.
            if (total <= 0 || total > MaxReassembleBytes) return;
            // Rounded-up division. For example, 70,000 bytes gives (70,000 + 32,767) / 32,768 = 3
            // chunks of 32,768, 32,768 and 4,464 bytes.
            int chunkCount = (total + ChunkBytes - 1) / ChunkBytes;
            if (chunkCount > MaxChunks) return;
            int id = _nextTransferId++;
            for (int i = 0; i < chunkCount; i++)
            {
                int offset = i * ChunkBytes;
                int len = Math.Min(ChunkBytes, total - offset);
                // The 12-byte header holds the transfer id (bytes 0-3), chunk index (4-5), chunk
                // count (6-7) and total length (8-11), all little-endian. OnPhotoBinChunk reads
                // the same layout.
                var packet = new byte[12 + len];
                WriteInt(packet, 0, id);
                packet[4] = (byte)(i & 0xFF);
                packet[5] = (byte)((i >> 8) & 0xFF);
                packet[6] = (byte)(chunkCount & 0xFF);
                packet[7] = (byte)((chunkCount >> 8) & 0xFF);
                WriteInt(packet, 8, total);
                Buffer.BlockCopy(payload, offset, packet, 12, len);
                OutChunks.Enqueue(new OutChunk { SingleTarget = singleTarget, Targets = targets, Packet = packet });
            }
        }

        // Pumps pending photo sends, sends one queued chunk per interval and drops stale incomplete transfers.
        internal static void Tick()
        {
            // Must be called every frame. It uses unscaled time, so pacing continues while the
            // game's time scale changes.
            PhotoShare.PumpAsyncSends();
            float now = Time.unscaledTime;
            if (OutChunks.Count > 0 && now >= _nextChunkSend)
            {
                var round = StartOfRound.Instance;
                // At most one chunk is sent per interval, every 0.18 s while landed and every
                // 0.085 s in orbit. An 80-chunk photo therefore takes about 14.4 s or about 6.8 s.
                _nextChunkSend = now + (round != null && !round.inShipPhase ? ChunkIntervalMoon : ChunkIntervalOrbit);
                PumpChunks(max: 1);
            }
            if (InTransfers.Count > 0 && now >= _nextChunkPrune)
            {
                // Stale transfers are checked at most every five seconds, and a transfer is
                // dropped 90 seconds after its first chunk arrived, however many parts it has.
                _nextChunkPrune = now + 5f;
                var stale = new List<string>();
                foreach (var e in InTransfers) if (now - e.Value.CreatedAt > 90f) stale.Add(e.Key);
                foreach (var id in stale)
                {
                    var t = InTransfers[id];
                    Plugin.Log.LogWarning($"Net: dropped incomplete clip transfer {id} ({t.Received}/{t.Parts.Length} chunks)");
                    InTransfers.Remove(id);
                }
            }
        }

        internal static void ResetChunks()
        {
            OutChunks.Clear();
            InTransfers.Clear();
            // Clearing the send time lets the next queued chunk go out on the next Tick.
            _nextChunkSend = 0;
        }

        private static void PumpChunks(int max)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Once the session stops listening, every queued chunk is discarded rather than kept
            // for later.
            if (network == null || !network.IsListening) { OutChunks.Clear(); return; }
            CustomMessagingManager mgr = network.CustomMessagingManager;
            if (mgr == null) return;
            for (int i = 0; i < max && OutChunks.Count > 0; i++)
            {
                OutChunk c = OutChunks.Dequeue();
                using FastBufferWriter writer = new FastBufferWriter(c.Packet.Length + 4, Allocator.Temp);
                int len = c.Packet.Length;
                // The int length prefix lets the receiver check the packet size before reading it.
                writer.WriteValueSafe(in len);
                writer.WriteBytesSafe(c.Packet, c.Packet.Length);
                if (c.Targets != null)
                    mgr.SendNamedMessage(PhotoBinMessage, c.Targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
                else
                    mgr.SendNamedMessage(PhotoBinMessage, c.SingleTarget, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private static void OnPhotoBinChunk(ulong sender, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null) return;
            // A client takes chunks only from the host. The host takes them from any client.
            if (!network.IsServer && sender != NetworkManager.ServerClientId) return;
            if (reader.Length - reader.Position < 4) return;
            reader.ReadValueSafe(out int pktLen);
            // A packet needs the 12-byte header plus at least one data byte, and no more than one
            // full chunk of data.
            if (pktLen < 13 || pktLen > ChunkBytes + 12 || pktLen > reader.Length - reader.Position) return;
            var packet = new byte[pktLen];
            reader.ReadBytesSafe(ref packet, pktLen);
            int id = ReadInt(packet, 0);
            int chunkIdx = packet[4] | (packet[5] << 8);
            int chunkCount = packet[6] | (packet[7] << 8);
            int totalBytes = ReadInt(packet, 8);
            int dataLen = pktLen - 12;
            if (chunkCount < 1 || chunkCount > MaxChunks || chunkIdx < 0 || chunkIdx >= chunkCount) return;
            if (totalBytes <= 0 || totalBytes > MaxReassembleBytes) return;
            byte[] assembled = null;
            if (chunkCount == 1)
            {
                // A single-chunk transfer never enters InTransfers; it must carry exactly the
                // declared total.
                if (dataLen != totalBytes) return;
                assembled = new byte[dataLen];
                Buffer.BlockCopy(packet, 12, assembled, 0, dataLen);
            }
            else
            {
                string key = $"{sender}:{id}";
                if (!InTransfers.TryGetValue(key, out InTransfer tr))
                {
                    // A new transfer is refused once more than 64 are in progress. Chunks of
                    // transfers already open are still accepted.
                    if (InTransfers.Count > 64) return;
                    tr = new InTransfer { Parts = new byte[chunkCount][], TotalBytes = totalBytes, CreatedAt = Time.unscaledTime };
                    InTransfers[key] = tr;
                }
                // A chunk whose header disagrees with the transfer's first chunk is discarded
                // without affecting what is already stored.
                if (tr.Parts.Length != chunkCount || tr.TotalBytes != totalBytes) return;
                // A repeated chunk is ignored, so Received counts each index only once.
                if (tr.Parts[chunkIdx] == null)
                {
                    var piece = new byte[dataLen];
                    Buffer.BlockCopy(packet, 12, piece, 0, dataLen);
                    tr.Parts[chunkIdx] = piece;
                    tr.Received++;
                }
                if (tr.Received < chunkCount) return;
                // The entry is removed before assembly, so a size mismatch below discards the
                // whole transfer instead of leaving it open.
                InTransfers.Remove(key);
                assembled = new byte[totalBytes];
                int pos = 0;
                for (int i = 0; i < chunkCount; i++)
                {
                    byte[] part = tr.Parts[i];
                    if (part == null || pos + part.Length > totalBytes) return;
                    Buffer.BlockCopy(part, 0, assembled, pos, part.Length);
                    pos += part.Length;
                }
                // The parts must exactly fill the declared total; a shortfall drops the result.
                if (pos != totalBytes) return;
            }
            // The host passes assembled photos to PhotoShare.OnHostBin, which handles relaying; a
            // client only displays what it gets.
            if (network.IsServer)
                PhotoShare.OnHostBin(sender, assembled);
            else
                PhotoShare.ReceiveBin(assembled);
        }

        /// <summary>
        /// Little-endian. For example, 0x01020304 is written as 04 03 02 01, and ReadInt reverses
        /// it.
        /// </summary>
        private static void WriteInt(byte[] b, int off, int v)
        {
            b[off] = (byte)(v & 0xFF);
            b[off + 1] = (byte)((v >> 8) & 0xFF);
            b[off + 2] = (byte)((v >> 16) & 0xFF);
            b[off + 3] = (byte)((v >> 24) & 0xFF);
        }

        private static int ReadInt(byte[] b, int off)
        {
            return b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24);
        }

        // Host only: send each player their round-trip time in milliseconds.
        internal static void PingPlayers()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            // The stamp comes from the host's own clock and returns unchanged, so the result needs
            // no clock agreement between peers.
            float sent = Time.realtimeSinceStartup;
            foreach (ulong id in network.ConnectedClientsIds)
            {
                if (id == NetworkManager.ServerClientId) continue;
                using var writer = new FastBufferWriter(4, Allocator.Temp);
                writer.WriteValueSafe(in sent);
                // Sent unreliably; a lost ping simply produces no reading until the next call.
                network.CustomMessagingManager.SendNamedMessage(PingMessage, id, writer, NetworkDelivery.Unreliable);
            }
        }

        // The host asks, each client echoes the host's send time back.
        private static void OnPing(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out float sent);
            NetworkManager network = NetworkManager.Singleton;
            // Round trip in milliseconds. For example, a stamp of 100.000 s that comes back at
            // 100.045 s gives 45.
            if (network.IsServer) { Host.SetPing(sender, Mathf.RoundToInt((Time.realtimeSinceStartup - sent) * 1000f)); return; }
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            writer.WriteValueSafe(in sent);
            // A client echoes the stamp without reading its own clock.
            network.CustomMessagingManager.SendNamedMessage(PingMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.Unreliable);
        }

        /// <summary>
        /// The host is always left out, so the default except value excludes no one extra. The
        /// packed form is used only for photo JSON.
        /// </summary>
        private static void ToClients(string name, string json, ulong except = NetworkManager.ServerClientId, bool packed = false)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            var targets = new List<ulong>();
            foreach (ulong id in network.ConnectedClientsIds)
            {
                if (id == NetworkManager.ServerClientId || id == except) continue;
                targets.Add(id);
            }
            if (targets.Count == 0) return;
            using FastBufferWriter writer = packed ? Packed(json) : Writer(json);
            network.CustomMessagingManager.SendNamedMessage(name, targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static void ToClient(ulong client, string name, string json)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            using FastBufferWriter writer = Writer(json);
            network.CustomMessagingManager.SendNamedMessage(name, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // A growable buffer (up to 1MB) holding the JSON as a string.
        private static FastBufferWriter Writer(string json)
        {
            // Starts at 1 KB and grows up to 1,048,576 bytes. The caller owns the temporary buffer
            // and must dispose it, as every caller here does with using.
            var writer = new FastBufferWriter(1024, Allocator.Temp, 0x100000);
            writer.WriteValueSafe(json, false);
            return writer;
        }

        private static string Read(FastBufferReader reader)
        {
            // Must read with the same false flag that Writer wrote with, or the string would be
            // decoded in a different format.
            reader.ReadValueSafe(out string json, false);
            return json;
        }

        // Length-prefixed UTF-8 for large share payloads.
        private static FastBufferWriter Packed(string json)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
            // Sized exactly as the 4-byte length plus the body, so it never grows.
            var writer = new FastBufferWriter(body.Length + 4, Allocator.Temp);
            int len = body.Length;
            writer.WriteValueSafe(in len);
            writer.WriteBytesSafe(body);
            return writer;
        }

        // Returns null when the buffer carries no share message worth trusting: truncated, an implausible length, or no text.
        private static string Unpacked(FastBufferReader reader, int most)
        {
            if (reader.Length - reader.Position < 4) return null;
            reader.ReadValueSafe(out int len);
            // The length must be positive, within the caller's cap, and no larger than the bytes
            // left, or the whole message is rejected.
            if (len <= 0 || len > most || len > reader.Length - reader.Position) return null;
            byte[] body = new byte[len];
            reader.ReadBytesSafe(ref body, len);
            return System.Text.Encoding.UTF8.GetString(body);
        }

        // A message that can't be read (for example from a different version of the mod) is dropped, not allowed to break the round.
        internal static T Parse<T>(string json) where T : class
        {
            // Callers must handle a null result.
            try { return JsonUtility.FromJson<T>(json); }
            catch (Exception e) { Plugin.Log.LogWarning($"Net: a {typeof(T).Name} message couldn't be read: {e.Message}"); return null; }
        }
    }
}
