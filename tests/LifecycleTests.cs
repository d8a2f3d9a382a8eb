/*
 * Follows the Guardian through death, loot, saving and reloading in the example world. Killed sets
 * the guardian to 5 health and has the player finish it at close range. SaveLeaveLoadReturn saves
 * to world.save, runs an optional step, leaves for the town scene, then loads the save and
 * re-enters, so any state changed after saving must come back from the file. A Harmony postfix on
 * QuestEventManager.LoadEventList records what the quest loader reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class LifecycleTests
{
    /// <summary>
    /// Item ids whose pouch counts are compared as arrays in this order.
    /// </summary>
    static readonly int[] LootIDs = { 6400130, 6200130, 6600040, 6400070, 9024780 };

    /// <summary>
    /// Sums RemainingAmount over every stack, so split stacks of one id count as one total.
    /// </summary>
    static int Count(ItemContainer pouch, int id) => pouch.GetContainedItems().Where(i => i.ItemID == id).Sum(i => i.RemainingAmount);

    /// <summary>Starts a world and has the player finish the Guardian with a mace swing.</summary>
    static GuardianBoss Killed()
    {
        GuardianBoss guardian = Arena.Ready();
        GameWorld.Give(2020100, 1);
        GameWorld.Equip(2020100);
        guardian.Character.Stats.SetHealth(5f);
        Arena.Place(GameWorld.Player, -1.5f);
        Game.Run(0.1f);
        GameWorld.Player.SendPerformAttackTrivial(0, 0, false);
        Game.Run(1f);
        Assert.True(guardian.IsCorpse);
        return guardian;
    }

    static string SaveFile() => Path.Combine(Game.Config, "world.save");

    /// <summary>Saves the world, leaves, loads that save and comes back, as a player reloading does.</summary>
    static GuardianBoss SaveLeaveLoadReturn(System.Action afterSave = null)
    {
        SaveManager.Instance.Save(SaveFile());
        afterSave?.Invoke();
        GameWorld.EnterScene(GameWorld.TownScene);
        Game.Run(1f);
        SaveManager.Instance.Load(SaveFile());
        GameWorld.EnterScene(GameWorld.GuardianScene);
        return Game.AwaitGuardian();
    }

    [Fact]
    public void AtZeroHealthItCollapsesForGoodAndItsPouchGivesTheLoot()
    {
        GuardianBoss guardian = Killed();
        Assert.True(QuestEventManager.Instance.HasQuestEvent(GuardianWorldRules.DefeatedEvent));
        Assert.True(SaveManager.Instance.IsSaveRequired);
        // Right after death the loot is not yet available. After 3 s the pouch holds the listed
        // counts, and GameWorld.Loot moves the same counts to the player.
        Assert.False(GameWorld.Loot());
        Game.Run(3f);
        ItemContainer pouch = guardian.Character.Inventory.Pouch;
        Assert.Equal(new[] { 10, 3, 6, 2, 2 }, LootIDs.Select(id => Count(pouch, id)));
        Assert.True(GameWorld.Loot());
        Assert.Equal(new[] { 10, 3, 6, 2, 2 }, LootIDs.Select(id => Count(GameWorld.Player.Inventory.Pouch, id)));
    }

    [Fact]
    public void ASaveKeepsTheEncounterFromTheQuestLoaderAndAWoundedGuardianResumes()
    {
        GuardianBoss guardian = Arena.Ready();
        Arena.Place(GameWorld.Player, 30f);
        // The guardian is wounded to 700 and health is raised to 1000 after saving, so returning
        // at 700 shows the saved value was applied.
        guardian.Character.Stats.SetHealth(700f);
        Game.Run(0.1f);
        Vector3 place = guardian.transform.position;
        float yaw = guardian.transform.eulerAngles.y;
        var loaded = new List<BasicSaveData>();
        var spy = new Harmony("tests.quest-loader");
        // The patch stays on through the round trip so the postfix sees every list the quest
        // loader gets; UnpatchAll with this instance's id removes only its own patches.
        spy.Patch(AccessTools.Method(typeof(QuestEventManager), "LoadEventList"),
            postfix: new HarmonyMethod(typeof(LifecycleTests), nameof(Seen)));
        try
        {
            seen = loaded;
            GuardianBoss back = SaveLeaveLoadReturn(() => guardian.Character.Stats.SetHealth(1000f));
            Assert.Contains(GuardianEncounterStore.Key, File.ReadAllText(SaveFile()));
            // The encounter key is in the save file but never reaches the quest loader.
            Assert.DoesNotContain(loaded, d => d.Identifier as string == GuardianEncounterStore.Key);
            Assert.Equal(700f, back.Character.Stats.CurrentHealth, 0);
            Assert.True(Vector3.Distance(place, back.transform.position) < 0.1f);
            Assert.Equal(yaw, back.transform.eulerAngles.y, 1);
        }
        finally { spy.UnpatchAll(spy.Id); }
    }
    /// <summary>
    /// Harmony postfixes are static, so the list reaches Seen through this field; __0 binds the
    /// patched method's first argument.
    /// </summary>
    static List<BasicSaveData> seen;
    static void Seen(List<BasicSaveData> __0) { seen.AddRange(__0); }

    [Fact]
    public void ADefeatedWorldGetsItsCorpseBackWithTheLootLeftAndNeverALiveGuardian()
    {
        GuardianBoss guardian = Killed();
        Game.Run(3f);
        ItemContainer pouch = guardian.Character.Inventory.Pouch;
        // Taking every item with this id out of the corpse's pouch means the reloaded pouch must
        // show 0 of it.
        foreach (Item core in pouch.GetContainedItems().Where(i => i.ItemID == 9024780)) GameWorld.Player.Inventory.TakeItemToPouch(core);
        Game.Run(0.5f);
        // Node positions after death are recorded so they can be compared with the reloaded
        // corpse's pose.
        Vector3[] pose = guardian.GetComponentInChildren<GuardianModel>().Nodes.Select(n => n.localPosition).ToArray();
        GuardianBoss corpse = SaveLeaveLoadReturn();
        Game.Run(3f);
        Assert.True(corpse.IsCorpse);
        // The reloaded corpse must be the scene's only Guardian.
        Assert.Same(corpse, Game.Guardian());
        Assert.Equal(new[] { 10, 3, 6, 2, 0 }, LootIDs.Select(id => Count(corpse.Character.Inventory.Pouch, id)));
        // The corpse keeps its collapsed pose; it does not replay its death.
        Transform[] nodes = corpse.GetComponentInChildren<GuardianModel>().Nodes;
        for (int i = 0; i < nodes.Length; i++) Assert.True(Vector3.Distance(pose[i], nodes[i].localPosition) < 0.01f, nodes[i].name);
    }

    [Fact]
    public void AnUnreadableEntryIsKeptAsItWasAndBlocksSpawning()
    {
        Game.Start();
        // The save holds an entry whose content is not understood. The guardian must not spawn
        // within 5 s, and saving again must write the same text back unchanged.
        File.WriteAllText(SaveFile(), "local.player\n" + GuardianEncounterStore.Key + "\t{\"Version\":7}\n");
        SaveManager.Instance.Load(SaveFile());
        GameWorld.EnterScene(GameWorld.GuardianScene);
        Game.Run(5f);
        Assert.Null(Game.Guardian());
        SaveManager.Instance.Save(SaveFile());
        Assert.Contains(GuardianEncounterStore.Key + "\t{\"Version\":7}", File.ReadAllText(SaveFile()));
    }
}
