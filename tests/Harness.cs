using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in, Harmony and the game's singletons are process-wide: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's world with the plug-in, as the example does, in a fresh config folder.</summary>
static class Game
{
    public const float Frame = 1f / 30f;
    public static string Config;

    public static void Start(string config = null)
    {
        Stop();
        Config = config ?? Path.Combine(Path.GetTempPath(), "leyline-tests", Guid.NewGuid().ToString("N"));
        GameWorld.Start(Config);
        Engine.Step(Frame);
    }

    public static void Stop()
    {
        Engine.Reset();
        Engine.Flush();
    }

    public static void Run(float seconds) => Engine.Run(seconds, Frame);
}
