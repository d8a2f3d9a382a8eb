/*
 * These tests check the Guardian's standing toward other characters. Bandits detect it, turn to
 * face it and trade hits with it. Animals treat it as an ally and leave it alone. The player's
 * lock-on, raycast projectiles and weapon status effects all reach it. Two bandits without the
 * Guardian still follow their usual faction rules.
 */
using System.Reflection;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class RelationTests
{
    /// <summary>
    /// Reads the Guardian's private combatTarget field by reflection and casts it to Character.
    /// </summary>
    static Character Target(GuardianBoss guardian) =>
        (Character)typeof(GuardianBoss).GetField("combatTarget", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(guardian);

    /// <summary>The Guardian at its spot with the player far away, out of the fight.</summary>
    static GuardianBoss Alone()
    {
        GuardianBoss guardian = Arena.Ready();
        GameWorld.Player.transform.position = GameWorld.GuardianSpot + new Vector3(0f, 0f, 150f);
        return guardian;
    }

    [Fact]
    public void ABanditDetectsTheGuardianFacesItLevelAndTheyFight()
    {
        GuardianBoss guardian = Alone();
        // The bandit is placed 9 units straight ahead of the Guardian, within range to detect it.
        Character bandit = GameWorld.Npc("bandit", guardian.transform.position + guardian.transform.forward * 9f);
        Game.Run(6f);
        Assert.Same(guardian.Character, bandit.TargetingSystem.LockedCharacter);
        // DeltaAngle handles wrap-around, so a pitch of 359.8 counts as 0.2 degrees from level and
        // passes.
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(bandit.transform.eulerAngles.x, 0f)) < 0.5f, "pitch " + bandit.transform.eulerAngles.x);
        Assert.Same(bandit, Target(guardian));
        Assert.Contains("[Hit] Leyline Guardian -> Bandit", Game.Log.ToString());
        // Log lines in both directions show that each side actually landed hits.
        Assert.Contains("[Hit] Bandit -> Leyline Guardian", Game.Log.ToString());
    }

    [Fact]
    public void AnAnimalIsLeftAloneAndTakesTheGuardianForAnAlly()
    {
        GuardianBoss guardian = Alone();
        Character hyena = GameWorld.Npc("hyena", guardian.transform.position + guardian.transform.forward * 5f);
        Game.Run(6f);
        Assert.True(hyena.IsAlly(guardian.Character));
        Assert.Null(hyena.TargetingSystem.LockedCharacter);
        Assert.Null(Target(guardian));
        // Health still at its maximum shows the Guardian never hit the hyena.
        Assert.Equal(hyena.Stats.MaxHealth, hyena.Stats.CurrentHealth);
    }

    [Fact]
    public void ThePlayersLockOnProjectilesAndStatusEffectsReachTheGuardian()
    {
        GuardianBoss guardian = Arena.Ready();
        // The player stands 12 units from the Guardian, close enough for Lock to pick it.
        Arena.Place(GameWorld.Player, 12f);
        Assert.True(GameWorld.Lock());
        Assert.Same(guardian.Character, GameWorld.Player.TargetingSystem.LockedCharacter);
        float before = guardian.Character.Stats.CurrentHealth;
        Vector3 muzzle = GameWorld.Player.transform.position + Vector3.up * 1.4f;
        // The shot aims from 1.4 units above the player's feet at the locked character's locking
        // point.
        RaycastProjectile.Shoot(GameWorld.Player, muzzle, GameWorld.Player.TargetingSystem.LockingPoint.transform.position - muzzle);
        Game.Run(1f);
        Assert.True(guardian.Character.Stats.CurrentHealth < before);
        // Item 9024781 is the one-handed mace, whose hex child applies Haunted.
        GameWorld.Give(9024781, 1);
        GameWorld.Equip(9024781);
        var effect = GameWorld.Player.CurrentWeapon.GetComponentInChildren<AddStatusEffect>();
        Assert.True(effect.IsTargetable(guardian.Character));
        // Weapon effects are synchronized straight onto the Guardian, so the test does not depend
        // on landing a melee hit.
        GameWorld.Player.CurrentWeapon.SynchronizeEffects(EffectSynchronizer.EffectCategories.Weapon, guardian.Character);
        Assert.Contains("Haunted", guardian.Character.StatusEffects);
    }

    [Fact]
    public void PairsWithoutTheGuardianKeepTheNativeFactionRules()
    {
        Alone();
        // This pair is placed 30 units out on both x and z from the Guardian's spot, and the two
        // are 2 units apart.
        Character bandit = GameWorld.Npc("bandit", GameWorld.GuardianSpot + new Vector3(30f, 0f, 30f));
        Character other = GameWorld.Npc("bandit", GameWorld.GuardianSpot + new Vector3(32f, 0f, 30f));
        Assert.True(bandit.IsAlly(other));
        Assert.True(bandit.TargetingSystem.IsTargetable(GameWorld.Player));
        // The player stands 6 units behind the first bandit on z, which it must detect and lock
        // within two seconds.
        GameWorld.Player.transform.position = bandit.transform.position + new Vector3(0f, 0f, -6f);
        Game.Run(2f);
        Assert.Same(GameWorld.Player, bandit.TargetingSystem.LockedCharacter);
    }
}
