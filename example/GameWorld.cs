using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's and the loader's part: the managers, the base item prefabs, the scenes (the
/// Guardian's Chersonese ground and the Cierzo blacksmith's), the local player who hosts the
/// world, and the plug-in loaded the way BepInEx loads it.
/// </summary>
public static class GameWorld
{
    public const string GuardianScene = "ChersoneseNewTerrain", TownScene = "CierzoNewTerrain";
    /// <summary>The length of a frame: the world runs at 30 frames a second.</summary>
    public const float Frame = 1f / 30f;
    public static readonly Vector3 GuardianSpot = new Vector3(974.2406f, 29.694042f, 1107.3657f);
    public static Character Player;
    public static DialoguePanel Panel;
    public static BaseUnityPlugin Plugin;

    /// <summary>Boots the game, loads the plug-in from its DLL, raises packs-loaded, enters the Guardian's
    /// scene. Player 1 hosts the world; another player joins it.</summary>
    public static void Start(string configFolder, int playerNumber = 1)
    {
        Paths.ConfigPath = configFolder;
        var managers = new GameObject("Game managers");
        UnityEngine.Object.DontDestroyOnLoad(managers);
        managers.AddComponent<CharacterManager>(); managers.AddComponent<NetworkLevelLoader>();
        managers.AddComponent<QuestEventManager>(); managers.AddComponent<SaveManager>();
        managers.AddComponent<ItemManager>(); managers.AddComponent<DefeatScenariosManager>();
        Panel = managers.AddComponent<DialoguePanel>();
        QuestEventDictionary.RefreshExistingQuestEvents();
        LoadPrefabs();
        Global.Lobby = new LobbySystem();
        Player = CharacterBuilder.Build(playerNumber == 1 ? "Player" : "Player " + playerNumber, Character.Factions.Player, Vector3.zero, Quaternion.identity, false, 500f);
        Player.UID = playerNumber == 1 ? "local.player" : "local.player." + playerNumber;
        Player.IsLocalPlayer = true; Player.IsWorldHost = playerNumber == 1;
        Player.OwnerPlayerSys = new PlayerSystem { ControlledCharacter = Player };
        Global.Lobby.PlayersInLobby.Add(Player.OwnerPlayerSys);
        UnityEngine.Object.DontDestroyOnLoad(Player.gameObject);
        Plugin = LoadPlugin(Path.Combine(AppContext.BaseDirectory, "LeylineGuardian.dll"));
        SideLoader.SL.LoadPacks();
        // A new game: the world save the quest manager loads is empty.
        QuestEventManager.Instance.LoadEventList(new System.Collections.Generic.List<BasicSaveData>());
        EnterScene(GuardianScene);
    }

    /// <summary>What BepInEx's chainloader does: a kept manager object gets each plug-in class of the DLL.</summary>
    static BaseUnityPlugin LoadPlugin(string dll)
    {
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        Type type = Assembly.LoadFrom(dll).GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t));
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
        Debug.Log("plug-in " + metadata.Name + " " + metadata.Version + " loaded");
        return (BaseUnityPlugin)loader.AddComponent(type);
    }

    /// <summary>Loads a scene: the old one is unloaded, the new one built, the player placed, loading done.</summary>
    public static void EnterScene(string name)
    {
        NetworkLevelLoader.Instance.IsOverallLoadingDone = false;
        SceneManager.LoadScene(name);
        Ground(name == GuardianScene ? GuardianSpot : Vector3.zero);
        Vector3 start = name == GuardianScene ? GuardianSpot + new Vector3(-0.3962161f, 0f, 0.9181573f) * 20f : new Vector3(0f, 0f, -6f);
        Player.transform.SetPositionAndRotation(start, Quaternion.LookRotation(name == GuardianScene ? GuardianSpot - start : Vector3.forward));
        if (name == TownScene) Blacksmith();
        NetworkLevelLoader.Instance.IsOverallLoadingDone = true;
    }

    static void Ground(Vector3 center)
    {
        var ground = new GameObject("Terrain") { layer = CharacterBuilder.EnvironmentLayer };
        ground.transform.position = center - new Vector3(0f, 1f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(600f, 2f, 600f);
    }

    /// <summary>Spawns an NPC: "bandit" (a humanoid foe of players) or an animal such as "hyena".</summary>
    public static Character Npc(string kind, Vector3 position)
    {
        bool animal = kind.IndexOf("bandit", StringComparison.OrdinalIgnoreCase) < 0;
        return CharacterBuilder.Build(char.ToUpper(kind[0]) + kind.Substring(1), animal ? Character.Factions.Animals : Character.Factions.Bandits,
            position, Quaternion.identity, true, animal ? 80f : 120f);
    }

    static void Blacksmith()
    {
        Character smith = CharacterBuilder.Build("Loudhammer", Character.Factions.NONE, new Vector3(0f, 0f, -3f), Quaternion.Euler(0f, 180f, 0f), false);
        var tree = new DialogueTreeExt { name = "Dialogue_Merchant_CierzoBlacksmith_01" };
        var controller = smith.gameObject.AddComponent<DialogueTreeController>();
        controller.graph = tree;
        tree.actorParameters.Add(new ActorParameter { name = "name_merchant_cierzoblacksmith_01 ", actor = controller });
        tree.allNodes.Add(Menu(("What do you have for sale?", "Merchant_Cierzo_Blacksmith_02", 1), ("Can you make me some armor?", "Merchant_Cierzo_Blacksmith_03", 2), ("Goodbye.", "Merchant_Cierzo_Blacksmith_04", -1)));
        tree.allNodes.Add(new DTNode { Say = new Statement("Take a look. Good steel, fair prices."), Next = 0 });
        tree.allNodes.Add(Menu(("A helmet.", "Merchant_Cierzo_Blacksmith_05", 3), ("A chest plate.", "Merchant_Cierzo_Blacksmith_06", 3), ("Boots.", "Merchant_Cierzo_Blacksmith_07", 3)));
        tree.allNodes.Add(new DTNode { Say = new Statement("Bring me the materials and I'll get to work."), Next = 0 });
    }
    static DTNode Menu(params (string text, string meta, int next)[] lines) =>
        new DTNode { Choices = lines.Select(l => new System.Collections.Generic.KeyValuePair<IStatement, int>(new Statement(l.text, l.meta), l.next)).ToList() };

    /// <summary>Puts n of an item in the player's pouch, in stacks as large as the item allows.</summary>
    public static bool Give(int itemID, int count)
    {
        while (count > 0)
        {
            Item item = ItemManager.Instance.GenerateItemNetwork(itemID);
            if (!item) return false;
            item.RemainingAmount = item.IsStackable ? Math.Min(count, item.MaxStackAmount) : 1;
            count -= item.RemainingAmount;
            Player.Inventory.TakeItemToPouch(item);
        }
        return true;
    }

    public static bool Equip(int itemID)
    {
        Weapon weapon = Player.Inventory.GetOwnedItems(itemID).OfType<Weapon>().FirstOrDefault();
        if (weapon) Player.Inventory.EquipItem(weapon);
        return weapon;
    }

    /// <summary>Walks the player toward a point at 4 m/s until there (or 60 s have passed).</summary>
    public static Vector3 Walk(Vector3 goal)
    {
        for (float t = 0f; t < 60f && Player.Alive; t += Frame)
        {
            Vector3 way = Vector3.ProjectOnPlane(goal - Player.transform.position, Vector3.up);
            if (way.magnitude < 0.3f) break;
            if (!Player.IsInKnockback)
            {
                Player.transform.rotation = Quaternion.LookRotation(way);
                Player.CharacterController.Move(way.normalized * Mathf.Min(4f * Frame, way.magnitude) + Vector3.down * 0.5f);
            }
            Engine.Step(Frame);
        }
        return Player.transform.position;
    }

    /// <summary>Locks onto the nearest lock-on point within 25 m that the player may target, and faces it.</summary>
    public static bool Lock()
    {
        LockingPoint point = Physics.OverlapSphere(Player.transform.position, 25f, Global.LockingPointsMask, QueryTriggerInteraction.Collide)
            .Select(c => c.GetComponent<LockingPoint>()).Where(p => p && p.OwnerChar && p.OwnerChar != Player && p.OwnerChar.Alive && Player.TargetingSystem.IsTargetable(p.OwnerChar))
            .OrderBy(p => Vector3.Distance(p.transform.position, Player.transform.position)).FirstOrDefault();
        if (!point) return false;
        Player.TargetingSystem.SetLockingPoint(point);
        Player.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(point.transform.position - Player.transform.position, Vector3.up));
        return true;
    }

    /// <summary>Takes everything from a lootable container within 5 m.</summary>
    public static bool Loot()
    {
        ItemContainer pouch = UnityEngine.Object.FindObjectsOfType<ItemContainer>()
            .FirstOrDefault(c => c != Player.Inventory.Pouch && c.GetComponent<InteractionLoot>() && c.CanInteract
                && Vector3.Distance(c.transform.position, Player.transform.position) < 5f);
        if (!pouch) return false;
        foreach (Item item in pouch.GetContainedItems()) Player.Inventory.TakeItemToPouch(item);
        return true;
    }

    /// <summary>The game's item prefabs the plug-in clones or counts: two maces and the materials.</summary>
    static void LoadPrefabs()
    {
        var prefabs = new System.Collections.Generic.List<Item>
        {
            Mace(2020100, "Iron Mace", Weapon.WeaponType.Mace_1H, 1.0f, 25f),
            Mace(2120110, "Iron Hammer", Weapon.WeaponType.Mace_2H, 1.45f, 33f)
        };
        foreach (var (id, name) in new[] { (6400110, "Blue Sand"), (6200130, "Hackmanite"), (6400130, "Crafting Stone"), (6600040, "Crafting Dust"), (6400070, "Crafting Ore") })
        {
            Item item = new GameObject(name).AddComponent<Item>();
            item.ItemID = id; item.Name = name; item.MaxStackAmount = 30; item.RawWeight = 0.3f; item.RawBaseValue = 15;
            prefabs.Add(item);
        }
        ResourcesPrefabManager.Instance.Load(prefabs.ToArray());
    }

    static Weapon Mace(int id, string name, Weapon.WeaponType type, float length, float damage)
    {
        var weapon = new GameObject(name).AddComponent<MeleeWeapon>();
        weapon.ItemID = id; weapon.Name = name; weapon.Type = type; weapon.Impact = 25f; weapon.RawWeight = 5f;
        weapon.Damage = new DamageList(new DamageType(DamageType.Types.Physical, damage));
        // The visuals run along -X from the grip, as the game's weapon models do.
        var visual = new GameObject(name + " visuals");
        visual.AddComponent<ItemVisuals>();
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(0.25f, -0.04f, -0.04f), new Vector3(0.25f, 0.04f, 0.04f), new Vector3(-length, -0.12f, -0.12f), new Vector3(-length, 0.12f, 0.12f) };
        mesh.triangles = new[] { 0, 1, 2, 1, 3, 2 };
        var texture = new Texture2D(4, 4);
        var material = new Material(Shader.Find("Standard")) { mainTexture = texture };
        material.SetTexture("_NormTex", texture);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterial = material;
        foreach (var (point, x) in new[] { ("Linecast start", -0.1f), ("Linecast end", -length) })
        {
            var t = new GameObject(point).transform; t.SetParent(visual.transform, false); t.localPosition = new Vector3(x, 0f, 0f);
        }
        visual.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(visual);
        weapon.VisualPrefab = visual.transform;
        return weapon;
    }
}
