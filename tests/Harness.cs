using System.Linq;
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in, Harmony and the game's singletons are process-wide: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's world with the plug-in, as the example does, in a fresh config folder.</summary>
static class Game
{
    public const float Frame = GameWorld.Frame;
    public static string Config;
    public static readonly System.Text.StringBuilder Log = new System.Text.StringBuilder();

    public static void Start(string config = null)
    {
        Stop();
        Begin(config);
    }

    /// <summary>Starts the world without clearing the one before, e.g. a room joined; player 2 joins player 1's world.</summary>
    public static void Begin(string config, int playerNumber = 1)
    {
        Config = config ?? Path.Combine(Path.GetTempPath(), "leyline-tests", Guid.NewGuid().ToString("N"));
        Log.Clear();
        Debug.Sink = line => Log.AppendLine(line);
        GameWorld.Start(Config, playerNumber);
        Engine.Step(Frame);
    }

    public static void Stop()
    {
        // The room is left first, so tearing this world down sends nothing to a recorded link.
        PhotonNetwork.offlineMode = true; PhotonNetwork.inRoom = false; PhotonNetwork.Transport = null;
        PhotonNetwork.player = new PhotonPlayer(true, 1); PhotonNetwork.masterClient = null; PhotonNetwork.playerList = new PhotonPlayer[0];
        Engine.Reset();
        Engine.Flush();
    }

    public static void Run(float seconds) => Engine.Run(seconds, Frame);

    /// <summary>The live Guardian of the scene, or null.</summary>
    public static LeylineGuardian.GuardianBoss Guardian()
    {
        LeylineGuardian.GuardianBoss[] found = UnityEngine.Object.FindObjectsOfType<LeylineGuardian.GuardianBoss>();
        Assert.True(found.Length <= 1, "more than one Guardian");
        return found.Length == 1 ? found[0] : null;
    }

    /// <summary>Runs frames until a Guardian is there (at most about 7 s) and returns it.</summary>
    public static LeylineGuardian.GuardianBoss AwaitGuardian()
    {
        for (int frame = 0; frame < 200 && !Guardian(); frame++) Engine.Step(Frame);
        return Guardian();
    }

    public static string Errors => Log.ToString().Contains("[Error") || Log.ToString().Contains("[Exception]") ? Log.ToString() : "";
}

/// <summary>Puts the player in front of the Guardian at a distance, facing it.</summary>
static class Arena
{
    public static LeylineGuardian.GuardianBoss Ready()
    {
        Game.Start();
        Game.Run(3.5f);
        return Game.Guardian();
    }

    public static void Place(Character who, float distance, float side = 0f)
    {
        LeylineGuardian.GuardianBoss guardian = Game.Guardian();
        Transform t = guardian.transform;
        who.transform.position = t.position + t.forward * distance + t.right * side;
        who.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(t.position - who.transform.position, Vector3.up));
    }

    public static int Hits(string mix) => Game.Log.ToString().Split('\n').Count(l => l.Contains("-> Player: " + mix));
}
