/*
 * Exercises the Guardian's co-op traffic over PhotonNetwork in a test room. Capture wraps the
 * transport so that every event with GuardianNetwork's code is recorded with its time, kind and
 * body. Start stops the old world, joins a link folder as master or client, and begins that
 * player's world. CoopTests checks the master's frame rates and a client's replica. CoopRuleTests
 * feeds hand-built events to Deliver and checks which ones are replayed or dropped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class CoopTests
{
    /// <summary>The Guardian's co-op events a peer raised: time, kind and body.</summary>
    static readonly List<(float time, int kind, object[] body)> sent = new List<(float, int, object[])>();

    static void Capture()
    {
        sent.Clear();
        var previousTransport = PhotonNetwork.Transport;
        PhotonNetwork.Transport = (code, content, targets) =>
        {
            // The event is read as an object[] with the kind at index 1 and the body at index 2,
            // the same layout Envelope builds.
            if (code == GuardianNetwork.EventCode) { var e = (object[])content; sent.Add((Time.time, (int)e[1], (object[])e[2])); }
            // The earlier transport still receives every event, so capturing does not stop
            // delivery.
            previousTransport?.Invoke(code, content, targets);
        };
    }

    static string Link() => Path.Combine(Path.GetTempPath(), "leyline-tests", System.Guid.NewGuid().ToString("N"), "coop");

    static void Start(string link, bool master)
    {
        Game.Stop();
        Directory.CreateDirectory(Path.GetDirectoryName(link));
        PlayerSync.Join(link, master);
        // Master and client get separate folders beside the shared link, and player numbers 1 and
        // 2.
        Game.Begin(Path.GetDirectoryName(link) + (master ? "/master" : "/client"), master ? 1 : 2);
        Capture();
    }

    [Fact]
    public void TheMasterSendsAFrameAtOnceOnAChangeThenAtItsRates()
    {
        Start(Link(), true);
        Game.Run(3.5f);
        GuardianBoss guardian = Game.Guardian();
        Arena.Place(GameWorld.Player, 3f);
        Game.Run(1f);
        sent.Clear();
        guardian.Slam();
        // A kind 1 frame must be out one frame after the slam. Over the next second, 10 to 13
        // frames are expected.
        Engine.Step(Game.Frame);
        Assert.Contains(sent, e => e.kind == 1);
        Game.Run(1f);
        Assert.InRange(sent.Count(e => e.kind == 1), 10, 13);
        Assert.Contains(sent, e => e.kind == 2 && (string)e.body[1] == "slam");
        // After death and 4 s of settling, only 3 to 4 frames may go out in 3 s.
        guardian.Character.Stats.SetHealth(0f);
        Game.Run(4f);
        sent.Clear();
        Game.Run(3f);
        Assert.InRange(sent.Count(e => e.kind == 1), 3, 4);
    }

    [Fact]
    public void AClientBuildsAReplicaThatFollowsTheMastersFrames()
    {
        string link = Link();
        Start(link, true);
        Game.Run(3.5f);
        Arena.Place(GameWorld.Player, 3f);
        Game.Run(4f);
        GuardianBoss guardian = Game.Guardian();
        Vector3 place = guardian.transform.position;
        // The master's guardian is killed before the client joins. The replica must first report
        // 1200 health and later catch up to 0 and the corpse state.
        guardian.Character.Stats.SetHealth(0f);
        Game.Run(4f);
        Start(link, false);
        Game.Run(6f);
        GuardianBoss replica = Game.Guardian();
        Assert.True(replica.Replica);
        Assert.False(replica.Autonomous);
        Assert.True(Vector3.Distance(place, replica.transform.position) < 0.5f);
        Assert.Equal(1200f, replica.Character.Stats.CurrentHealth);
        Game.Run(6f);
        // Unity's bool conversion checks that the replica object has not been destroyed.
        Assert.True(replica, Game.Log.ToString());
        Assert.Equal(0f, replica.Character.Stats.CurrentHealth);
        Assert.True(replica.IsCorpse);
        Assert.Equal(3, replica.GetComponentInChildren<GuardianModel>().ClipIndex);
    }
}

public class CoopRuleTests
{
    /// <summary>
    /// Sender id used for player 2 in delivered events.
    /// </summary>
    const string Client = "local.player.2";

    /// <summary>The master's world, with player 2 in the room standing at a place and holding a weapon.</summary>
    static void MasterWithClientAt(Vector3 place, int weapon)
    {
        Game.Stop();
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "leyline-tests", System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        PlayerSync.Join(System.IO.Path.Combine(folder, "coop"), true);
        Game.Begin(folder);
        // Event 196 announces player 2 with its id, name and place, and its weapon id as the last
        // field.
        PhotonNetwork.Deliver(196, new object[] { Client, "Player 2", place, 0f, 500f, false, weapon }, 2);
        Engine.Step(Game.Frame);
    }

    static bool Heard(string name)
    {
        // Three frames let a delivered event become a playing source.
        for (int frame = 0; frame < 3; frame++) Engine.Step(Game.Frame);
        return Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip && s.clip.name == name);
    }

    /// <summary>
    /// Builds an event the way GuardianNetwork sends it: protocol, then kind, then body.
    /// </summary>
    static object[] Envelope(int kind, params object[] body) => new object[] { GuardianNetwork.Protocol, kind, body };

    [Fact]
    public void AClientsWeaponSoundOrEffectIsReplayedOnlyFromItsOwnerNearby()
    {
        Vector3 near = GameWorld.GuardianSpot + new Vector3(0f, 0f, 25f);
        MasterWithClientAt(near, 9024782);
        // A kind 2 sound is replayed when its last field names the client and its place is near
        // that player. A place 20 units away, a sender of local.player, or the guardian's slam
        // clip are each refused.
        PhotonNetwork.Deliver(197, Envelope(2, "local.player", "brand_burst", near + Vector3.up, 1f, 1.5f, 3, 1f, Client), 2);
        Assert.True(Heard("brand_burst"));
        PhotonNetwork.Deliver(197, Envelope(2, "local.player", "hammer_wave", near + Vector3.forward * 20f, 1f, 1.5f, 3, 1f, Client), 2);
        Assert.False(Heard("hammer_wave"));
        PhotonNetwork.Deliver(197, Envelope(2, "local.player", "hammer_wave", near, 1f, 1.5f, 3, 1f, "local.player"), 2);
        Assert.False(Heard("hammer_wave"));
        PhotonNetwork.Deliver(197, Envelope(2, "local.player", "slam", near, 1f, 1.5f, 0, 1f, Client), 2);
        Assert.False(Heard("slam"));
        // A kind 3 event spawns a shockwave only when its owner field is the client; one naming
        // local.player leaves none after 0.2 s.
        PhotonNetwork.Deliver(197, Envelope(3, "local.player", "local.player", 0, near, ""), 2);
        Game.Run(0.2f);
        Assert.Empty(Object.FindObjectsOfType<LeylineShockwave>());
        PhotonNetwork.Deliver(197, Envelope(3, "local.player", Client, 0, near, ""), 2);
        Engine.Step(Game.Frame);
        Assert.Single(Object.FindObjectsOfType<LeylineShockwave>());
    }

    [Fact]
    public void MalformedOrForeignEventsAreDropped()
    {
        Game.Stop();
        PhotonNetwork.JoinRoom(2, 1, 2);
        Game.Begin(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "leyline-tests", System.Guid.NewGuid().ToString("N")), 2);
        // A 13-byte body must not throw. A foreign protocol, an envelope without a body, and a
        // 20-byte body from sender 3 must all be ignored, leaving no latest frame and no errors.
        Assert.Null(Record.Exception(() => PhotonNetwork.Deliver(197, Envelope(1, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 }), 1)));
        PhotonNetwork.Deliver(197, new object[] { "Another.mod", 1, new object[] { new byte[20] } }, 1);
        PhotonNetwork.Deliver(197, new object[] { GuardianNetwork.Protocol, 1 }, 1);
        PhotonNetwork.Deliver(197, Envelope(1, new byte[20]), 3);
        Game.Run(0.5f);
        Assert.Null(GuardianNetwork.Current.Latest);
        Assert.Equal("", Game.Errors);
    }
}
