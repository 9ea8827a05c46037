using System;
using System.Collections.Generic;
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex;

// The mod's named messages between host and clients. Every name carries the mod's own prefix, so another mod's handlers
// never receive these bytes (both sides need the mod installed anyway).
// Every message but the ping travels as one JSON string.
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
    internal const string PhotoMessage = "BrariDex.Photo";

    // Messages only the host sends: a client accepts them from the host alone and logs, at most once every few seconds,
    // any other sender.
    private static readonly string[] FromHost =
    { StateMessage, ReportMessage, GrantMessage, SkillMessage, ReplyMessage, NoteMessage, LogMessage };
    /// <summary>
    /// Starts below any realtimeSinceStartup value, so the first ignored message is always logged.
    /// </summary>
    private static float _nextIgnored = -1f;

    // Both sides, once networking exists: the host hears the asks and the ping answers; each client hears the host's
    // messages and answers its pings.
    internal static void Register()
    {
        CustomMessagingManager manager = NetworkManager.Singleton?.CustomMessagingManager;
        // Before networking exists nothing is registered, so this has to run again once a
        // NetworkManager is up.
        if (manager == null) return;
        foreach (string name in FromHost)
        {
            // Each handler keeps its own name, which is later passed to Receive and used to pick
            // the handler in Deliver.
            string message = name;
            manager.RegisterNamedMessageHandler(message, (ulong sender, FastBufferReader reader) => Receive(message, sender, Read(reader)));
        }
        manager.RegisterNamedMessageHandler(AskMessage, (sender, reader) =>
        {
            // Asks only make sense on the host; a client silently drops them.
            if (NetworkManager.Singleton.IsServer) Host.HandleAsk(sender, Parse<Ask>(Read(reader)));
        });
        manager.RegisterNamedMessageHandler(PingMessage, OnPing);
        // A player's photo: the host takes it from any player; a client accepts it only from the host.
        manager.RegisterNamedMessageHandler(PhotoMessage, (sender, reader) =>
        {
            string json = Read(reader);
            if (NetworkManager.Singleton.IsServer) PhotoShare.OnHost(sender, json);
            else if (sender == NetworkManager.ServerClientId) PhotoShare.Receive(json);
        });
        // A grip reading, in either direction: a client applies the host's; the host applies one only from its holder
        // and passes it on to everyone else.
        manager.RegisterNamedMessageHandler(GripMessage, (sender, reader) =>
        {
            string json = Read(reader);
            Grip grip = Parse<Grip>(json);
            if (grip == null) return;
            if (!NetworkManager.Singleton.IsServer) { Specialties.OnGrip(grip); return; }
            if (!Specialties.SentBy(sender, grip)) return;
            Specialties.OnGrip(grip);
            // The sender already applied this reading itself, so it is left out of the pass-on.
            ToClients(GripMessage, json, except: sender);
        });
    }

    // A host-only message is delivered on a client only when the host sent it; anything else is ignored.
    private static void Receive(string name, ulong sender, string json)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null) return;
        // The host's own copies never pass through here: they are delivered in place. So on the
        // host, any of these names arriving over the network came from a client and is refused
        // whatever its sender.
        if (network.IsServer || sender != NetworkManager.ServerClientId) { Ignored(name, sender); return; }
        Deliver(name, json);
    }

    // Hands a host message to its handler; also used for the host's own copy.
    private static void Deliver(string name, string json)
    {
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

    // Logs ignored messages at most once every few seconds, so a forging sender can't flood the log.
    private static void Ignored(string name, ulong sender)
    {
        float time = Time.realtimeSinceStartup;
        if (time < _nextIgnored) return;
        // One window is shared by all names and senders. If a warning is logged at 12 s, the next
        // possible one is at 17 s.
        _nextIgnored = time + LoggingWindowSeconds;
        Plugin.Log.LogWarning($"Net: ignored a {name} message from client {sender}: only the host sends those");
    }

    private const float LoggingWindowSeconds = 5f;

    // Feeds a forged Skill message, as if from client 99, through the receive check; the log window is cleared first so
    // the refusal is logged.
    internal static void TestForged()
    {
        // The test clears the shared window, so a real ignored message logged just before it does
        // not hide this one.
        _nextIgnored = -1f;
        Receive(SkillMessage, 99UL, JsonUtility.ToJson(new Skill { Kind = "heal", Target = 0, By = 0 }));
        Plugin.Log.LogInfo($"Net: test forged Skill sent to the host as client 99 ({(NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer ? "host" : "not host")})");
    }

    // Applies a grip locally, then sends it out: from the host to every client, from a client up to the host.
    internal static void Grip(Grip grip)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening) return;
        // The sender applies its own grip before sending. That is why the host passes a client's
        // grip on to everyone except that client.
        Specialties.OnGrip(grip);
        string json = JsonUtility.ToJson(grip);
        if (network.IsServer) ToClients(GripMessage, json);
        else using (FastBufferWriter writer = Writer(json)) network.CustomMessagingManager.SendNamedMessage(GripMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    // Applies a skill locally and sends it to every client.
    internal static void SkillToAll(Skill skill)
    {
        Passives.OnSkill(skill);
        ToClients(SkillMessage, JsonUtility.ToJson(skill));
    }

    internal static void State(string json) => ToClients(StateMessage, json);

    // To just the players named: the host's own copy is delivered in place, clients no longer connected are skipped, and
    // nothing is sent when nobody is left.
    internal static void SkillTo(IEnumerable<ulong> clients, Skill skill) => ToClientIds(clients, SkillMessage, JsonUtility.ToJson(skill));
    internal static void SendReply(ulong client, Reply reply) => ToClientIds(new[] { client }, ReplyMessage, JsonUtility.ToJson(reply));
    internal static void SendNote(ulong client, Note note) => ToClientIds(new[] { client }, NoteMessage, JsonUtility.ToJson(note));
    internal static void SendLog(ulong client, LogList entries) => ToClientIds(new[] { client }, LogMessage, JsonUtility.ToJson(entries));

    internal static void ToClientIds(IEnumerable<ulong> clients, string name, string json)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer || clients == null) return;
        var targets = new List<ulong>();
        bool forHost = false;
        foreach (ulong client in clients)
        {
            // The host's id is never sent over the network. The host's copy is delivered at most
            // once, however often its id is listed.
            if (client == NetworkManager.ServerClientId) forHost = true;
            else if (!targets.Contains(client) && Connected(network, client)) targets.Add(client);
        }
        // The host's copy goes out even when no client is left to send to, and before the clients'
        // copies.
        if (forHost) Deliver(name, json);
        if (targets.Count == 0) return;
        using FastBufferWriter writer = Writer(json);
        network.CustomMessagingManager.SendNamedMessage(name, targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static bool Connected(NetworkManager network, ulong client)
    {
        foreach (ulong connected in network.ConnectedClientsIds) if (connected == client) return true;
        return false;
    }

    internal static void Report(DayReport report)
    {
        string json = JsonUtility.ToJson(report);
        // The host shows its own copy and sends the clients theirs.
        Client.OnReport(json);
        ToClients(ReportMessage, json);
    }

    internal static void Grants(ulong client, GrantList grants)
    {
        string json = JsonUtility.ToJson(grants);
        // The host is also a player, and ToClient would try to send to the host itself, so its
        // copy is handed over in place.
        if (client == NetworkManager.ServerClientId) Client.OnGrant(json);
        else ToClient(client, GrantMessage, json);
    }

    internal static void ToHost(Ask ask)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening) return;
        // A host asking itself skips the network and is handled as the host client.
        if (network.IsServer) { Host.HandleAsk(NetworkManager.ServerClientId, ask); return; }
        using (FastBufferWriter writer = Writer(JsonUtility.ToJson(ask))) network.CustomMessagingManager.SendNamedMessage(AskMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    // A player's photo goes up to the host (which passes it on), or straight out from the host itself.
    internal static void SharePhoto(string json)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening) return;
        if (network.IsServer) PhotoShare.OnHost(NetworkManager.ServerClientId, json);
        else using (FastBufferWriter writer = Writer(json)) network.CustomMessagingManager.SendNamedMessage(PhotoMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    // A photo on its way to the clients, except the one it came from.
    internal static void PassPhoto(string json, ulong sender) => ToClients(PhotoMessage, json, except: sender);

    // Sends each client the host's clock; the client echoes it back and the host records the round trip.
    internal static void PingPlayers()
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer) return;
        // One clock reading serves every client in this round.
        float now = Time.realtimeSinceStartup;
        foreach (ulong client in network.ConnectedClientsIds)
        {
            if (client == NetworkManager.ServerClientId) continue;
            using FastBufferWriter writer = new(4, Allocator.Temp);
            writer.WriteValueSafe(ref now);
            // Unreliable delivery: a lost ping just means no reading for that round.
            network.CustomMessagingManager.SendNamedMessage(PingMessage, client, writer, NetworkDelivery.Unreliable);
        }
    }

    private static void OnPing(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out float sent);
        NetworkManager network = NetworkManager.Singleton;
        if (network.IsServer)
        {
            // Only the host's clock is used, so host and client clocks need not agree. For
            // example, a ping sent at 10.000 s and echoed back at 10.085 s records 85 ms.
            Host.SetPing(sender, Mathf.RoundToInt((Time.realtimeSinceStartup - sent) * 1000f));
            return;
        }
        using FastBufferWriter writer = new(4, Allocator.Temp);
        // The client echoes the host's time back unchanged.
        writer.WriteValueSafe(ref sent);
        network.CustomMessagingManager.SendNamedMessage(PingMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.Unreliable);
    }

    private static void ToClients(string name, string json, ulong except = NetworkManager.ServerClientId)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer) return;
        var targets = new List<ulong>();
        // By default except is the host's id, which is skipped anyway, so no extra client is left
        // out.
        foreach (ulong client in network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId && client != except) targets.Add(client);
        // Nobody to send to: no writer is allocated.
        if (targets.Count == 0) return;
        using FastBufferWriter writer = Writer(json);
        network.CustomMessagingManager.SendNamedMessage(name, targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static void ToClient(ulong client, string name, string json)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer) return;
        using FastBufferWriter writer = Writer(json);
        network.CustomMessagingManager.SendNamedMessage(name, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private const int BufferSize = 1024;
    private const int MaxBufferSize = 1048576;

    // Grows from 1 KB up to 1 MB; a longer message throws.
    private static FastBufferWriter Writer(string json)
    {
        FastBufferWriter writer = new FastBufferWriter(BufferSize, Allocator.Temp, MaxBufferSize);
        // Two bytes per character, so non-ASCII text survives. This halves the room: 1 MB holds
        // roughly half a million characters. Read must use the same setting.
        writer.WriteValueSafe(json, oneByteChars: false);
        return writer;
    }

    private static string Read(FastBufferReader reader)
    {
        // Must match the two-byte setting in Writer, or the text comes out garbled.
        reader.ReadValueSafe(out string json, oneByteChars: false);
        return json;
    }

    // An unreadable message is logged and read as null.
    internal static T Parse<T>(string json) where T : class
    {
        // Callers get null for unreadable JSON and must allow for it. The grip handler checks for
        // null before use.
        try { return JsonUtility.FromJson<T>(json); }
        catch (Exception exception) { Plugin.Log.LogWarning($"Net: a {typeof(T).Name} message couldn't be read: {exception.Message}"); return null; }
    }
}
