// Stand-in for Photon's classic networking API (PUN): offline by default; rooms, players and
// events are plain data, and an RPC does nothing. A room's traffic goes through
// PhotonNetwork.Transport, which the host sets (PhotonFileLink carries it between two runs through
// files); without one, nothing leaves this process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public enum PhotonTargets { MasterClient }

public sealed class PhotonPlayer
{
    public int ID;
    public bool IsLocal;
    public PhotonPlayer(bool isLocal, int id) { IsLocal = isLocal; ID = id; }
}

public sealed class RaiseEventOptions { public int[] TargetActors; }

public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);
    public static bool offlineMode = true;
    public static bool inRoom;
    public static PhotonPlayer player = new PhotonPlayer(true, 1);
    public static PhotonPlayer masterClient;
    public static PhotonPlayer[] playerList = new PhotonPlayer[0];
    public static bool isMasterClient => !inRoom || masterClient == player;
    public static bool isNonMasterClientInRoom => inRoom && !isMasterClient;
    public static EventCallback OnEventCall;

    /// <summary>Where raised events go (the host's link to the other players); null sends nothing.</summary>
    public static Action<byte, object, int[]> Transport;

    /// <summary>Sends an event to the room through the transport; offline or outside a room it goes nowhere.</summary>
    public static bool RaiseEvent(byte eventCode, object content, bool sendReliable, RaiseEventOptions options)
    {
        if (offlineMode || !inRoom || Transport == null) return false;
        Transport(eventCode, content, options != null ? options.TargetActors : null);
        return true;
    }

    /// <summary>Delivers an event that arrived from another player, as Photon's dispatch does.</summary>
    public static void Deliver(byte eventCode, object content, int senderId)
    {
        OnEventCall?.Invoke(eventCode, content, senderId);
    }

    /// <summary>Joins a room of the given players; the first is the master.</summary>
    public static void JoinRoom(int localID, params int[] players)
    {
        offlineMode = false; inRoom = true;
        playerList = players.Select(id => new PhotonPlayer(id == localID, id)).ToArray();
        player = playerList.First(p => p.IsLocal);
        masterClient = playerList[0];
    }
}

public class PhotonView : UnityEngine.MonoBehaviour
{
    public PhotonPlayer owner = PhotonNetwork.player;
    public bool isMine => owner == PhotonNetwork.player;

    /// <summary>Does nothing: the one call the plug-in makes (a client's RequestSyncInfo) asks for
    /// state that travels in the plug-in's own frames.</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters) { }
}

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}

/// <summary>
/// Stand-in network for two runs on one machine: every event this peer raises is appended, with
/// the time since joining that it was raised, to its outgoing file, and so is this peer's clock
/// each frame; the other peer's file is read as it grows and each event is delivered once this peer
/// has been in the room as long, as coming from its sender. While the other peer is running, a
/// frame waits for its clock to catch up, so the two keep in step; a run started after the other has
/// finished replays it in step.
/// </summary>
public sealed class PhotonFileLink : UnityEngine.MonoBehaviour
{
    // A peer whose clock has not moved for this many real seconds is idle or gone: nobody waits for it,
    // nor for a peer not seen yet.
    const double Idle = 2.0;
    string outgoing, incoming;
    long readOffset;
    float joined, peerClock;
    bool peerSeen, peerLeft;
    readonly System.Diagnostics.Stopwatch sincePeerMoved = System.Diagnostics.Stopwatch.StartNew();
    readonly Queue<string[]> pending = new Queue<string[]>();

    /// <summary>Joins a two-player room (the master is 1, the client 2) linked through these files.</summary>
    public static PhotonFileLink Join(string path, bool master)
    {
        PhotonNetwork.JoinRoom(master ? 1 : 2, 1, 2);
        var host = new GameObject("Photon file link");
        DontDestroyOnLoad(host);
        PhotonFileLink link = host.AddComponent<PhotonFileLink>();
        link.joined = Time.time;
        link.outgoing = path + (master ? ".master" : ".client");
        link.incoming = path + (master ? ".client" : ".master");
        File.WriteAllText(link.outgoing, "");
        PhotonNetwork.Transport = link.Send;
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => link.Leave();
        return link;
    }

