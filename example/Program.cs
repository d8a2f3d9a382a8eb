/*
 * Drives the game from standard input. Main sends log lines to the console stamped with game time,
 * joins co-op when asked, starts the world and steps one frame, then reads one command a line. Run
 * hands each command to GameWorld, the player or the engine and advances time itself, so the world
 * moves only while a command such as wait, move or attack runs. Status prints every character, the
 * pouch and the quest events.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs the game with the plug-in and takes the player's actions, one command a line, printing
/// what the game shows. Time passes only while a command runs (30 frames a second).
/// </summary>
public static class Program
{
    const float Frame = GameWorld.Frame;

    public static int Main(string[] args)
    {
        // Each log line gets the game time to two decimals, as in "[1.03s] ...".
        Debug.Sink = line => Console.WriteLine("[" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "s] " + line);
        // Co-op: "master <link>" hosts, "client <link>" joins; the link is a file path both runs share.
        bool coop = args.Length == 2 && (args[0] == "master" || args[0] == "client");
        if (coop) PlayerSync.Join(args[1], args[0] == "master");
        // A client runs as player 2, so its UID is "local.player.2" and it is not the world host.
        GameWorld.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"), coop && args[0] == "client" ? 2 : 1);
        Engine.Step(Frame);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] word = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped without an echo.
            if (word.Length == 0 || word[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (word[0] == "quit") break;
            // A missing argument (IndexOutOfRangeException from word[n]) or an unparsable number
            // (FormatException) prints the usage line; any other exception leaves the loop and
            // ends Main.
            try { Run(word); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("usage: " + Usage); }
        }
        return 0;
    }

    const string Usage = "wait <s> | move <x> <z> | attack | special | block on|off | equip <id> | give <id> <n> | lock | shoot"
        + " | talk | choose <n> | loot | npc <kind> <x> <z> | save <file> | load <file> | scene <name> | wipe | status | quit";

    /// <summary>
    /// Invariant culture makes "1.5" parse the same in every locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Run(string[] word)
    {
        Character player = GameWorld.Player;
        switch (word[0])
        {
            case "wait": Engine.Run(F(word[1]), Frame); break;
            // Only x and z come from the command; the goal keeps the player's height, and Walk
            // advances time itself.
            case "move": Console.WriteLine("player at " + GameWorld.Walk(new Vector3(F(word[1]), player.transform.position.y, F(word[2])))); break;
            // Attack sends ids 0, 0 and then runs 1.2 s, while special sends 2, 2 and runs 1.8 s.
            case "attack": player.SendPerformAttackTrivial(0, 0, false); Engine.Run(1.2f, Frame); break;
            case "special": player.SendPerformAttackTrivial(2, 2, false); Engine.Run(1.8f, Frame); break;
            // Any word other than "on" turns blocking off.
            case "block": player.Blocking = word[1] == "on"; break;
            case "equip": if (!GameWorld.Equip(int.Parse(word[1]))) Console.WriteLine("no such weapon in the pouch"); Engine.Step(Frame); break;
            case "give": if (!GameWorld.Give(int.Parse(word[1]), int.Parse(word[2]))) Console.WriteLine("no such item"); Engine.Step(Frame); break;
            case "lock": Console.WriteLine(GameWorld.Lock() ? "locked on " + player.TargetingSystem.LockedCharacter.name : "nothing to lock on"); break;
            case "shoot":
                // Without a lock-on point the aim is 10 m ahead and 1 m up; the shot leaves 1.4 m
                // above the feet toward the aim.
                Vector3 aim = player.TargetingSystem.LockingPoint ? player.TargetingSystem.LockingPoint.transform.position : player.transform.position + player.transform.forward * 10f + Vector3.up;
                Vector3 muzzle = player.transform.position + Vector3.up * 1.4f;
                RaycastProjectile.Shoot(player, muzzle, aim - muzzle); Engine.Run(1f, Frame); break;
            case "talk":
                // The first dialogue controller within 6 m in search order is used, not
                // necessarily the nearest.
                var smith = UnityEngine.Object.FindObjectsOfType<NodeCanvas.DialogueTrees.DialogueTreeController>()
                    .FirstOrDefault(c => Vector3.Distance(c.transform.position, player.transform.position) < 6f);
                if (smith) smith.StartDialogue(player); else Console.WriteLine("nobody to talk to here");
                break;
            case "choose": if (!GameWorld.Panel.SelectChoice(int.Parse(word[1]))) Console.WriteLine("no such choice"); break;
            case "loot": if (!GameWorld.Loot()) Console.WriteLine("nothing to loot here"); Engine.Step(Frame); break;
            case "npc": GameWorld.Npc(word[1], new Vector3(F(word[2]), player.transform.position.y, F(word[3]))); Engine.Step(Frame); break;
            case "save": SaveManager.Instance.Save(word[1]); Console.WriteLine("saved " + word[1]); break;
            // After the save loads, the active scene is entered again, which rebuilds the ground
            // and repositions the player.
            case "load": SaveManager.Instance.Load(word[1]); GameWorld.EnterScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name); Engine.Step(Frame); break;
            case "scene": GameWorld.EnterScene(word[1]); Engine.Step(Frame); break;
            // Health is set to 0 and then 4 s run, so whatever follows a death plays out.
            case "wipe": player.Stats.SetHealth(0f); Engine.Run(4f, Frame); break;
            case "status": Status(); break;
            default: Console.WriteLine("usage: " + Usage); break;
        }
    }

    static void Status()
    {
        Character player = GameWorld.Player;
        Console.WriteLine("scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ", time " + Time.time.ToString("0.0"));
        foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
        {
            // A character without a targeting system is shown with no target.
            Character target = c.TargetingSystem ? c.TargetingSystem.LockedCharacter : null;
            Console.WriteLine("  " + c.name + " at " + c.transform.position + " facing " + c.transform.eulerAngles
                + ", health " + c.Stats.CurrentHealth.ToString("0.#") + "/" + c.Stats.MaxHealth.ToString("0.#") + (c.Alive ? "" : " (dead)")
                + (target ? ", target " + target.name : "") + (c.CurrentWeapon ? ", wields " + c.CurrentWeapon : "")
                + (c.StatusEffects.Count > 0 ? ", effects " + string.Join(" ", c.StatusEffects) : ""));
        }
        Console.WriteLine("  pouch: " + string.Join(", ", player.Inventory.Pouch.GetContainedItems()));
        Console.WriteLine("  quest events: " + string.Join(", ", QuestEventManager.Instance.CurrentQuestEvents));
    }
}
