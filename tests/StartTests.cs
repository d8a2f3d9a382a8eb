/*
 * These tests start the plugin and check what startup leaves behind: every Harmony patch target,
 * the config file with its sections and defaults, a one-time audio mix migration, and the
 * registered core shard and forged weapons. Game.Errors staying empty is the sign that startup
 * raised nothing.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeInstallsEveryPatchSetAndThrowsNothing()
    {
        Game.Start();
        Assert.Same(GameWorld.Plugin, Plugin.Instance);
        // Each patched method is turned into a "DeclaringType.Method" string so it can be compared
        // with the names below.
        string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        foreach (string target in new[] { "QuestEventManager.ToSaveData", "QuestEventManager.LoadEventList", "DefeatScenariosManager.DelayedStartDefeat",
            "QuestEventDictionary.RefreshExistingQuestEvents", "Character.HasHit", "Character.SendPerformAttackTrivial", "Character.WeaponChanged",
            "DialogueTree.RequestMultipleChoices", "DialoguePanel.OnMultipleChoiceRequest", "CharacterAI.UpdateMovement", "AISCombat.UpdateMed",
            "TargetingSystem.IsTargetable", "Character.IsAlly", "TargetingSystem.SetLockingPoint", "CharacterAI.CharHurt", "AICEnemyDetection.Detected",
            "AISquad.SquadMemberHurt", "AICEnemyDetection.Update", "RaycastProjectile.CheckCollision", "SubEffect.IsTargetable" })
            Assert.Contains(target, patched);
        // An empty error string means nothing was logged as an error during startup.
        Assert.Equal("", Game.Errors);
    }

    [Fact]
    public void TheConfigFileHoldsEveryKey()
    {
        Game.Start();
        string file = Path.Combine(Game.Config, "local.val.leylineguardian.cfg");
        string text = File.ReadAllText(file);
        // Each entry is either a section header or a key with its default value, matched as raw
        // text in the file.
        foreach (string key in new[] { "[Combat]", "Health = 1200", "[Defenses]", "Barrier = 8", "[Audio]", "CoreHumVolume = 0.18", "MixRevision = 1",
            "[Barrage]", "HitInterval = 0.18", "[Rupture]", "[Charge]", "[CoreBeam]", "[Ultimate]", "FinaleImpact = 80", "[AI]", "WalkSpeed = 1.65", "[World]", "Enabled = true" })
            Assert.Contains(key, text);
    }

    [Fact]
    public void TheMixMigrationCapsTheQuietLevelsOnceOnly()
    {
        // A fresh folder named by a hyphenless GUID keeps this run from seeing config left by
        // earlier tests.
        string config = Path.Combine(Path.GetTempPath(), "leyline-tests", System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(config);
        string file = Path.Combine(config, "local.val.leylineguardian.cfg");
        // This writes a config from before the migration, with MixRevision 0 and audio levels
        // above the caps.
        File.WriteAllText(file, "[Audio]\nFootstepsVolume = 0.9\nCoreHumVolume = 0.5\nMixRevision = 0\n");
        Game.Start(config);
        Assert.Equal(0.6f, Plugin.Instance.StepVolume.Value);
        // Footsteps are capped from 0.9 to 0.6, and the core hum from 0.5 to 0.18.
        Assert.Equal(0.18f, Plugin.Instance.HumVolume.Value);
        // The footsteps value is set back to 0.9 by hand. A second start must keep it, which
        // proves the cap is not applied again.
        File.WriteAllText(file, File.ReadAllText(file).Replace("FootstepsVolume = 0.6", "FootstepsVolume = 0.9"));
        Game.Start(config);
        Assert.Equal(0.9f, Plugin.Instance.StepVolume.Value);
    }

    [Fact]
    public void TheCoreShardIsAClonedHackmaniteWithItsIconWeightAndValue()
    {
        Game.Start();
        // The core shard is registered under item id 9024780.
        Item core = ResourcesPrefabManager.Instance.GetItemPrefab(9024780);
        Assert.Equal("Leyline Core Shard", core.Name);
        Assert.Equal("Leyline Core", core.ItemIcon.name);
        Assert.Equal(0.5f, core.RawWeight);
        Assert.Equal(250, core.RawBaseValue);
        // CoreReady has to be true once the shard prefab has been set up.
        Assert.True(Plugin.Instance.CoreReady);
    }

    [Fact]
    public void TheForgedWeaponsCarryTheirStatsHexArtAndIcons()
    {
        Game.Start();
        // The mace is id 9024781 and the hammer is 9024782.
        var mace = (Weapon)ResourcesPrefabManager.Instance.GetItemPrefab(9024781);
        var hammer = (Weapon)ResourcesPrefabManager.Instance.GetItemPrefab(9024782);
        Assert.Equal(Weapon.WeaponType.Mace_1H, mace.Type);
        Assert.Equal(Weapon.WeaponType.Mace_2H, hammer.Type);
        Assert.Equal(42f, hammer.Impact);
        Assert.Equal(48.5f, hammer.Damage.TotalDamage);
        Assert.Equal(42f, mace.Damage.TotalDamage);
        Assert.Equal(650, hammer.RawBaseValue);
        // Each weapon carries a child named "Leyline ability hex", and its AddStatusEffect sets
        // which status the weapon applies.
        Assert.Equal("Haunted", mace.transform.Find("Leyline ability hex").GetComponent<AddStatusEffect>().Status);
        Assert.Equal("Pain", hammer.transform.Find("Leyline ability hex").GetComponent<AddStatusEffect>().Status);
        Assert.NotNull(mace.VisualPrefab.Find("LeylineCraftArt"));
        // The hammer's art must include the nested head-alignment object, not just the root.
        Assert.NotNull(hammer.VisualPrefab.Find("LeylineCraftArt/Hammer head alignment"));
        Assert.NotNull(mace.ItemIcon);
        Assert.NotNull(hammer.ItemIcon);
    }
}
