/*
 * Adds a forging option to the Cierzo blacksmith's dialogue through Harmony prefixes on the
 * dialogue tree's and the panel's multiple-choice requests. When a choice request belongs to a
 * dialogue that ResolveSmith links to the smith, Choices swaps in a copy of the options with one
 * extra entry. Picking that entry opens Menu and then Confirm, which runs Forge. Forge uses Plan
 * to pick Blue Sand, Hackmanite and core shard stacks from the player's inventory, creates the
 * weapon and consumes the picked items. The shared issuing flag keeps the mod's own submenus from
 * being altered by the prefix.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using NodeCanvas.DialogueTrees;

namespace LeylineGuardian
{
    internal static class LeylineSmith
    {
        /// <summary>
        /// Set by Install and cleared by Remove; non-null means both prefixes are in place, which
        /// makes Install a no-op.
        /// </summary>
        private static Harmony patch;
        /// <summary>
        /// Maps each tree to the node that was current when its first smith choice request was
        /// seen; weak keys let an entry go away with its tree.
        /// </summary>
        private static readonly ConditionalWeakTable<DialogueTree, object> menus = new ConditionalWeakTable<DialogueTree, object>();
        /// <summary>
        /// True only while Request issues one of the mod's own menus, so Choices passes those
        /// through unchanged.
        /// </summary>
        private static bool issuing;

        internal const int BlueSand = 6400110;
        internal const int Hackmanite = 6200130;

        internal const string Entry = "Can you forge a weapon from this Leyline Core Shard?";

        /// <summary>
        /// Index-aligned with IDs (Blue Sand, Hackmanite, core shard): the mace needs 2/1/1 and the
        /// hammer 3/2/1. The Cost text must be kept in step with these numbers.
        /// </summary>
        internal static int[] Counts(bool hammer) { return new int[] { hammer ? 3 : 2, hammer ? 2 : 1, 1 }; }
        internal static int[] IDs { get { return new int[] { BlueSand, Hackmanite, GuardianLootRules.CoreID }; } }

        internal static string Cost(bool hammer)
        {
            return (hammer ? "3 Blue Sand + 2 Hackmanite" : "2 Blue Sand + 1 Hackmanite") + " + 1 Leyline Core Shard";
        }
        internal static string WeaponName(bool hammer) { return hammer ? "Faultbreaker (two-handed hammer)" : "Leyline Resonator (one-handed mace)"; }

        internal static bool SmithName(string value)
        {
            if (string.IsNullOrEmpty(value)) { return false; }
            // Matching ignores case, hyphens, underscores and spaces, so "Loud-Hammer" becomes
            // "loudhammer" and matches.
            string key = value.ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            return key.Contains("loudhammer") || key.Contains("blacksmithcierzo") || key.Contains("cierzoblacksmith");
        }

        internal static bool IsSmith(IDialogueActor actor)
        {
            if (actor == null) { return false; }
            if (SmithName(actor.actorRefKey) || SmithName(actor.name)) { return true; }
            if (!actor.transform) { return false; }
            Character ancestor = actor.transform.GetComponentInParent<Character>();
            // Reads the private m_nameLocKey of the nearest Character above the actor by
            // reflection; it is null when there is no such Character.
            string localization = ancestor ? (string)AccessTools.Field(typeof(Character), "m_nameLocKey").GetValue(ancestor) : null;
            return SmithName(localization) || SmithName(actor.transform.name) || SmithName(actor.name) || SmithName(actor.actorRefKey);
        }

        internal static IDialogueActor ResolveSmith(DialogueTree graph, IDialogueActor fallback)
        {
            // Tries, in order: actor parameters, the agent's controller, the tree's actor
            // characters, a lookup keyed on the graph name, and finally the caller's fallback. The
            // first match wins.
            foreach (var parameter in graph.actorParameters)
            {
                IDialogueActor actor = parameter.actor;
                if (SmithName(parameter.name)) { return actor ?? graph.GetActorReferenceByName(parameter.name); }
                if (IsSmith(actor)) { return actor; }
            }
            if (graph.agent)
            {
                DialogueTreeController owner = graph.agent.GetComponent<DialogueTreeController>();
                if (owner && IsSmith(owner)) { return owner; }
            }
            DialogueTreeExt ext = graph as DialogueTreeExt;
            if (ext && ext.ActorCharacters != null)
            {
                foreach (Character actor in ext.ActorCharacters)
                {
                    if (actor)
                    {
                        DialogueTreeController controller = actor.GetComponent<DialogueTreeController>();
                        if (controller && IsSmith(controller)) { return controller; }
                    }
                }
            }
            if (graph.name.StartsWith("Dialogue_Merchant_CierzoBlacksmith", StringComparison.OrdinalIgnoreCase))
            {
                return graph.GetActorReferenceByName("name_merchant_cierzoblacksmith_01 ");
            }
            // Null here tells Choices that the dialogue is not the smith's, so nothing is
            // injected.
            return IsSmith(fallback) ? fallback : null;
        }

        internal static void Install()
        {
            if (patch != null) { return; }
            patch = new Harmony("local.modder.leylineguardian.smith");
            patch.Patch(AccessTools.Method(typeof(DialogueTree), "RequestMultipleChoices"), prefix: new HarmonyMethod(typeof(LeylineSmith), "Choices"));
            patch.Patch(AccessTools.Method(typeof(DialoguePanel), "OnMultipleChoiceRequest"), prefix: new HarmonyMethod(typeof(LeylineSmith), "UiChoices"));
        }

        internal static void Remove()
        {
            if (patch != null) { patch.UnpatchSelf(); patch = null; }
        }

        private static void Choices(DialogueTree __instance, ref MultipleChoiceRequestInfo __0)
        {
            // Leaves the request alone during the mod's own menus, for non-smith dialogue, or when
            // the request has no options or callback.
            if (issuing || __0 == null || ResolveSmith(__instance, __0.actor) == null || __0.options == null || __0.SelectOption == null) { return; }
            if (ArmorMenu(__0.options)) { return; }
            // The entry is already present, for example when both the tree prefix and the panel
            // prefix see the same request; this stops it being added twice.
            foreach (KeyValuePair<IStatement, int> option in __0.options) { if (option.Key.text == Entry) { return; } }
            object seen;
            if (!menus.TryGetValue(__instance, out seen))
            {
                seen = Traverse.Create(__instance).Field("currentNode").GetValue() ?? __instance;
                menus.Add(__instance, seen);
            }
            object current = Traverse.Create(__instance).Field("currentNode").GetValue() ?? __instance;
            if (seen != current) { return; }

            MultipleChoiceRequestInfo original = __0;
            var combined = new Dictionary<IStatement, int>(original.options);
            int forgeID = 0;
            // The new option takes the first value above every existing one. For example, values
            // 0, 1 and 3 give forgeID 4, and no options gives 0.
            foreach (int used in combined.Values) { forgeID = Math.Max(forgeID, used + 1); }
            combined.Add(new Statement(Entry), forgeID);
            DialogueTree graph = __instance;
            bool answered = false;
            // Replacing the by-ref argument makes the original method show the combined list. The
            // answered flag makes the callback act once: forgeID opens Menu, and any other choice
            // goes to the original handler.
            __0 = new MultipleChoiceRequestInfo(original.actor, combined, original.availableTime, original.showLastStatement, delegate (int choice)
            {
                if (answered) { return; }
                answered = true;
                if (choice == forgeID) { Menu(graph, original); return; }
                original.SelectOption(choice);
            });
        }

        private static void UiChoices(DialoguePanel __instance, ref MultipleChoiceRequestInfo __0)
        {
            // The field is looked up on SimpleDialoguePanel but read from the DialoguePanel
            // instance. Only the first active dialogue is considered.
            List<DialogueTreeExt> active = AccessTools.Field(typeof(SimpleDialoguePanel), "m_activeDialogue").GetValue(__instance) as List<DialogueTreeExt>;
            if (active != null && active.Count > 0 && active[0]) { Choices(active[0], ref __0); }
        }

        internal static bool ArmorMenu(Dictionary<IStatement, int> options)
        {
            int armor = 0;
            foreach (KeyValuePair<IStatement, int> option in options)
            {
                string meta = option.Key.meta;
                if (meta == "Merchant_Cierzo_Blacksmith_05" || meta == "Merchant_Cierzo_Blacksmith_06" || meta == "Merchant_Cierzo_Blacksmith_07") { armor++; }
            }
            // Exactly three armor-menu statements mark this menu, which Choices leaves untouched.
            return armor == 3;
        }

        private static Character Customer(DialogueTree graph)
        {
            DialogueTreeExt ext = graph as DialogueTreeExt;
            return ext ? ext.Instigator : null;
        }

        private static void Request(DialogueTree graph, MultipleChoiceRequestInfo info)
        {
            // The finally block resets the flag even if the request throws; otherwise Choices
            // would stay disabled.
            issuing = true;
            try { graph.RequestMultipleChoices(info); }
            finally { issuing = false; }
        }

        private static void Menu(DialogueTree graph, MultipleChoiceRequestInfo original)
        {
            var choices = new Dictionary<IStatement, int>();
            choices.Add(new Statement("Forge " + WeaponName(false) + " — " + Cost(false)), 0);
            choices.Add(new Statement("Forge " + WeaponName(true) + " — " + Cost(true)), 1);
            choices.Add(new Statement("Back."), 2);
            bool answered = false;
            // Calls the constructor that has no showLastStatement argument and passes 0 as the
            // available time.
            Request(graph, new MultipleChoiceRequestInfo(original.actor, choices, 0, delegate (int choice)
            {
                if (answered) { return; }
                answered = true;
                // Back re-issues the untouched original request outside Request, so the prefix
                // runs again and re-adds the forge entry if the tree is still at its seen node.
                if (choice == 2) { graph.RequestMultipleChoices(original); return; }
                if (choice != 0 && choice != 1) { return; }
                Confirm(graph, original, choice == 1);
            }));
        }

        private static void Confirm(DialogueTree graph, MultipleChoiceRequestInfo original, bool hammer)
        {
            var options = new Dictionary<IStatement, int>();
            options.Add(new Statement("Yes. Use " + Cost(hammer) + ". No silver fee."), 0);
            options.Add(new Statement("Not yet."), 1);
            bool answered = false;
            Request(graph, new MultipleChoiceRequestInfo(original.actor, options, 0, delegate (int choice)
            {
                if (answered) { return; }
                answered = true;
                if (choice != 0) { Menu(graph, original); return; }
                Character player = Customer(graph);
                IDialogueActor actor = ResolveSmith(graph, original.actor);
                string message;
                // Forging runs only for a live, local player while the dialogue is still running
                // and the smith can still be resolved; otherwise the smith gives a come-back line.
                if (!graph.isRunning || actor == null || !player || !player.Alive || !player.IsPhotonPlayerLocal)
                {
                    message = "Come speak to me at the forge when you're ready.";
                }
                else
                {
                    message = Forge(player, hammer)
                        ? "There. The Leyline Core Shard is secure, but its power still needs a careful hand. Your weapon is in your inventory."
                        : "Bring me " + Cost(hammer) + ". Keep the materials in your pockets or equipped backpack; I can't work with supplies left in a stash or on the ground.";
                }
                // After the subtitle finishes, the forge menu opens again.
                graph.RequestSubtitles(new SubtitlesRequestInfo(actor ?? original.actor, new Statement(message), delegate { Menu(graph, original); }));
            }));
        }

        internal static bool Plan(IEnumerable<Item> owned, bool hammer, out KeyValuePair<string, int>[] consumed)
        {
            int[] ids = IDs;
            int[] remaining = Counts(hammer);
            var result = new List<KeyValuePair<string, int>>();
            var seen = new HashSet<string>();
            foreach (Item item in owned)
            {
                // Skips destroyed, prefab or UID-less items and any repeated UID, so each stack is
                // counted once.
                if (!item || item.IsPrefab || item.DestroyWanted || item.IsPendingDestroy || string.IsNullOrEmpty(item.UID) || !seen.Add(item.UID)) { continue; }
                for (int n = 0; n < ids.Length; n++)
                {
                    if (item.ItemID != ids[n] || remaining[n] <= 0) { continue; }
                    // Takes at most what is still needed. For example, a need of 3 Blue Sand with
                    // stacks of 2 and 5 takes 2 and then 1.
                    int take = Math.Min(remaining[n], item.IsStackable ? item.RemainingAmount : 1);
                    if (take <= 0) { continue; }
                    remaining[n] -= take;
                    result.Add(new KeyValuePair<string, int>(item.UID, take));
                }
            }
            // On any shortfall, consumed stays null and nothing is reserved.
            consumed = null;
            foreach (int left in remaining) { if (left > 0) { return false; } }
            consumed = result.ToArray();
            return true;
        }

        internal static bool Forge(Character player, bool hammer)
        {
            if (!player || !player.Inventory || !player.Inventory.Pouch || !ItemManager.Instance) { return false; }
            var held = new List<Item>();
            foreach (int id in IDs) { held.AddRange(player.Inventory.GetOwnedItems(id)); }
            KeyValuePair<string, int>[] consumed;
            if (!Plan(held, hammer, out consumed)) { return false; }
            // The weapon is checked and created before any materials are consumed, so the early
            // returns leave the inventory unchanged.
            int result = hammer ? LeylineWeaponRules.HammerID : LeylineWeaponRules.MaceID;
            if (!ResourcesPrefabManager.Instance.GetItemPrefab(result)) { return false; }
            Item product = ItemManager.Instance.GenerateItemNetwork(result);
            if (!product) { return false; }
            product.InitCachedInfos();
            product.ForceNonSavable = false;
            // Removes exactly the UID and amount pairs chosen by Plan.
            ItemManager.Instance.ConsumeCraftingItems(null, consumed);
            player.Inventory.TakeItemToPouch(product);
            // Marks the game as needing a save so the trade is persisted.
            if (SaveManager.Instance != null) { SaveManager.Instance.SetSaveRequired(); }
            return true;
        }
    }
}
