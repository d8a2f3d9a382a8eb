/*
 * Overlays the native hostility checks for any pair that includes the Guardian, which is a
 * Character carrying the empty GuardianIdentity component. The prefixes and transpilers cover
 * targeting, ally tests, lock-on, hurt reactions, detection, squad alerts, raycast projectiles and
 * sub-effect targets. For Guardian pairs they decide through CanAggro. For every other pair they
 * defer to the native logic. Install applies all patches, including GuardianNpcFacing's, through
 * one Harmony instance, and undoes them if any step throws. EnsureEmitter gives the Guardian an
 * emitter that the patched detection can see.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LeylineGuardian {
    internal sealed class GuardianIdentity : MonoBehaviour { }

    // Guardian-specific overlay on the native relation checks; every other
    // character/pair is delegated through the original method.
    internal static class GuardianRelations {
        private const string PatchId = "local.modder.leylineguardian.humanoid-combat";
        private static readonly FieldInfo targetOwner = AccessTools.Field(typeof(TargetingSystem), "m_character");
        private static readonly FieldInfo conditionAI = AccessTools.Field(typeof(AICondition), "m_characterAI");
        private static readonly FieldInfo emitterField = AccessTools.Field(typeof(Character), "m_detectabilityEmitter");
        /// <summary>
        /// Substrings matched against the lowercase name-plus-prefab identity. A match rules a
        /// character out of humanoid and aggro checks before any other test.
        /// </summary>
        private static readonly string[] animals = {
            "hyena", "pearlbird", "pearl bird", "pearl_bird", "wolf", "hound",
            "deer", "boar", "tuano", "mantis", "shrimp", "crab", "shellhorror",
            "shell horror", "shark", "spider" };
        /// <summary>
        /// Fallback substrings, consulted only after every anatomy test has failed.
        /// </summary>
        private static readonly string[] humanoids = {
            "human", "humanoid", "bandit", "mercenary", "merchant", "sorobor",
            "knight", "priest", "assassin", "pirate", "troglodyte", "trog_",
            "wendigo", "lich", "golem", "construct" };
        private static Harmony patches;
        internal static int DetectionReplacements;
        internal static int ProjectileReplacements;

        private static string Identity(Character c) {
            return (c.gameObject.name + " " + c.PathToPrefab).ToLowerInvariant();
        }
        private static bool Animal(string identity) {
            foreach (var text in animals) if (identity.Contains(text)) return true;
            return false;
        }
        internal static bool IsGuardian(Character c) {
            return c && c.GetComponent<GuardianIdentity>() != null;
        }
        /// <summary>
        /// Checks run in order: animal names, humanoid Animator, default visuals, body visuals
        /// name, shoulder geometry, then name list.
        /// </summary>
        internal static bool IsHumanoid(Character c) {
            if (!c) return false;
            string identity = Identity(c);
            if (Animal(identity)) return false;
            // Prefab/renderer facts first; animals have already failed above.
            if (c.Animator && c.Animator.isHuman) return true;
            if (c.Visuals && c.Visuals.UseDefaultVisuals) return true;
            if (!string.IsNullOrEmpty(c.DefaultBodyVisuals) && c.DefaultBodyVisuals.IndexOf(
                "human", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Otherwise judge by the native anatomy: shoulders well above the
            // root and set apart.
            var v = c.Visuals;
            // Example: with controller height 1.8, the clavicle midpoint must sit more than 0.36
            // above the root in local space, and the clavicles must be more than 0.216 apart.
            if (v && v.ClavicleLTrans && v.ClavicleRTrans && v.RootBone && v.TorsoTrans) {
                var t = c.transform;
                var shoulders = t.InverseTransformPoint((v.ClavicleLTrans.position + v.ClavicleRTrans.position) * 0.5f);
                var root = t.InverseTransformPoint(v.RootBone.position);
                float height = c.CharacterController ? c.CharacterController.height : 1.8f;
                if (shoulders.y - root.y > height * 0.20f &&
                    Vector3.Distance(v.ClavicleLTrans.position, v.ClavicleRTrans.position) > height * 0.12f)
                    return true;
            }
            foreach (var text in humanoids) if (identity.Contains(text)) return true;
            return false;
        }
        /// <summary>
        /// Gate for every hook: false means the pair has no Guardian and native behaviour applies.
        /// </summary>
        internal static bool Scoped(Character a, Character b) { return IsGuardian(a) || IsGuardian(b); }

        /// <summary>
        /// Symmetric, and the &amp;&amp; pair groups before ||. It is false for null, self, two
        /// Guardians, or a pair without a Guardian. Example: Guardian and a player-faction
        /// character gives true, but not if that character's identity contains "wolf".
        /// </summary>
        internal static bool CanAggro(Character a, Character b) {
            if (!a || !b || a == b || IsGuardian(a) && IsGuardian(b)) return false;
            Character other = IsGuardian(a) ? b : IsGuardian(b) ? a : null;
            return other && !Animal(Identity(other)) &&
                (other.Faction == Character.Factions.Player || IsHumanoid(other));
        }

        private static Character Owner(TargetingSystem t) {
            return t ? (Character)targetOwner.GetValue(t) : null;
        }

        /// <summary>
        /// Stands in for emitter.Faction plus IsTargetable(Factions). Non-Guardian pairs get the
        /// same faction check the native code made.
        /// </summary>
        internal static bool CanDetect(TargetingSystem targeting, DetectabilityEmitter emitter) {
            if (!targeting || !emitter) return false;
            var owner = Owner(targeting);
            var target = emitter.OwnerChar;
            if (Scoped(owner, target))
                return CanAggro(owner, target) && target && !target.QuestNonTargetable;
            return targeting.IsTargetable(emitter.Faction);
        }

        /// <summary>
        /// Returning false skips the native IsTargetable and uses __result. Returning true runs it
        /// unchanged.
        /// </summary>
        private static bool Targetable(TargetingSystem __instance, Character __0, ref bool __result) {
            var owner = Owner(__instance);
            if (!Scoped(owner, __0)) return true;
            __result = CanAggro(owner, __0) && __0 && !__0.QuestNonTargetable;
            return false;
        }

        /// <summary>
        /// Replaces the raycast projectile's faction test in the same way as CanDetect, but with
        /// the hit Character.
        /// </summary>
        internal static bool ProjectileTarget(TargetingSystem targeting, Character target) {
            if (!targeting || !target) return false;
            var owner = Owner(targeting);
            if (!Scoped(owner, target)) return targeting.IsTargetable(target.Faction);
            return CanAggro(owner, target) && !target.QuestNonTargetable;
        }

        private static bool EffectTarget(SubEffect __instance, Character __0, ref bool __result) {
            var owner = __instance.OwnerCharacter;
            if (!Scoped(owner, __0)) return true;
            __result = CanAggro(owner, __0) && __0 && !__0.QuestNonTargetable;
            return false;
        }

        /// <summary>
        /// For Guardian pairs, allied exactly when aggro is barred. The Guardian is its own ally,
        /// and so are animals that meet it.
        /// </summary>
        private static bool Ally(Character __instance, Character __0, ref bool __result) {
            if (!Scoped(__instance, __0)) return true;
            __result = __instance == __0 || !CanAggro(__instance, __0);
            return false;
        }

        /// <summary>
        /// Blocks the lock only when a Guardian pair may not aggro. A lock point without an owner
        /// passes to native code.
        /// </summary>
        private static bool SetTarget(TargetingSystem __instance, LockingPoint __0) {
            var owner = Owner(__instance);
            var target = __0 ? __0.OwnerChar : null;
            return !target || !Scoped(owner, target) || CanAggro(owner, target);
        }

        /// <summary>
        /// For the Guardian's own AI, the native reaction is always skipped and any GuardianBoss is
        /// told of the attacker. Another NPC hurt in a Guardian pair reacts only if it may aggro.
        /// </summary>
        private static bool Hurt(CharacterAI __instance, Character __0) {
            var owner = __instance.Character;
            if (!Scoped(owner, __0)) return true;
            if (IsGuardian(owner)) {
                // The Guardian skips the native reaction; its boss logic notes the attacker.
                var boss = owner.GetComponent<GuardianBoss>();
                if (boss) boss.NoticeAttacker(__0);
                return false;
            }
            return CanAggro(owner, __0);
        }

        /// <summary>
        /// The condition's AI is private, so it is read by reflection to find the detecting
        /// character.
        /// </summary>
        private static bool Detected(AICEnemyDetection __instance, LockingPoint __0) {
            var ai = (CharacterAI)conditionAI.GetValue(__instance);
            Character owner = ai ? ai.Character : null, target = __0 ? __0.OwnerChar : null;
            return !Scoped(owner, target) || CanAggro(owner, target);
        }

        /// <summary>
        /// The hurt member and the attacker are the first two arguments of SquadMemberHurt. The
        /// squad reacts unless a Guardian pair bars aggro.
        /// </summary>
        private static bool SquadHurt(AISquadMember __0, Character __1) {
            Character owner = __0 ? __0.Character : null;
            return !Scoped(owner, __1) || CanAggro(owner, __1);
        }

        /// <summary>
        /// Finds "ldfld Faction; call IsTargetable". The field load becomes a nop so the emitter
        /// stays on the stack, and the call becomes static CanDetect(targeting, emitter). The nop
        /// keeps the instruction count and any labels in place.
        /// </summary>
        private static IEnumerable<CodeInstruction> Detection(IEnumerable<CodeInstruction> source) {
            var code = new List<CodeInstruction>(source);
            var faction = AccessTools.Field(typeof(DetectabilityEmitter), "Faction");
            var targetable = AccessTools.Method(typeof(TargetingSystem), "IsTargetable",
                new[] { typeof(Character.Factions) });
            int count = 0;
            for (int i = 0; i + 1 < code.Count; i++) {
                if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, faction) ||
                    !Equals(code[i + 1].operand, targetable)) continue;
                code[i].opcode = OpCodes.Nop; code[i].operand = null;
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = AccessTools.Method(typeof(GuardianRelations), "CanDetect");
                ++count;
            }
            if (count != 1)
                throw new InvalidOperationException("Native Guardian perception hook differs: " + count);
            DetectionReplacements = count;
            return code;
        }

        /// <summary>
        /// Same rewrite as Detection, keyed on Character.Faction and redirected to
        /// ProjectileTarget.
        /// </summary>
        private static IEnumerable<CodeInstruction> ProjectileDetection(IEnumerable<CodeInstruction> source) {
            var code = new List<CodeInstruction>(source);
            var faction = AccessTools.Field(typeof(Character), "Faction");
            var targetable = AccessTools.Method(typeof(TargetingSystem), "IsTargetable",
                new[] { typeof(Character.Factions) });
            int count = 0;
            for (int i = 0; i + 1 < code.Count; i++) {
                if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, faction) ||
                    !Equals(code[i + 1].operand, targetable)) continue;
                code[i].opcode = OpCodes.Nop; code[i].operand = null;
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = AccessTools.Method(typeof(GuardianRelations), "ProjectileTarget");
                ++count;
            }
            if (count != 1)
                throw new InvalidOperationException("Native Guardian ray projectile hook differs: " + count);
            ProjectileReplacements = count;
            return code;
        }

        /// <summary>
        /// Idempotent: a second call returns at once while patches are held.
        /// </summary>
        internal static void Install() {
            if (patches != null) return;
            patches = new Harmony(PatchId);
            try {
                GuardianNpcFacing.Install(patches);
                patches.Patch(AccessTools.Method(typeof(TargetingSystem), "IsTargetable",
                    new[] { typeof(Character) }), prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(GuardianRelations), "Targetable")));
                patches.Patch(AccessTools.Method(typeof(Character), "IsAlly", new[] { typeof(Character) }),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "Ally")));
                patches.Patch(AccessTools.Method(typeof(TargetingSystem), "SetLockingPoint"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "SetTarget")));
                patches.Patch(AccessTools.Method(typeof(CharacterAI), "CharHurt"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "Hurt")));
                patches.Patch(AccessTools.Method(typeof(AICEnemyDetection), "Detected"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "Detected")));
                patches.Patch(AccessTools.Method(typeof(AISquad), "SquadMemberHurt"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "SquadHurt")));
                patches.Patch(AccessTools.Method(typeof(AICEnemyDetection), "Update"),
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "Detection")));
                patches.Patch(AccessTools.Method(typeof(RaycastProjectile), "CheckCollision"),
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "ProjectileDetection")));
                patches.Patch(AccessTools.Method(typeof(SubEffect), "IsTargetable"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GuardianRelations), "EffectTarget")));
            } catch { Remove(); throw; }
        }

        /// <summary>
        /// UnpatchSelf removes every patch made under this instance's id. Clearing the field lets
        /// Install run again.
        /// </summary>
        internal static void Remove() {
            if (patches == null) return;
            patches.UnpatchSelf();
            patches = null;
        }

        // Use native DetectabilityEmitter activation and contact colliders; no
        // new team/faction, tag, or layer policy is invented.
        internal static DetectabilityEmitter EnsureEmitter(Character owner) {
            // A missing emitter, or one on the character's root object, is replaced with a child
            // object. The layer and collider set below then apply to that child, not the root. The
            // private field is written so owner.DetectabilityEmitter returns the child.
            var emitter = owner.DetectabilityEmitter;
            if (!emitter || emitter.transform == owner.transform) {
                var child = new GameObject("Guardian detectability emitter");
                child.transform.SetParent(owner.transform, false);
                emitter = child.AddComponent<DetectabilityEmitter>();
                emitterField.SetValue(owner, emitter);
            }
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false;
            emitter.CanAlert = true;
            emitter.Detectability = 100f;
            emitter.VisualDetectability = 100f;
            // Native activation layer.
            int bit = 0;
            while (bit < 32 && (Global.DetectabilityEmittersMask & (1 << bit)) == 0) ++bit;
            // The loop picks the lowest layer set in the mask; a mask with only bit 9 set gives
            // layer 9. An empty mask reaches 32 and throws.
            if (bit == 32) throw new InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = bit;
            var collider = emitter.GetComponent<Collider>();
            // A CharacterController counts as a Collider, but a separate trigger sphere of radius
            // 0.80 is added instead.
            if (!collider || collider is CharacterController) {
                var sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.80f;
                collider = sphere;
            }
            collider.isTrigger = true;
            collider.enabled = true;
            emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            return emitter;
        }
    }
}