    float Clock => Time.time - joined;

    void Send(byte code, object content, int[] targets)
    {
        File.AppendAllText(outgoing, string.Join("\t", Clock.ToString("R", CultureInfo.InvariantCulture), PhotonNetwork.player.ID.ToString(),
            targets == null ? "-" : string.Join(",", targets), code.ToString(), Convert.ToBase64String(PhotonCodec.Write(content))) + "\n");
    }

    void Leave() { if (outgoing != null) File.AppendAllText(outgoing, "left\n"); outgoing = null; }
    void OnDestroy() => Leave();

    void Read()
    {
        if (!File.Exists(incoming)) return;
        using (var stream = new FileStream(incoming, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            stream.Position = readOffset;
            string text = new StreamReader(stream).ReadToEnd();
            text = text.Substring(0, text.LastIndexOf('\n') + 1);
            readOffset += System.Text.Encoding.UTF8.GetByteCount(text);
            foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split('\t');
                if (fields[0] == "left") peerLeft = true;
                else if (fields[0] == "clock") { peerClock = float.Parse(fields[1], CultureInfo.InvariantCulture); peerSeen = true; sincePeerMoved.Restart(); }
                else pending.Enqueue(fields);
            }
        }
    }

    void Update()
    {
        if (outgoing == null) return;
        File.AppendAllText(outgoing, "clock\t" + Clock.ToString("R", CultureInfo.InvariantCulture) + "\n");
        Read();
        while (peerSeen && !peerLeft && peerClock < Clock && sincePeerMoved.Elapsed.TotalSeconds < Idle) { System.Threading.Thread.Sleep(1); Read(); }
        while (pending.Count > 0 && float.Parse(pending.Peek()[0], CultureInfo.InvariantCulture) <= Clock)
        {
            string[] e = pending.Dequeue();
            if (e[2] != "-" && !e[2].Split(',').Contains(PhotonNetwork.player.ID.ToString())) continue;
            PhotonNetwork.Deliver(byte.Parse(e[3]), PhotonCodec.Read(Convert.FromBase64String(e[4])), int.Parse(e[1]));
        }
    }
}

/// <summary>Photon's wire format for the types events carry, as plain tagged binary.</summary>
static class PhotonCodec
{
    public static byte[] Write(object value)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) Put(writer, value);
        return stream.ToArray();
    }
    static void Put(BinaryWriter w, object value)
    {
        switch (value)
        {
            case null: w.Write('n'); break;
            case bool b: w.Write('o'); w.Write(b); break;
            case int i: w.Write('i'); w.Write(i); break;
            case float f: w.Write('f'); w.Write(f); break;
            case string s: w.Write('s'); w.Write(s); break;
            case byte[] bytes: w.Write('b'); w.Write(bytes.Length); w.Write(bytes); break;
            case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
            case object[] items: w.Write('a'); w.Write(items.Length); foreach (object item in items) Put(w, item); break;
            default: throw new ArgumentException("Photon cannot serialise " + value.GetType());
        }
    }
    public static object Read(byte[] data)
    {
        using (var reader = new BinaryReader(new MemoryStream(data))) return Get(reader);
    }
    static object Get(BinaryReader r)
    {
        switch (r.ReadChar())
        {
            case 'n': return null;
            case 'o': return r.ReadBoolean();
            case 'i': return r.ReadInt32();
            case 'f': return r.ReadSingle();
            case 's': return r.ReadString();
            case 'b': return r.ReadBytes(r.ReadInt32());
            case 'v': return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 'a': return Enumerable.Range(0, r.ReadInt32()).Select(_ => Get(r)).ToArray();
            default: throw new InvalidDataException("Unknown Photon type");
        }
    }
}
