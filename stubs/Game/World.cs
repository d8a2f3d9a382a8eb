// Stand-in for the game's world services: layer masks and the lobby (Global), quest events and
// their save list, the save manager writing the world save to a file, the level loader's state,
// and the defeat scenarios manager that starts when the whole party is down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Global
{
    public static int FullEnvironmentMask = 1 << 0 | 1 << CharacterBuilder.EnvironmentLayer;
    public static int WeaponHittingMask = 1 << CharacterBuilder.HitboxLayer | FullEnvironmentMask;
    public static int LockingPointsMask = 1 << CharacterBuilder.LockingPointLayer;
    public static int DetectabilityEmittersMask = 1 << CharacterBuilder.DetectabilityLayer;
    public static LobbySystem Lobby;
}

public sealed class LobbySystem
{
    public readonly List<PlayerSystem> PlayersInLobby = new List<PlayerSystem>();
}

public sealed class BasicSaveData
{
    public object Identifier;
    public string SyncData;
    public BasicSaveData() { }
    public BasicSaveData(object identifier, string data) { Identifier = identifier; SyncData = data; }
}

public sealed class QuestEventSignature
{
    public string EventUID, EventName, Description;
    public bool Savable, IsTimedEvent, IsEphemeral, IsStackable;
}

public static class QuestEventDictionary
{
    public enum Status { NotReady, Ready }
    public static Status CurrentStatus { get; private set; }
    static readonly Dictionary<string, QuestEventSignature> events = new Dictionary<string, QuestEventSignature>();
    public static QuestEventSignature GetQuestEvent(string uid) => uid != null && events.TryGetValue(uid, out var e) ? e : null;
    /// <summary>
    /// Events are known here only through RegisterEvent: RefreshExistingQuestEvents below marks the
    /// dictionary ready and loads nothing, whereas the game's version fills the dictionary from its
    /// own quest event data.
    /// </summary>
    public static void RegisterEvent(QuestEventSignature signature) { events[signature.EventUID] = signature; }
    /// <summary>Rebuilds the known events; afterwards the dictionary is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshExistingQuestEvents() { CurrentStatus = Status.Ready; }
}

public class QuestEventManager : MonoBehaviour
{
    public static QuestEventManager Instance { get; private set; }
    readonly Dictionary<string, int> current = new Dictionary<string, int>();
    void Awake() { Instance = this; }
    public IEnumerable<string> CurrentQuestEvents => current.Keys;
    public bool HasQuestEvent(string uid) => current.ContainsKey(uid);

    /// <summary>Adds a known event; an unknown one is refused.</summary>
    public bool AddEvent(string uid, int stack = 1, bool sendEvent = true)
    {
        QuestEventSignature signature = QuestEventDictionary.GetQuestEvent(uid);
        if (signature == null) return false;
        current[uid] = signature.IsStackable && current.TryGetValue(uid, out int had) ? had + stack : stack;
        Debug.Log("[Quest] event " + uid);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToSaveData(List<BasicSaveData> saveData)
    {
        foreach (var pair in current)
            if (QuestEventDictionary.GetQuestEvent(pair.Key)?.Savable == true) saveData.Add(new BasicSaveData(pair.Key, pair.Value.ToString()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadEventList(List<BasicSaveData> saveData)
    {
        current.Clear();
        foreach (BasicSaveData data in saveData)
            if (data != null && QuestEventDictionary.GetQuestEvent(data.Identifier as string) != null && int.TryParse(data.SyncData, out int stack))
                current[(string)data.Identifier] = stack;
    }
}

public class SaveManager : MonoBehaviour
{
    public static SaveManager Instance { get; private set; }
    private string m_worldHostUID;
    public bool IsSaveRequired { get; private set; }
    void Awake() { Instance = this; }
    public void SetSaveRequired() { IsSaveRequired = true; }

    /// <summary>Writes the world save: the world host and the quest manager's save list.</summary>
    public void Save(string path)
    {
        Character host = CharacterManager.Instance ? CharacterManager.Instance.GetWorldHostCharacter() : null;
        if (host) m_worldHostUID = host.UID;
        var list = new List<BasicSaveData>();
        QuestEventManager.Instance.ToSaveData(list);
        File.WriteAllLines(path, new[] { m_worldHostUID ?? "" }.Concat(list.Select(d => d.Identifier + "\t" + d.SyncData)));
        IsSaveRequired = false;
    }

    /// <summary>Reads a world save back through the quest manager.</summary>
    public void Load(string path)
    {
        string[] lines = File.ReadAllLines(path);
        m_worldHostUID = lines.Length > 0 ? lines[0] : null;
        QuestEventManager.Instance.LoadEventList(lines.Skip(1).Select(l => l.Split(new[] { '\t' }, 2))
            .Select(p => new BasicSaveData(p[0], p.Length > 1 ? p[1] : "")).ToList());
    }
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance { get; private set; }
    public bool IsOverallLoadingDone, IsGameplayPaused;
    void Awake() { Instance = this; }
}

public class DefeatScenariosManager : MonoBehaviour
{
    bool defeating;

    void Update()
    {
        if (defeating || Global.Lobby == null || Global.Lobby.PlayersInLobby.Count == 0) return;
        if (Global.Lobby.PlayersInLobby.All(p => p.ControlledCharacter && !p.ControlledCharacter.Alive)) DelayedStartDefeat();
    }

    /// <summary>The whole party is down: after a moment everyone wakes up again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedStartDefeat()
    {
        defeating = true;
        Debug.Log("[Defeat] the party has fallen");
        StartCoroutine(WakeUp());
    }
    /// <summary>
    /// The stub's only outcome after the party falls is a wake-up in place at half health after
    /// three seconds, while the game's defeat manager chooses among several defeat scenarios.
    /// </summary>
    IEnumerator WakeUp()
    {
        yield return new WaitForSeconds(3f);
        foreach (PlayerSystem player in Global.Lobby.PlayersInLobby)
            if (player.ControlledCharacter)
            {
                CharacterStats stats = player.ControlledCharacter.Stats;
                stats.SetHealth(stats.MaxHealth * 0.5f);
                Debug.Log("[Defeat] " + player.ControlledCharacter.name + " wakes up with " + stats.CurrentHealth.ToString("0") + " health");
            }
        defeating = false;
    }
}
