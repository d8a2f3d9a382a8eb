/*
 * Replicates one guardian between Photon peers over a single custom event code, with a [protocol,
 * kind, args] payload. The authority (offline or master client) sends state frames, which are
 * immediate and reliable on visible changes and otherwise throttled. Clients request frames when
 * theirs are stale and latch onto the first epoch and actor they accept. Kind 0 is a frame
 * request, 1 a frame, 2 a sound and 3 a weapon effect. Receive checks shape, sender, world, ranges
 * and ownership before playing anything. Receiving stops playback from being sent back out. A
 * master change despawns and resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Photon;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LeylineGuardian
{
    /// <summary>Host-authored replication of the guardian's state, sounds and weapon effects.</summary>
    sealed class GuardianNetwork : IDisposable
    {
        internal const string Protocol = "Torletra.LeylineGuardian.coop.v1";
        internal const byte EventCode = 197;
        /// <summary>
        /// Set by the constructor and cleared by Dispose; the static Audio sender needs it to be
        /// non-null.
        /// </summary>
        internal static GuardianNetwork Current;
        /// <summary>
        /// True only while Receive is applying an event, so effects it triggers do not call Audio
        /// or Weapon back onto the network.
        /// </summary>
        internal static bool Receiving;
        /// <summary>
        /// True offline or when this peer is the master client.
        /// </summary>
        internal static bool Authority { get { return PhotonNetwork.offlineMode || !PhotonNetwork.isNonMasterClientInRoom; } }
        internal static bool Online { get { return !PhotonNetwork.offlineMode && PhotonNetwork.inRoom; } }
        readonly Plugin plugin;
        /// <summary>
        /// Last accepted request time per sender, used for a 2 s throttle and to spot a sender's
        /// first request.
        /// </summary>
        readonly Dictionary<int, float> requests = new Dictionary<int,float>();
        readonly Dictionary<int, float> weaponTimes = new Dictionary<int,float>();
        float nextFrame, nextRequest, nextActors;
        /// <summary>
        /// received starts at -1 so the first frame's sequence is newer; master is 0 until the
        /// first online Tick.
        /// </summary>
        int sequence, received = -1, master;
        float nextFailure;
        /// <summary>
        /// epoch is random per instance and per Reset; acceptedEpoch and acceptedActor are latched
        /// from the first accepted frame.
        /// </summary>
        string epoch = Guid.NewGuid().ToString("N"), acceptedEpoch, acceptedActor;
        int lastClip = -1;
        internal GuardianFrame Latest; GuardianBoss lastBoss; bool lastDead;
        internal GuardianNetwork(Plugin owner) { plugin = owner; Current = this; PhotonNetwork.OnEventCall += Receive; }
        internal void Tick()
        {
            if (!Online) return;
            int owner = PhotonNetwork.masterClient == null ? 0 : PhotonNetwork.masterClient.ID;
            // A new master invalidates the local guardian and all latched state.
            if (master != 0 && owner != master) { plugin.Despawn(); Reset(); }
            master = owner;
            if (SceneManager.GetActiveScene().name != GuardianWorldRules.Scene) return;
            if (!Authority) {
                // Asks the master for a frame at most every 3 s when there is no frame, no local
                // boss, or the last frame is over 3 s old.
                if ((Latest == null || !plugin.Boss || Time.realtimeSinceStartup - Latest.Received > 3f) && Time.realtimeSinceStartup >= nextRequest) {
                    nextRequest = Time.realtimeSinceStartup + 3f;
                    Send(0, new object[] { Plugin.WorldUID() ?? "" }, true, owner);
                    RequestActors();
                }
                return;
            }
            GuardianBoss boss = plugin.Boss;
            // Nothing is sent until the boss is ready and another player is present.
            if (!boss || !boss.NetworkReady || PhotonNetwork.playerList.Length < 2) return;
            bool changed = boss != lastBoss || boss.NetworkClip != lastClip || boss.IsCorpse != lastDead;
            if (!changed && Time.realtimeSinceStartup < nextFrame) return;
            // The next unchanged frame follows after 1 s when settled, otherwise 30/360 ≈ 0.083 s
            // (12 per second).
            nextFrame = Time.realtimeSinceStartup + (boss.NetworkSettled ? 1f : 30f/360f);
            lastBoss = boss; lastClip = boss.NetworkClip; lastDead = boss.IsCorpse;
            BroadcastFrame(0, changed);
        }
        void BroadcastFrame(int target, bool reliable)
        {
            if (!plugin.Boss || !plugin.Boss.NetworkReady) return;
            GuardianFrame frame = plugin.Boss.CaptureNetwork(epoch, ++sequence);
            Send(1, new object[] { GuardianFrame.Encode(frame) }, reliable, target);
        }
        static void Send(int kind, object[] body, bool reliable, int target = 0)
        {
            if (!Online) return;
            RaiseEventOptions options = new RaiseEventOptions();
            if (target > 0) options.TargetActors = new[] { target };
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, kind, body }, reliable, options);
        }
        void Receive(byte code, object value, int sender)
        {
            // Anything without the exact three-part shape and protocol string is dropped before
            // any casts.
            if (code != EventCode || !Online) return; var parts = value as object[];
            if (parts == null || parts.Length != 3 || !object.Equals(parts[0], Protocol) || !(parts[1] is int) || !(parts[2] is object[])) return;
            var args = (object[])parts[2]; int kind = (int)parts[1];
            bool senderInRoom = false;
            // Events from actors no longer in the player list are ignored.
            foreach (PhotonPlayer candidate in PhotonNetwork.playerList) if (candidate.ID == sender) senderInRoom = true;
            if (!senderInRoom) return;
            try {
            if (Authority && kind == 0 && args.Length == 1 && args[0] is string) {
                // A repeat request within 2 s is dropped. The time is stored even when the world
                // does not match, and the first request from a sender also asks ItemManager to
                // sync scene items to that player.
                float earlier; if (requests.TryGetValue(sender, out earlier) && Time.realtimeSinceStartup - earlier < 2f) return; bool first = !requests.ContainsKey(sender); requests[sender] = Time.realtimeSinceStartup;
                if (object.Equals(args[0], Plugin.WorldUID())) { BroadcastFrame(sender, true); if (first && ItemManager.Instance) foreach (var player in PhotonNetwork.playerList) if (player.ID == sender) ItemManager.Instance.RequestSceneItems(player); }
            } else if (kind == 1 && !Authority && sender == PhotonNetwork.masterClient.ID && args.Length == 1 && args[0] is byte[]) {
                var frame = GuardianFrame.Decode((byte[])args[0]);
                if (!GuardianFrame.AcceptScope(frame, Plugin.WorldUID(), SceneManager.GetActiveScene().name, received)) return;
                if (acceptedEpoch != null && frame.Epoch != acceptedEpoch) return;
                if (acceptedActor != null && frame.Actor != acceptedActor) return;
                if (frame.Sequence <= received) return;
                acceptedEpoch = frame.Epoch; acceptedActor = frame.Actor; received = frame.Sequence; frame.Received = Time.realtimeSinceStartup; Latest = frame;
                if (plugin.Boss && (string)plugin.Boss.Character.UID == frame.Actor) plugin.Boss.AcceptNetwork(frame);
            } else if (kind == 2 && args.Length == 8 && args[0] is string && args[1] is string && args[2] is Vector3 && args[3] is float && args[4] is float && args[5] is int && args[6] is float && args[7] is string) {
                // The category must be 0–3 and the world must match.
                if (!object.Equals(args[0], Plugin.WorldUID()) || (int)args[5] < 0 || (int)args[5] > 3) return;
                string sound=(string)args[1]; var position=(Vector3)args[2]; int category=(int)args[5];
                if (!GuardianFrame.VectorValid(position, 100000f) || !GuardianFrame.Finite((float)args[3]) || !GuardianFrame.Finite((float)args[4]) || !GuardianFrame.Finite((float)args[6])) return;
                // Non-master senders may only play category 3 weapon sounds near a character they
                // own.
                if (sender != PhotonNetwork.masterClient.ID) {
                    if (category != 3 || !IsWeaponSound(sound) || !OwnedNear((string)args[7], sender, position, 18f)) return;
                }
                Receiving = true; GuardianAudioBus bus = plugin.EnsureAudio();
                // Gain is clamped to 0–1.5, weight to 0–3 and pitch to 0.8–1.3.
                if (bus) bus.Play(sound, position, Mathf.Clamp((float)args[3],0f,1.5f), Mathf.Clamp((float)args[4],0f,3f), category, Mathf.Clamp((float)args[6],.8f,1.3f));
            } else if (kind == 3 && args.Length == 5 && args[0] is string && args[1] is string && args[2] is int && args[3] is Vector3 && args[4] is string && object.Equals(args[0], Plugin.WorldUID()) && OwnedNear((string)args[1], sender, (Vector3)args[3], 18f)) {
                // Weapon effects are limited to one per 0.15 s per sender.
                float last; if (weaponTimes.TryGetValue(sender, out last) && Time.realtimeSinceStartup - last < .15f) return; weaponTimes[sender]=Time.realtimeSinceStartup;
                var owner=CharacterManager.Instance.GetCharacter((string)args[1]); int effect=(int)args[2];
                // Effect 0 spawns a shockwave at the point. Effect 1 applies a brand only if the
                // owner holds the mace and the target is within 5 of the point.
                Receiving = true; if (effect==0) LeylineShockwave.Spawn((Vector3)args[3], Global.FullEnvironmentMask, null, null);
                else if (effect==1 && owner.CurrentWeapon && owner.CurrentWeapon.ItemID==LeylineWeaponRules.MaceID) { Character hit=CharacterManager.Instance.GetCharacter((string)args[4]); if (hit && Vector3.Distance(hit.transform.position,(Vector3)args[3])<5f) RunicBrandFx.Spawn(owner.CurrentWeapon, hit, true); }
            }
            } catch (Exception exception) when (!(exception is IOException || exception is InvalidDataException || exception is EndOfStreamException)) {
                if (Time.realtimeSinceStartup >= nextFailure) { nextFailure = Time.realtimeSinceStartup + 10f; plugin.Failure(exception); }
            } catch (Exception) { } finally { Receiving = false; }
        }
        static bool IsWeaponSound(string name) { return name == "hammer_wave" || name == "brand_attach" || name == "brand_burst"; }
        /// <summary>
        /// True only for a UID of 128 characters or fewer naming a player character whose photon
        /// view is owned by sender and stands within range of a valid point.
        /// </summary>
        static bool OwnedNear(string uid, int sender, Vector3 point, float range)
        {
            if (uid == null || uid.Length > 128 || !GuardianFrame.VectorValid(point, 100000f) || !CharacterManager.Instance) return false;
            var character = CharacterManager.Instance.GetCharacter(uid);
            return character && character.OwnerPlayerSys != null && character.photonView && character.photonView.owner != null && character.photonView.owner.ID == sender && Vector3.Distance(character.transform.position, point) < range;
        }
        internal static void Audio(string name, Vector3 at, float gain, float weight, int category, float pitch)
        { if (Receiving || !Online || Current == null || (!Authority && category != 3)) return;
            Character player=Plugin.Player(); Send(2, new object[]{Plugin.WorldUID() ?? "", name, at, gain, weight, category, pitch, player ? (string)player.UID : ""}, true); }
        internal static void Weapon(Weapon source, int kind, Vector3 at, Character target = null)
        { if (Receiving || !source || !source.OwnerCharacter || !source.OwnerCharacter.IsPhotonPlayerLocal) return;
            Send(3, new object[]{
                Plugin.WorldUID() ?? "", (string)source.OwnerCharacter.UID, kind, at, target ? (string)target.UID : ""
            }, true); }
        void RequestActors()
        {
            if (Time.realtimeSinceStartup < nextActors) return; nextActors = Time.realtimeSinceStartup + 6f;
            var bridge = typeof(SideLoader.CustomCharacters).GetMethod("RequestSpawnedCharacters", BindingFlags.Public | BindingFlags.Static);
            if (bridge != null) bridge.Invoke(null, null);
        }
        internal static void DestroyLocal(Character c)
        {
            // Looked up by reflection, so it does nothing if the method is absent.
            var destroy = typeof(SideLoader.CustomCharacters).GetMethod("DestroyCharacterLocal", BindingFlags.Public | BindingFlags.Static);
            if (destroy != null) destroy.Invoke(null, new object[] { c });
        }
        internal void Reset()
        {
            // Clears the latched epoch and actor so the next accepted frame sets them afresh,
            // restarts sequence numbering and draws a new epoch for frames this instance sends.
            Latest = null; lastBoss = null; lastClip = -1; sequence = 0; received = -1;
            nextFrame = nextRequest = nextActors = 0f; acceptedActor = acceptedEpoch = null;
            epoch = Guid.NewGuid().ToString("N");
            requests.Clear(); weaponTimes.Clear();
        }
        public void Dispose()
        {
            // Unsubscribes from the event stream and clears Current only if it still points here.
            PhotonNetwork.OnEventCall -= Receive; if (Current == this) Current = null;
        }
    }
}
