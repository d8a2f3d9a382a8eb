/*
 * These tests check how the Guardian regains health. Once left alone, it heals by the same amount
 * whether it is live in its scene or held in GuardianEncounterStore while the host is in town. A
 * party wipe resets a live or stored Guardian to the full 1200 and clears its private combatTarget
 * field. A Guardian already at zero health is never revived.
 */
using System.Reflection;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class RecoveryTests
{
    /// <summary>
    /// Puts the player 150 units along z from the Guardian's spot, so the Guardian has nobody to
    /// fight.
    /// </summary>
    static void Away() => GameWorld.Player.transform.position = GameWorld.GuardianSpot + new Vector3(0f, 0f, 150f);

    [Fact]
    public void LeftAloneForThreeSecondsTheGuardianRegainsFivePercentASecond()
    {
        GuardianBoss guardian = Arena.Ready();
        Away();
        guardian.Character.Stats.SetHealth(720f);
        Game.Run(3f);
        // After three seconds health is still near 720, so no healing has started yet.
        Assert.InRange(guardian.Character.Stats.CurrentHealth, 720f, 730f);
        Game.Run(2f);
        // Two more seconds at 5% of 1200 (60 a second) add 120, which gives 840 and sits inside
        // the range.
        Assert.InRange(guardian.Character.Stats.CurrentHealth, 830f, 850f);
    }

    [Fact]
    public void AStoredGuardianHealsTheSameWayWhileTheHostIsElsewhere()
    {
        GuardianBoss guardian = Arena.Ready();
        Away();
        guardian.Character.Stats.SetHealth(720f);
        Game.Run(0.1f);
        GameWorld.EnterScene(GameWorld.TownScene);
        Game.Run(5f);
        float stored = GuardianEncounterStore.Current.Health;
        Assert.InRange(stored, 830f, 850f);
        GameWorld.EnterScene(GameWorld.GuardianScene);
        // Health checked again on return can only equal or exceed the stored value.
        Assert.True(Game.AwaitGuardian().Character.Stats.CurrentHealth >= stored);
    }

    [Fact]
    public void APartyWipeRestoresALiveOrStoredGuardianAndDropsItsTarget()
    {
        GuardianBoss guardian = Arena.Ready();
        Arena.Place(GameWorld.Player, 20f);
        guardian.Character.Stats.SetHealth(720f);
        Game.Run(1f);
        GameWorld.Player.Stats.SetHealth(0f);
        Game.Run(0.5f);
        Assert.Equal(1200f, guardian.Character.Stats.CurrentHealth);
        // The private combatTarget field is read by reflection, and null means the Guardian has
        // dropped its target.
        Assert.Null(typeof(GuardianBoss).GetField("combatTarget", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(guardian));
        Game.Run(4f);
        guardian.Character.Stats.SetHealth(720f);
        GameWorld.EnterScene(GameWorld.TownScene);
        Game.Run(0.5f);
        GameWorld.Player.Stats.SetHealth(0f);
        Game.Run(0.5f);
        // This wipe happens while the host is in town, so the full reset must reach the stored
        // record.
        Assert.Equal(1200f, GuardianEncounterStore.Current.Health);
    }

    [Fact]
    public void APartyWipeNeverRevivesADeadGuardian()
    {
        GuardianBoss guardian = Arena.Ready();
        guardian.Character.Stats.SetHealth(0f);
        Game.Run(1f);
        GameWorld.Player.Stats.SetHealth(0f);
        Game.Run(1f);
        Assert.True(guardian.IsCorpse);
        // Health stays at zero after the wipe, and the Guardian remains a corpse.
        Assert.Equal(0f, guardian.Character.Stats.CurrentHealth);
        Game.Run(4f);
        GameWorld.EnterScene(GameWorld.TownScene);
        GameWorld.Player.Stats.SetHealth(0f);
        Game.Run(1f);
        // The stored record of a dead Guardian also stays at zero after a wipe in town.
        Assert.Equal(0f, GuardianEncounterStore.Current.Health);
    }
}
