/*
 * Mirrors each player's character across co-op runs. Join links this run to a shared file path,
 * hooks Receive to incoming events and leaves a persistent PlayerSync object whose Update
 * broadcasts the local player's state every 0.2 s. Receive finds the copy by UID, builds it the
 * first time that UID arrives, then applies the received pose, health and weapon. Sender and
 * receiver both rely on the same seven-slot payload order.
 */
using UnityEngine;

/// <summary>
/// The game's part of co-op: each player's character shows in the other's game. Five times a
/// second the local player's place, health, weapon and role go out; a copy of each other player is
/// made and kept to match.
/// </summary>
public sealed class PlayerSync : MonoBehaviour
{
    const byte PlayerEvent = 196;
    float next;

    public static void Join(string path, bool master)
    {
        PhotonFileLink.Join(path, master);
        // Removing the handler before adding it keeps a repeated Join from handling each event
        // twice.
        PhotonNetwork.OnEventCall -= Receive;
        PhotonNetwork.OnEventCall += Receive;
        UnityEngine.Object.DontDestroyOnLoad(new GameObject("Player sync").AddComponent<PlayerSync>().gameObject);
    }

    void Update()
    {
        Character player = GameWorld.Player;
        if (Time.time < next || !player) return;
        next = Time.time + 0.2f;
        // The slots are UID, name, position, yaw, current health, world-host flag and weapon
        // ItemID, with 0 meaning no weapon; Receive reads them by these indexes.
        PhotonNetwork.RaiseEvent(PlayerEvent, new object[] { player.UID, player.name, player.transform.position,
            player.transform.eulerAngles.y, player.Stats.CurrentHealth, player.IsWorldHost, player.CurrentWeapon ? player.CurrentWeapon.ItemID : 0 }, false, null);
    }

    static void Receive(byte code, object content, int sender)
    {
        // Other event codes, or a payload that is not exactly seven slots, are ignored.
        if (code != PlayerEvent || !(content is object[] e) || e.Length != 7) return;
        Character copy = CharacterManager.Instance.GetCharacter((string)e[0]);
        if (!copy)
        {
            // The payload carries no maximum health, so a new copy takes the local player's
            // maximum.
            copy = CharacterBuilder.Build((string)e[1], Character.Factions.Player, (Vector3)e[2], Quaternion.identity, false, GameWorld.Player.Stats.MaxHealth);
            copy.UID = (string)e[0]; copy.IsWorldHost = (bool)e[5];
            copy.OwnerPlayerSys = new PlayerSystem { ControlledCharacter = copy };
            // The copy's owner is the network player whose ID matches the event's sender.
            copy.photonView.owner = System.Array.Find(PhotonNetwork.playerList, p => p.ID == sender);
            Global.Lobby.PlayersInLobby.Add(copy.OwnerPlayerSys);
            DontDestroyOnLoad(copy.gameObject);
        }
        copy.transform.SetPositionAndRotation((Vector3)e[2], Quaternion.Euler(0f, (float)e[3], 0f));
        copy.Stats.SetHealth((float)e[4]);
        int weapon = (int)e[6];
        // A new weapon item is generated only when the received ID differs from what the copy
        // holds; 0 unequips.
        if ((copy.CurrentWeapon ? copy.CurrentWeapon.ItemID : 0) != weapon)
            copy.Inventory.EquipItem(weapon == 0 ? null : ItemManager.Instance.GenerateItemNetwork(weapon) as Weapon);
    }
}
