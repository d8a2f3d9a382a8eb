/*
 * These tests check the blacksmith dialogue that forges Leyline weapons, and the two weapons'
 * special attacks. They read the game log to learn which menu the panel showed and which hits
 * landed. Foes sets up each attack test with a clean log, a bandit in front of the player and a
 * ring of bandits around it, so hits can be counted by their damage text.
 */
using System.Linq;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class WeaponTests
{
    /// <summary>The menu the dialogue panel shows last, one line a choice.</summary>
    static string[] Menu()
    {
        // Keeps only the dialogue lines and cuts off the 11-character "[Dialogue] " prefix.
        string[] lines = Game.Log.ToString().Split('\n').Where(l => l.StartsWith("[Dialogue] ")).Select(l => l.Substring(11).Trim()).ToArray();
        // The last line that starts with "1. " marks where the most recent menu begins.
        int first = System.Array.FindLastIndex(lines, l => l.StartsWith("1. "));
        // Lines are taken while they keep counting up. For example, "1. A", "2. B", "3. C", "Bye"
        // gives three entries.
        return lines.Skip(first).TakeWhile((l, i) => l.StartsWith((i + 1) + ". ")).ToArray();
    }

    /// <summary>
    /// Adds up RemainingAmount across every stack the player owns, so split stacks still count
    /// correctly.
    /// </summary>
    static int Count(int id) => GameWorld.Player.Inventory.GetOwnedItems(id).Sum(i => i.RemainingAmount);

    static void Talk()
    {
        // Single throws unless exactly one dialogue tree controller exists in the scene.
        var smith = Object.FindObjectsOfType<NodeCanvas.DialogueTrees.DialogueTreeController>().Single();
        smith.StartDialogue(GameWorld.Player);
    }

    [Fact]
    public void TheBlacksmithForgesAWeaponFromTheShardAndItsMaterials()
    {
        Game.Start();
        GameWorld.EnterScene(GameWorld.TownScene);
        GameWorld.Give(6400110, 3); GameWorld.Give(6200130, 2); GameWorld.Give(9024780, 1);
        Talk();
        // The smith's entry is the last choice, and Substring(3) strips a single-digit "N. "
        // prefix.
        Assert.Equal(LeylineSmith.Entry, Menu().Last().Substring(3));
        // Choice 4 is that last entry, because the first menu has four choices.
        GameWorld.Panel.SelectChoice(4);
        Assert.Equal(3, Menu().Length);
        GameWorld.Panel.SelectChoice(2);
        // Choice 2 followed by the confirming choice 1 forges item 9024782.
        GameWorld.Panel.SelectChoice(1);
        Assert.Equal(1, Count(9024782));
        // Every material, including the shard, must be used up.
        Assert.Equal(new[] { 0, 0, 0 }, new[] { Count(6400110), Count(6200130), Count(9024780) });
        Assert.Contains("Your weapon is in your inventory.", Game.Log.ToString());
    }

    [Fact]
    public void WithoutTheMaterialsTheSmithSaysWhatIsMissingAndOtherMenusStayAsTheyWere()
    {
        Game.Start();
        GameWorld.EnterScene(GameWorld.TownScene);
        GameWorld.Give(6400110, 1); GameWorld.Give(9024780, 1);
        Talk();
        GameWorld.Panel.SelectChoice(4);
        GameWorld.Panel.SelectChoice(1);
        GameWorld.Panel.SelectChoice(1);
        Assert.Contains("Bring me 2 Blue Sand + 1 Hackmanite + 1 Leyline Core Shard.", Game.Log.ToString());
        // Failing the recipe consumes nothing and gives no mace.
        Assert.Equal(new[] { 1, 1, 0 }, new[] { Count(6400110), Count(9024780), Count(9024781) });
        // Back to the first menu, which has the entry again; the armour menu does not.
        GameWorld.Panel.SelectChoice(3);
        Assert.Equal(4, Menu().Length);
        GameWorld.Panel.SelectChoice(2);
        // The armour menu keeps its three original entries and gains no forging entry.
        Assert.Equal(new[] { "1. A helmet.", "2. A chest plate.", "3. Boots." }, Menu());
    }

    /// <summary>In town, with the weapon equipped and a bandit in front plus others around it.</summary>
    static Character[] Foes(int weapon, int others)
    {
        Game.Start();
        GameWorld.EnterScene(GameWorld.TownScene);
        GameWorld.Give(weapon, 1);
        GameWorld.Equip(weapon);
        // The first bandit stands 1.6 units ahead of the player, within melee reach.
        Vector3 front = GameWorld.Player.transform.position + Vector3.forward * 1.6f;
        // The others stand 3 units from that bandit at equal angles. For example, with 4 of them
        // they sit at 0, 90, 180 and 270 degrees. With 0 the range is empty, so the division never
        // runs.
        var foes = new[] { GameWorld.Npc("bandit", front) }.Concat(Enumerable.Range(0, others)
            .Select(i => GameWorld.Npc("bandit", front + Quaternion.Euler(0f, i * 360f / others, 0f) * Vector3.forward * 3f))).ToArray();
        Game.Run(0.3f);
        // The log is cleared after the foes settle, so only the attack's own lines are left.
        Game.Log.Clear();
        return foes;
    }

    [Fact]
    public void RunicBrandMarksAFoeThenBurstsAndArcsToThreeOthers()
    {
        Character[] foes = Foes(9024781, 4);
        GameWorld.Player.SendPerformAttackTrivial(2, 2, false);
        Game.Run(1.1f);
        // No burst has landed by 1.1 seconds, so the brand has to wait before it bursts.
        Assert.DoesNotContain("0 Physical + 18 Ethereal", Game.Log.ToString());
        Game.Run(1.3f);
        string log = Game.Log.ToString();
        Assert.Contains("Player -> Bandit: 0 Physical + 18 Ethereal", log);
        Assert.Contains("Haunted", foes[0].StatusEffects);
        // Exactly three of the four ring bandits take the 12 Ethereal arc.
        Assert.Equal(3, log.Split('\n').Count(l => l.Contains("Player -> Bandit: 0 Physical + 12 Ethereal")));
        Game.Log.Clear();
        GameWorld.Player.SendPerformAttackTrivial(2, 2, false);
        Game.Run(3f);
        // A second use right away produces no new burst within three seconds.
        Assert.DoesNotContain("18 Ethereal", Game.Log.ToString());
    }

    [Fact]
    public void FaultPulsePlaysTheSmashAndItsImpactShakesTheGroundAroundIt()
    {
        Character[] foes = Foes(9024782, 3);
        GameWorld.Player.SendPerformAttackTrivial(2, 2, false);
        Game.Run(0.5f);
        Assert.Equal("Faultbreaker overhead smash", GameWorld.Player.Animator.GetCurrentAnimatorClipInfo(0)[0].clip.name);
        Game.Run(1f);
        // Four hits means the front bandit plus all three ring bandits, which are within 3 units
        // of the impact.
        Assert.Equal(4, Game.Log.ToString().Split('\n').Count(l => l.Contains("Player -> Bandit: 10 Physical + 14 Ethereal")));
        // A foe the wave alone reaches is knocked down and gains Pain.
        Assert.Contains("Pain", foes[1].StatusEffects);
        Assert.Equal(Character.HurtType.Knockdown, foes[1].CharHurtType);
        Game.Log.Clear();
        GameWorld.Player.SendPerformAttackTrivial(2, 2, false);
        Game.Run(2f);
        // A repeat smash straight after causes no new hits within two seconds.
        Assert.DoesNotContain("10 Physical + 14 Ethereal", Game.Log.ToString());
    }
}
