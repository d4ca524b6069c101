using System;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;

namespace CompanyRnD;

// A client request goes to the host, which executes it and whispers an
// answer back. The traffic is all in this one file so the rest of the
// code stays free of networking.
internal class Request
{
    public string Type;
    public int Robot;
    public string GearId;
    public string Track;
    public string Item;
    public string Name;
    public string Player;
    public string Palette;
    public float[] Pos;
    public int Value;
    public int Slot;
}

internal class Reply
{
    public string Type;
    public int Slot;
    public string Item;
    public string Text;
    /// <summary>
    /// -1 is also NoticeAll's default when no robot is given.
    /// </summary>
    public int Robot = -1;
    public string Anim;
    public ulong NetId;
    public float[] Pos;
}

// The whole wire: named messages for requests to the host and for
// replies, state and rules from the host.
internal static class Net
{
    private static NetworkManager NM => NetworkManager.Singleton;
    /// <summary>
    /// With no NetworkManager this is false, so code paths act as a client.
    /// </summary>
    public static bool IsHost => NM != null && NM.IsServer;
    public static bool InSession => NM != null && NM.IsListening;

    private const string MState = "CompanyRnD.State";
    private const string MReq = "CompanyRnD.Req";
    private const string MReply = "CompanyRnD.Reply";
    private const string MRules = "CompanyRnD.Rules";

    public static void Init()
    {
        var mm = NM?.CustomMessagingManager;
        // Init can run again safely. It does nothing until a manager exists.
        if (mm == null) return;
        // Drop any earlier registration before registering afresh.
        foreach (var name in new[] { MState, MReq, MReply, MRules })
            mm.UnregisterNamedMessageHandler(name);
        // The host is the source of state and rules, so it ignores copies of them.
        mm.RegisterNamedMessageHandler(MState, (id, r) => { if (IsHost) return; r.ReadValueSafe(out string json); Store.FromJson(json); });
        mm.RegisterNamedMessageHandler(MRules, (id, r) => { if (IsHost) return; r.ReadValueSafe(out string json); Rules.FromJson(json); });
        mm.RegisterNamedMessageHandler(MReply, (id, r) => { r.ReadValueSafe(out string json); Runner.OnReply(JsonConvert.DeserializeObject<Reply>(json)); });
        // id is the sender's client id, and replies are addressed back to it.
        mm.RegisterNamedMessageHandler(MReq, (id, r) => { if (!IsHost) return; r.ReadValueSafe(out string json); Research.Handle(JsonConvert.DeserializeObject<Request>(json), id); });
        // Sent only after the handlers are registered, so the host's answer has somewhere to land.
        if (!IsHost) Send(new Request { Type = "hello" });
    }

    private static void Write(string name, string payload, Action<string, FastBufferWriter> send)
    {
        // The buffer starts at payload size plus 16 bytes and may grow to 4 MiB. Larger payloads
        // fail to write.
        using var w = new FastBufferWriter(FastBufferWriter.GetWriteSize(payload) + 16, Allocator.Temp, 4 * 1024 * 1024);
        w.WriteValueSafe(payload);
        send(name, w);
    }

    public static void Send(Request req)
    {
        // The host runs its own requests in place. Its own id then makes ReplyTo answer locally.
        if (IsHost) Research.Handle(req, NM.LocalClientId);
        else Write(MReq, JsonConvert.SerializeObject(req), (n, w) => NM.CustomMessagingManager.SendNamedMessage(n, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced));
    }

    public static void BroadcastState()
    {
        if (!IsHost) return;
        // Fragmented delivery carries JSON larger than one packet, and sequenced delivery keeps
        // messages in send order.
        Write(MState, Store.ToJson(), (n, w) => NM.CustomMessagingManager.SendNamedMessageToAll(n, w, NetworkDelivery.ReliableFragmentedSequenced));
    }

    public static void BroadcastRules()
    {
        if (!IsHost || NM.CustomMessagingManager == null) return;
        Write(MRules, Rules.ToJson(), (n, w) => NM.CustomMessagingManager.SendNamedMessageToAll(n, w, NetworkDelivery.ReliableFragmentedSequenced));
    }

    // Catch a single client up: rules first, then state.
    public static void SendStateTo(ulong client)
    {
        // The host already holds rules and state.
        if (!IsHost || client == NM.LocalClientId) return;
        Write(MRules, Rules.ToJson(), (n, w) => NM.CustomMessagingManager.SendNamedMessage(n, client, w, NetworkDelivery.ReliableFragmentedSequenced));
        Write(MState, Store.ToJson(), (n, w) => NM.CustomMessagingManager.SendNamedMessage(n, client, w, NetworkDelivery.ReliableFragmentedSequenced));
    }

    public static void ReplyTo(ulong client, Reply rep)
    {
        if (client == NM.LocalClientId) Runner.OnReply(rep);
        else Write(MReply, JsonConvert.SerializeObject(rep), (n, w) => NM.CustomMessagingManager.SendNamedMessage(n, client, w, NetworkDelivery.ReliableFragmentedSequenced));
    }

    // A ready-made reply to every connected client, one whisper per other peer.
    public static void NoticeAllRaw(Reply rep)
    {
        Runner.OnReply(rep);
        // The local peer was served directly above, so it is skipped here to avoid a second
        // delivery.
        foreach (var id in NM.ConnectedClientsIds)
            if (id != NM.LocalClientId) ReplyTo(id, rep);
    }

    // Narration to EVERY connected client, one whisper per other peer.
    public static void NoticeAll(string text, int exceptRobot = -1, string celebrateKey = null)
    {
        var rep = new Reply { Type = "notice", Text = text, Robot = exceptRobot, Anim = celebrateKey };
        Runner.OnReply(rep);
        foreach (var id in NM.ConnectedClientsIds)
            if (id != NM.LocalClientId) ReplyTo(id, rep);
    }
}
