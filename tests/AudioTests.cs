/*
 * Drives the Guardian in a started world and checks its sounds by sampling every AudioSource each
 * frame. Listen records a sound start when a source is newly playing, switches clip or rewinds its
 * playback time. The first test checks placement, volume scaling and the looping hum. The second
 * writes an [Audio] section into a fresh config folder before starting the game, to change levels
 * or silence sound. The third moves the Audio folder away and expects a silent fight that still
 * deals damage and logs one warning.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class AudioTests
{
    /// <summary>Runs frames and notes every sound that starts (name, place, volume).</summary>
    static List<(string name, Vector3 at, float volume)> Listen(float seconds)
    {
        var heard = new List<(string, Vector3, float)>();
        // Keyed per source, this holds the clip and playback time seen on the last frame, so a
        // replay of the same clip shows up as its time going backwards, for example 0.9 then 0.1.
        var last = new Dictionary<AudioSource, (AudioClip clip, float time)>();
        for (float t = 0f; t < seconds; t += Game.Frame)
        {
            Engine.Step(Game.Frame);
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
            {
                // A stopped source is forgotten, so if it plays again later, even from mid-clip,
                // it counts as a new sound.
                if (!source.isPlaying) { last.Remove(source); continue; }
                if (!last.TryGetValue(source, out var was) || was.clip != source.clip || source.time < was.time)
                    heard.Add((source.clip.name, source.transform.position, source.volume));
                last[source] = (source.clip, source.time);
            }
        }
        return heard;
    }

    static void Configure(string config, string settings)
    {
        Directory.CreateDirectory(config);
        // Overwrites the whole file on each call, so a second Configure in a test replaces the
        // earlier settings rather than adding to them.
        File.WriteAllText(Path.Combine(config, "local.val.leylineguardian.cfg"), "[Audio]\n" + settings + "\n");
    }

    [Fact]
    public void TheBusPlaysAttackStepAndHitSoundsAtTheirPlacesAndTheHumLoops()
    {
        GuardianBoss guardian = Arena.Ready();
        Arena.Place(GameWorld.Player, 3f);
        guardian.Slam();
        var heard = Listen(3f);
        var slam = heard.First(h => h.name == "slam");
        Assert.True(Vector3.Distance(slam.at, guardian.transform.position) < 1f);
        Assert.Contains(heard, h => h.name == "slam_windup");
        // 1 x Volume 0.85 x GuardianVolume 0.7.
        Assert.Equal(0.595f, slam.volume, 3);
        var hum = Object.FindObjectsOfType<AudioSource>().First(s => s.clip && s.clip.name == "core_hum");
        Assert.True(hum.isPlaying && hum.loop);
        // Moving the player 40 units away and raising health to 1000 gives the fight 10 s in which
        // hit_ sounds and step_ sounds must occur, and steps must sit less than 1.5 above the
        // guardian's origin.
        Arena.Place(GameWorld.Player, 40f);
        guardian.Character.Stats.SetHealth(1000f);
        heard = Listen(10f);
        Assert.Contains(heard, h => h.name.StartsWith("hit_"));
        Assert.Contains(heard, h => h.name.StartsWith("step_") && h.at.y < guardian.transform.position.y + 1.5f);
    }

    [Fact]
    public void TheAudioSettingsSetTheLevelsAndCanSilenceIt()
    {
        string config = Path.Combine(Path.GetTempPath(), "leyline-tests", System.Guid.NewGuid().ToString("N"));
        Configure(config, "GuardianVolume = 0.5\nVolume = 1");
        Game.Start(config);
        Game.Run(3.5f);
        Arena.Place(GameWorld.Player, 3f);
        Game.Guardian().Slam();
        Assert.Equal(0.5f, Listen(3f).First(h => h.name == "slam").volume, 3);
        Configure(config, "Enabled = false");
        Game.Start(config);
        Game.Run(3.5f);
        Arena.Place(GameWorld.Player, 3f);
        Game.Guardian().Slam();
        Assert.Empty(Listen(3f));
    }

    [Fact]
    public void WithoutTheAudioFolderTheFightGoesOnSilentAfterOneWarning()
    {
        string audio = Path.Combine(System.AppContext.BaseDirectory, "Audio");
        // Renaming the folder hides every clip; the finally block moves it back so later tests
        // still find it even when an assert fails.
        Directory.Move(audio, audio + ".away");
        try
        {
            GuardianBoss guardian = Arena.Ready();
            Arena.Place(GameWorld.Player, 3f);
            guardian.Slam();
            Assert.Empty(Listen(4f));
            Assert.True(Arena.Hits("18 Physical + 22 Ethereal") > 0);
            // Exactly one log line may carry the warning, however many sounds the fight tried to
            // play.
            Assert.Single(Game.Log.ToString().Split('\n'), l => l.Contains("Guardian audio unavailable"));
        }
        finally { Directory.Move(audio + ".away", audio); }
    }
}
