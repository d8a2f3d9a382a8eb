/*
 * Runs full fights in the example world and reads the outcome from the game log, where Arena.Hits
 * counts lines of damage dealt to the player with a given mix. Attacks are started by name through
 * reflection on GuardianBoss's public methods. The log is cleared just before each attack so that
 * earlier hits are not counted. The private combatTarget field is read to check whom the guardian
 * is fighting.
 */
using System.Reflection;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class CombatTests
{
    // Each attack deals its own mix (the config defaults).
    [Theory]
    [InlineData("Slam", 3f, "18 Physical + 22 Ethereal")]
    [InlineData("Barrage", 25f, "6 Physical + 8 Ethereal")]
    [InlineData("Rupture", 12f, "5 Physical + 15 Ethereal")]
    [InlineData("Charge", 15f, "20 Physical + 12 Ethereal")]
    [InlineData("CoreBeam", 30f, "18 Ethereal =")]
    [InlineData("RunicUltimate", 25f, "36 Ethereal + 12 Electric")]
    public void EachAttackLandsOnThePlayerAtItsRange(string attack, float distance, string mix)
    {
        GuardianBoss guardian = Arena.Ready();
        // The ultimate is only there at or below half health.
        if (attack == "RunicUltimate") guardian.Character.Stats.SetHealth(guardian.Character.Stats.MaxHealth * 0.5f);
        Arena.Place(GameWorld.Player, distance);
        Game.Run(0.1f);
        // Clearing after a short run drops the start-up lines, so Hits sees only this attack's
        // damage.
        Game.Log.Clear();
        // The method is looked up by the InlineData name; a renamed attack makes GetMethod return
        // null, and Invoke then throws.
        typeof(GuardianBoss).GetMethod(attack).Invoke(guardian, null);
        // The ultimate gets 9 s and the other attacks 5 s for their effects to reach the player.
        Game.Run(attack == "RunicUltimate" ? 9f : 5f);
        Assert.True(Arena.Hits(mix) > 0, Game.Log.ToString());
    }

    [Theory]
    [InlineData("Barrage", 25f)]
    [InlineData("RunicUltimate", 25f)]
    public void ABlockedRockOrBoltIsTakenAsABlock(string attack, float distance)
    {
        GuardianBoss guardian = Arena.Ready();
        guardian.Character.Stats.SetHealth(guardian.Character.Stats.MaxHealth * 0.5f);
        Arena.Place(GameWorld.Player, distance);
        // With Blocking set, the rock or bolt must be logged as a block. Half health is set in
        // both cases so the ultimate is available.
        GameWorld.Player.Blocking = true;
        Game.Run(0.1f);
        Game.Log.Clear();
        typeof(GuardianBoss).GetMethod(attack).Invoke(guardian, null);
        Game.Run(attack == "RunicUltimate" ? 6f : 4f);
        Assert.Contains("[Block] Player blocked", Game.Log.ToString());
    }

    [Fact]
    public void TheGuardianTurnsToItsFoeBeforeAttacking()
    {
        GuardianBoss guardian = Arena.Ready();
        // A negative distance puts the player behind the guardian, so it must turn first. No hit
        // may land within 0.2 s, and the slam's mix must land within 4 s more.
        Arena.Place(GameWorld.Player, -3f);
        Game.Log.Clear();
        guardian.Slam();
        Game.Run(0.2f);
        Assert.Equal(0, Arena.Hits(""));
        Game.Run(4f);
        Assert.True(GuardianTurning.Aligned(guardian.transform.rotation, GameWorld.Player.transform.position - guardian.transform.position));
        Assert.True(Arena.Hits("18 Physical + 22 Ethereal") > 0, Game.Log.ToString());
    }

    [Fact]
    public void TheGuardianPursuesItsFoeAndWalksHomePastTheLeash()
    {
        GuardianBoss guardian = Arena.Ready();
        // At 80 units the guardian must move more than 3 from its spot within 20 s. The player
        // then jumps 250 past the spot, and the guardian must end at least 3 closer to home than
        // where it stood.
        Arena.Place(GameWorld.Player, 80f);
        Game.Run(20f);
        Assert.True(Vector3.Distance(guardian.transform.position, GameWorld.GuardianSpot) > 3f, "did not advance");
        GameWorld.Player.transform.position = GameWorld.GuardianSpot + new Vector3(0f, 0f, 250f);
        Vector3 away = guardian.transform.position;
        Game.Run(12f);
        Assert.True(Vector3.Distance(guardian.transform.position, GameWorld.GuardianSpot) < Vector3.Distance(away, GameWorld.GuardianSpot) - 3f, "did not return");
    }

    [Fact]
    public void ThePlayersSwingHurtsTheGuardianThroughItsResistancesAndDrawsItsAttention()
    {
        GuardianBoss guardian = Arena.Ready();
        GameWorld.Player.transform.position = GameWorld.GuardianSpot + new Vector3(0f, 0f, 150f);
        // A bandit 8 units ahead is present while the player is 150 away, so the player is not the
        // only candidate when combatTarget is checked after the swing.
        GameWorld.Npc("bandit", guardian.transform.position + guardian.transform.forward * 8f);
        Game.Run(1f);
        var combatTargetField = typeof(GuardianBoss).GetField("combatTarget", BindingFlags.NonPublic | BindingFlags.Instance);
        Character player = GameWorld.Player;
        GameWorld.Give(2020100, 1);
        GameWorld.Equip(2020100);
        Arena.Place(player, -1.5f);
        Game.Run(0.1f);
        float before = guardian.Character.Stats.CurrentHealth;
        player.SendPerformAttackTrivial(0, 0, false);
        Game.Run(1f);
        // 25 physical, less 12 protection, less 40 % resistance.
        Assert.Equal(before - 7.8f, guardian.Character.Stats.CurrentHealth, 2);
        Assert.Same(player, combatTargetField.GetValue(guardian));
    }
}
