/*
 * Rewrites two native NPC routines with Harmony transpilers so that a hostile NPC locked onto the
 * Guardian works out its facing on the horizontal plane only. The patched
 * CharacterAI.UpdateMovement passes its look-target difference vector through Direction. The
 * patched AISCombat.UpdateMed computes m_angleToTarget with Angle instead of Vector3.Angle. Both
 * helpers act only when Applies holds for the NPC's AI, and otherwise return the native value
 * unchanged. Each transpiler requires exactly one match and throws otherwise, so Install fails
 * rather than patching the wrong IL.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LeylineGuardian {
    // Native NPC movement/attack geometry. When a hostile NPC has the Guardian
    // locked, height is ignored so it does not track the Guardian's shoulders.
    internal static class GuardianNpcFacing {
        /// <summary>
        /// Set to 1 by Movement once UpdateMovement is rewritten; any other count throws before it
        /// is stored. AngleHooks is set the same way by CombatAngle.
        /// </summary>
        internal static int MovementHooks;
        internal static int AngleHooks;
        /// <summary>
        /// Angle is called with only the combat state on the stack, so the state's AI is read
        /// through this private field.
        /// </summary>
        private static readonly FieldInfo stateAI = AccessTools.Field(typeof(AIState), "m_characterAI");

        /// <summary>
        /// True only when this AI's own character is not the Guardian and its locked target is a
        /// living Guardian it may aggro. A null target fails IsGuardian, so target.Alive is never
        /// read on null.
        /// </summary>
        internal static bool Applies(CharacterAI ai) {
            var own = ai ? ai.Character : null;
            var target = ai && ai.TargetingSystem ? ai.TargetingSystem.LockedCharacter : null;
            return own && !GuardianRelations.IsGuardian(own) &&
                GuardianRelations.IsGuardian(target) && target.Alive &&
                GuardianRelations.CanAggro(own, target);
        }

        /// <summary>
        /// Receives the subtraction result still on the stack, followed by the AI pushed by
        /// ldarg_0. Example: (2, 1.5, 0) becomes (2, 0, 0). A purely vertical (0, 3, 0) flattens to
        /// zero, so the AI's forward is returned instead of a zero vector.
        /// </summary>
        internal static Vector3 Direction(Vector3 direction, CharacterAI ai) {
            if (!Applies(ai) || ai.Character.Dodging) return direction;
            direction.y = 0f;
            return direction.sqrMagnitude > 0.000001f ? direction : ai.transform.forward;
        }

        /// <summary>
        /// Example: forward (0, 0, 1) and direction (0, 1, 1) give 45°, and 0° once flattened.
        /// </summary>
        internal static float Angle(Vector3 forward, Vector3 direction, AISCombat state) {
            var ai = (CharacterAI)stateAI.GetValue(state);
            if (Applies(ai)) { forward.y = 0f; direction.y = 0f; }
            return Vector3.Angle(forward, direction);
        }

        /// <summary>
        /// For each load of m_currentLookTarget, scans up to six following instructions for the
        /// Vector3 subtraction and inserts "ldarg_0; call Direction" right after it, so the
        /// difference is filtered before it is used.
        /// </summary>
        private static IEnumerable<CodeInstruction> Movement(IEnumerable<CodeInstruction> source) {
            var code = new List<CodeInstruction>(source);
            var look = AccessTools.Field(typeof(CharacterAI), "m_currentLookTarget");
            var subtract = AccessTools.Method(typeof(Vector3), "op_Subtraction", new[] {
                typeof(Vector3), typeof(Vector3) });
            int count = 0;
            for (int i = 0; i < code.Count; i++) {
                if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, look)) continue;
                for (int j = i + 1; j < Math.Min(i + 7, code.Count); j++) {
                    if (!Equals(code[j].operand, subtract)) continue;
                    code.InsertRange(j + 1, new[] {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(
                            typeof(GuardianNpcFacing), "Direction")) });
                    ++count;
                    // Skips past the two inserted instructions so they are not scanned again.
                    i = j + 2;
                    break;
                }
            }
            if (count != 1)
                throw new InvalidOperationException("Native Guardian facing vector differs: " + count);
            MovementHooks = count;
            return code;
        }

        /// <summary>
        /// Matches only the Vector3.Angle call whose result is stored straight into
        /// m_angleToTarget. It swaps in Angle and pushes this before the call, after both vector
        /// arguments, to fit Angle's parameter order.
        /// </summary>
        private static IEnumerable<CodeInstruction> CombatAngle(IEnumerable<CodeInstruction> source) {
            var code = new List<CodeInstruction>(source);
            var angle = AccessTools.Method(typeof(Vector3), "Angle");
            var target = AccessTools.Field(typeof(AISCombat), "m_angleToTarget");
            int count = 0;
            for (int i = 0; i + 1 < code.Count; i++) {
                if (!Equals(code[i].operand, angle) || code[i + 1].opcode != OpCodes.Stfld ||
                    !Equals(code[i + 1].operand, target)) continue;
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(GuardianNpcFacing), "Angle");
                var instance = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels move to the new ldarg_0 so any branch that jumped to the call also loads
                // the state first.
                instance.labels.AddRange(code[i].labels);
                code[i].labels.Clear();
                code.Insert(i, instance);
                ++count; ++i;
            }
            if (count != 1)
                throw new InvalidOperationException("Native Guardian attack angle differs: " + count);
            AngleHooks = count;
            return code;
        }

        /// <summary>
        /// Called from GuardianRelations.Install with its Harmony instance, so Remove's UnpatchSelf
        /// also undoes these patches.
        /// </summary>
        internal static void Install(Harmony patches) {
            patches.Patch(AccessTools.Method(typeof(CharacterAI), "UpdateMovement"),
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(GuardianNpcFacing), "Movement")));
            patches.Patch(AccessTools.Method(typeof(AISCombat), "UpdateMed"),
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(GuardianNpcFacing), "CombatAngle")));
        }
    }
}
