/*
 * Heals the Guardian over time out of combat and resets it when a whole party falls.
 * GuardianRecoveryRules holds pure logic: Advance steps health for one frame, using a quiet-time
 * counter that the caller keeps. GuardianRecoveryHooks prefixes
 * DefeatScenariosManager.DelayedStartDefeat, gathers the lobby's controlled characters, and passes
 * the defeat verdict and world UID to the plugin.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeylineGuardian {
    // Guardian recovery. After 3s out of combat it regains 5% of its maximum
    // health per second; a full party defeat resets it.
    internal static class GuardianRecoveryRules {
        internal const float Delay = 3f;
        internal const float PerSecond = 0.05f;

        /// <summary>
        /// True only for a non-empty party whose members all exist and are dead. A null, destroyed
        /// or living member gives false, and so does an empty list.
        /// </summary>
        internal static bool PartyDefeated(IEnumerable<Character> party) {
            if (party == null) return false;
            bool any = false;
            foreach (var member in party) {
                if (!member || member.Alive) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The quiet counter is capped at Delay, and only time past it heals. Example: quiet 2.5
        /// and dt 1 give 0.5 eligible seconds, so 40 of 200 health rises to 45. Engagement zeroes
        /// quiet, while a dead Guardian or zero inputs leave quiet untouched.
        /// </summary>
        internal static float Advance(float health, float maximum, float dt, bool engaged, ref float quiet) {
            if (engaged) { quiet = 0f; return health; }
            if (health <= 0f || maximum <= 0f || dt <= 0f) return health;
            float after = quiet + dt;
            float eligible = Mathf.Max(0f, after - Delay) - Mathf.Max(0f, quiet - Delay);
            quiet = Mathf.Min(Delay, after);
            return Mathf.Min(maximum, health + maximum * PerSecond * eligible);
        }
    }

    internal static class GuardianRecoveryHooks {
        internal static void Install(Harmony patch) {
            patch.Patch(AccessTools.Method(typeof(DefeatScenariosManager), "DelayedStartDefeat"),
                prefix: new HarmonyMethod(typeof(GuardianRecoveryHooks), "DeathTransition"));
        }

        private static void DeathTransition() {
            var plugin = Plugin.Instance;
            // Only the master client, or a game outside a room, resets the Guardian.
            if (!plugin || PhotonNetwork.isNonMasterClientInRoom || Global.Lobby == null) return;
            try {
                var party = new List<Character>();
                foreach (var player in Global.Lobby.PlayersInLobby)
                    party.Add(player == null ? null : player.ControlledCharacter);
                plugin.ResetGuardianAfterPartyDefeat(
                    GuardianRecoveryRules.PartyDefeated(party),
                    GuardianEncounterStore.SaveWorldUID());
            } catch (System.Exception ex) { plugin.Failure(ex); }
        }
    }
}
