// Stand-in for Photon's classic networking API (PUN): offline by default; rooms, players,
// events and RPCs are plain data. A room's traffic goes through PhotonNetwork.Transport, which the
// host sets; without one, nothing leaves this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum PhotonTargets { All, Others, MasterClient }

public sealed class PhotonPlayer
{
    public int ID;
    public bool IsLocal;
    public PhotonPlayer(bool isLocal, int id) { IsLocal = isLocal; ID = id; }
}

public sealed class RaiseEventOptions { public int[] TargetActors; }

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute { }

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

    /// <summary>Sends an event to the room through the transport; offline or outside a room it goes nowhere.</summary>
    public static bool RaiseEvent(byte eventCode, object content, bool sendReliable, RaiseEventOptions options)
    {
        if (offlineMode || !inRoom || Transport == null) return false;
        Transport(eventCode, content, options != null ? options.TargetActors : null);
        return true;
    }

    /// <summary>Where raised events go (the host's link to the other players); null sends nothing.</summary>
    public static Action<byte, object, int[]> Transport;

    /// <summary>Delivers an event that arrived from another player, as Photon's dispatch does.</summary>
    public static void Deliver(byte eventCode, object content, int senderId) => OnEventCall?.Invoke(eventCode, content, senderId);
}

public class PhotonView : UnityEngine.MonoBehaviour
{
    public PhotonPlayer owner = PhotonNetwork.player;
    public bool isMine => owner == PhotonNetwork.player;

    /// <summary>Calls a [PunRPC] method of this object's components where the target is this peer.</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        bool local = target == PhotonTargets.All || target == PhotonTargets.MasterClient && PhotonNetwork.isMasterClient;
        if (!local) return;
        foreach (UnityEngine.MonoBehaviour behaviour in GetComponents<UnityEngine.MonoBehaviour>())
        {
            MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null && method.IsDefined(typeof(PunRPC), true)) method.Invoke(behaviour, parameters);
        }
    }
}

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
