/*
 * These tests check when the Guardian is present in its scene. It spawns once, standing on the
 * ground at its spot with its model, hitboxes and locking point. It waits while the player is
 * within five metres, returns only as a corpse once the defeat event is recorded, and despawns and
 * respawns with scene changes. A missing model file is logged and stops it from spawning.
 */
using System.IO;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class WorldSpawnTests
{
    [Fact]
    public void OneGuardianSpawnsAtItsSpotOnTheGroundFullyBuilt()
    {
        Game.Start();
        Game.Run(4f);
        GuardianBoss guardian = Game.Guardian();
        Assert.NotNull(guardian);
        Vector3 offset = guardian.transform.position - GameWorld.GuardianSpot;
        // The horizontal distance from the spot must be under 0.5 units, and the height within
        // -0.05 to 0.1, so it stands on the ground.
        Assert.True(new Vector2(offset.x, offset.z).magnitude < 0.5f, "at " + guardian.transform.position);
        Assert.InRange(offset.y, -0.05f, 0.1f);
        Assert.NotNull(guardian.GetComponentInChildren<GuardianModel>());
        Assert.Equal(17, guardian.Character.Hitboxes.Length);
        // The locking point sits 3 to 5 units above the Guardian's feet.
        Assert.InRange(guardian.Character.LockingPoint.transform.position.y - guardian.transform.position.y, 3f, 5f);
        Assert.Equal("", Game.Errors);
    }

    [Fact]
    public void NoFreshGuardianSpawnsWhileThePlayerStandsWithinFiveMetres()
    {
        Game.Start();
        // At (3, 0, 2) the player is about 3.6 units away, inside five metres, so no spawn is
        // allowed.
        GameWorld.Player.transform.position = GameWorld.GuardianSpot + new Vector3(3f, 0f, 2f);
        Game.Run(5f);
        Assert.Null(Game.Guardian());
        // At 6 units away the player is outside the five-metre radius, and the Guardian may spawn.
        GameWorld.Player.transform.position = GameWorld.GuardianSpot + new Vector3(6f, 0f, 0f);
        Game.Run(4f);
        Assert.NotNull(Game.Guardian());
    }

    [Fact]
    public void AfterTheDefeatEventOnlyACorpseReturns()
    {
        Game.Start();
        // Recording the defeat quest event makes the next spawn a corpse.
        Assert.True(QuestEventManager.Instance.AddEvent(GuardianWorldRules.DefeatedEvent, 1, false));
        Game.Run(5f);
        Assert.True(Game.Guardian().IsCorpse);
    }

    [Fact]
    public void ASceneChangeDespawnsItAndComingBackSpawnsItAgain()
    {
        Game.Start();
        Game.Run(4f);
        Assert.NotNull(Game.Guardian());
        GameWorld.EnterScene(GameWorld.TownScene);
        Game.Run(4f);
        Assert.Null(Game.Guardian());
        GameWorld.EnterScene(GameWorld.GuardianScene);
        Game.Run(4f);
        Assert.NotNull(Game.Guardian());
    }

    [Fact]
    public void AMissingModelFileIsLoggedAndNoGuardianSpawns()
    {
        string model = Path.Combine(System.AppContext.BaseDirectory, "guardian.lga.gz");
        // The model file is renamed and the finally block puts it back, so later tests still find
        // it.
        File.Move(model, model + ".away");
        try
        {
            Game.Start();
            Game.Run(5f);
            Assert.Null(Game.Guardian());
            Assert.Contains("guardian.lga.gz", Game.Errors);
        }
        finally { File.Move(model + ".away", model); }
        Game.Run(4f);
        // Once the file is back, a Guardian spawns without calling Start again.
        Assert.NotNull(Game.Guardian());
    }
}
