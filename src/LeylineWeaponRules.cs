/*
 * Holds the tuning constants and checks shared by two crafted weapons, and wires them into
 * Character with Harmony. A postfix on HasHit filters local-player special hits. Hammer hits go to
 * a LeylineHammerSmash found on the attacker's animator. Mace hits pass a per-character cooldown
 * stored in LeylineWeaponCharge and then spawn a RunicBrandFx. Damage turns physical, ethereal and
 * impact values into either a block or a hit, followed by optional effects and knockdown. Remove
 * undoes the patches and tears down every live smash and brand.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeylineGuardian {
internal static class LeylineWeaponRules
{
    internal const int MaceID = 9024781, HammerID = 9024782;
    internal const int MaceBase = 2020100, HammerBase = 2120110;
    internal const float BrandDamage = 18f, BrandImpact = 35f, BrandArcDamage = 12f, BrandArcImpact = 18f, BrandDelay = 1.2f, BrandCooldown = 10f;
    internal const float BrandRange = 5f;
    internal const float HammerPhysical = 10f, HammerEthereal = 14f, HammerImpact = 65f, HammerCooldown = 12f, HammerRadius = 4.5f;
    internal const int BrandArcs = 3;
    internal static bool IsWeapon(int id) { return id == MaceID || id == HammerID; }
    /// <summary>
    /// Accepts only a hit from one of these weapons that was not blocked, dealt positive damage and
    /// landed on a live target.
    /// </summary>
    internal static bool ValidHit(int id, bool blocked, float damage, bool alive)
    {
        return IsWeapon(id) && !blocked && damage > 0f && alive;
    }
    internal static bool CanAffect(Weapon weapon, Character target)
    {
        Character wearer = weapon ? weapon.OwnerCharacter : null;
        // Requires a weapon with an owner. It rejects the owner itself, dead or quest-untargetable
        // targets, targets without stats or inactive in the hierarchy, and any target the owner's
        // targeting system refuses.
        return wearer && target && target != wearer && target.Alive && !target.QuestNonTargetable && target.Stats && target.gameObject.activeInHierarchy && wearer.TargetingSystem && wearer.TargetingSystem.IsTargetable(target);
    }
    internal static bool InPulse(Vector3 origin, Vector3 feet, float height, float radius)
    {
        // Tests horizontal reach and vertical overlap separately. Reach is the distance to the
        // feet, which may be up to HammerRadius plus the target's radius: 4.9 m for a radius of
        // 0.4. The body span [feet.y, feet.y + height] must also overlap the band [origin.y - 0.3,
        // origin.y + 1.3].
        return Vector3.ProjectOnPlane(feet - origin, Vector3.up).magnitude <= HammerRadius + radius && feet.y <= origin.y + 1.3f && feet.y + height >= origin.y - .3f;
    }
    internal const string HammerDescription = "A heavy hammer built around the Guardian's glowing heart.\n\nFault Pulse: Special Attack releases a 4.5m shockwave that deals 24 damage, knocks enemies down and inflicts Pain. Direct hits also deal weapon damage. 12s cooldown.";
    internal const string MaceDescription = "A runic mace forged around the Guardian's glowing heart.\n\nRunic Brand: Special Attack marks a foe. After 1.2s, the rune bursts for 18 Ethereal damage, knocks them down and inflicts Haunted. Arcs hit up to 3 nearby enemies for 12 damage each. 10s cooldown.";
}

internal sealed class LeylineWeaponCharge : MonoBehaviour
{
    /// <summary>
    /// Both timestamps start at 0, so the first use passes whenever now is not negative.
    /// </summary>
    float brandReady, hammerReady;
    internal bool HitMace(bool special, float now)
    {
        // The cooldown is set only when the call returns true. Example: a brand at now = 3 makes
        // the next one ready at 13, so a call at 12.9 is refused.
        if (!special || now < brandReady) return false;
        brandReady = now + LeylineWeaponRules.BrandCooldown; return true;
    }
    internal bool HitHammer(bool heavy, float now)
    {
        if (!heavy || now < hammerReady) return false;
        hammerReady = now + LeylineWeaponRules.HammerCooldown; return true;
    }
}

internal static class LeylineWeaponHits
{
    const string PatchID = "local.modder.leylineguardian.crafted-weapons";
    static Harmony patch;
    internal static void Install()
    {
        // The patch field doubles as the installed flag, so a second Install call does nothing.
        if (patch != null) return;
        patch = new Harmony(PatchID);
        patch.Patch(AccessTools.Method(typeof(Character), "HasHit"), null, new HarmonyMethod(typeof(LeylineWeaponHits), "Hit"));
        patch.Patch(AccessTools.Method(typeof(Character), "SendPerformAttackTrivial", new[] { typeof(int), typeof(int), typeof(bool) }), new HarmonyMethod(typeof(LeylineWeaponHits), "PrepareAnimation"));
        patch.Patch(AccessTools.Method(typeof(Character), "WeaponChanged"), null, new HarmonyMethod(typeof(LeylineWeaponHits), "PrepareAnimation"));
    }
    internal static void Remove()
    {
        if (patch != null) { patch.UnpatchSelf(); patch = null; }
        // A smash is a component that is destroyed after its controller is disposed. A brand owns
        // its whole host object, so the object itself is destroyed.
        foreach (LeylineHammerSmash live in UnityEngine.Object.FindObjectsOfType<LeylineHammerSmash>()) { live.DisposeController(); UnityEngine.Object.Destroy(live); }
        foreach (RunicBrandFx pending in UnityEngine.Object.FindObjectsOfType<RunicBrandFx>()) UnityEngine.Object.Destroy(pending.gameObject);
    }
    static void PrepareAnimation(Character __instance)
    {
        // Exceptions are caught and reported through Plugin.Failure, so they do not escape into
        // the game's attack or weapon-change call.
        try { LeylineHammerSmash.Refresh(__instance); }
        catch (Exception exception) { if (Plugin.Instance) Plugin.Instance.Failure(exception); }
    }
    /// <summary>
    /// Harmony binds each __N argument by its parameter position in HasHit. __0 is the weapon, __5
    /// is passed to ValidHit as blocked, __6 is the target and __8 is the attack type.
    /// </summary>
    static void Hit(Character __instance, Weapon __0, Vector3 __3, bool __5, Character __6, int __8)
    {
        Weapon weapon = __0; Character target = __6; Plugin plugin = Plugin.Instance;
        // A missing LastDealtDamages counts as 0 damage, so such a hit fails ValidHit.
        if (weapon && weapon.ItemID == LeylineWeaponRules.HammerID && __instance && __instance.IsPhotonPlayerLocal && Weapon.IsSpecialAttack(__8) && LeylineWeaponRules.ValidHit(weapon.ItemID, __5, weapon.LastDealtDamages == null ? 0f : weapon.LastDealtDamages.TotalDamage, target && target.Alive))
        {
            LeylineHammerSmash smash = __instance.Animator ? __instance.Animator.GetComponent<LeylineHammerSmash>() : null;
            if (smash) smash.DirectHit(target);
        }
        if (!plugin || !weapon || weapon.ItemID != LeylineWeaponRules.MaceID || !__instance ||
            !__instance.IsPhotonPlayerLocal || !Weapon.IsSpecialAttack(__8) ||
            !LeylineWeaponRules.ValidHit(weapon.ItemID, __5,
                weapon.LastDealtDamages == null ? 0f : weapon.LastDealtDamages.TotalDamage,
                target && target.Alive)) return;
        try
        {
            if (!LeylineWeaponRules.CanAffect(weapon, target)) return;
            // The component is added on first use. The cooldown is consumed only after CanAffect
            // has passed, so swinging at an invalid target does not start it.
            LeylineWeaponCharge charge = __instance.GetComponent<LeylineWeaponCharge>();
            if (!charge) charge = __instance.gameObject.AddComponent<LeylineWeaponCharge>();
            if (!charge.HitMace(true, Time.time)) return;
            if (weapon.EquippedVisuals) foreach (LeylineWeaponGlow glow in weapon.EquippedVisuals.GetComponentsInChildren<LeylineWeaponGlow>()) glow.Pulse();
            // This call is not visual-only, so the brand sends its network call, plays its sounds
            // and deals damage.
            RunicBrandFx.Spawn(weapon, target);
        }
        catch (Exception exception) { plugin.Failure(exception); }
    }
    internal static void GroundPulse(Weapon weapon, Vector3 center, HashSet<Character> directHits)
    {
        if (!weapon || !weapon.OwnerCharacter) return;
        if (weapon.EquippedVisuals) foreach (LeylineWeaponGlow glow in weapon.EquippedVisuals.GetComponentsInChildren<LeylineWeaponGlow>()) glow.Pulse();
        // directHits is handed to the shockwave unchanged.
        LeylineShockwave.Spawn(center, Global.FullEnvironmentMask, weapon, directHits);
    }
    internal static void Damage(Weapon weapon, Character target, Vector3 point, float physical, float ethereal, float impact, bool knockdown = false, bool debuff = false)
    {
        if (!LeylineWeaponRules.CanAffect(weapon, target)) return;
        Character wearer = weapon.OwnerCharacter;
        Vector3 direction = target.transform.position - wearer.transform.position;
        if (direction.sqrMagnitude < .001f) direction = wearer.transform.forward;
        direction.Normalize();
        // angle is 0 when the target faces the attacker head-on. side is the sign of the cross
        // product's y, which tells which side of the target the hit arrives from.
        float angle = Vector3.Angle(target.transform.forward, -direction);
        float side = Mathf.Sign(Vector3.Cross(direction, target.transform.forward).y);
        DamageList damage = new DamageList(new[] { new DamageType(DamageType.Types.Physical, physical), new DamageType(DamageType.Types.Ethereal, ethereal) });
        // A block within the allowed angle sends only the total damage to ReceiveBlock and
        // returns, so knockdown and debuffs are skipped.
        if (target.Blocking && angle < (target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE))
        { target.ReceiveBlock(weapon, damage.TotalDamage, direction, angle, side, wearer, impact); return; }
        DamageList result = target.ReceiveHit(weapon, damage, direction, point, angle, side, wearer, impact, true);
        // Effects and knockdown apply only if ReceiveHit reports damage above zero.
        if (result != null && result.TotalDamage > 0f)
        {
            if (debuff && target.Alive) weapon.SynchronizeEffects((EffectSynchronizer.EffectCategories)5, target);
            if (knockdown) Knockdown(target, direction, wearer);
        }
    }
    internal static bool Knockdown(Character target, Vector3 direction, Character dealer)
    {
        // Returns false for any target in a protected state. AutoKnock runs only while some
        // stability remains. The result reports whether stability is at or below zero afterward.
        if (!target || !target.Alive || target.Blocking || target.Invincible || target.QuestInvicibility || target.Cheats.Invincible || target.Dodging || target.IsPetrified) return false;
        if (target.Stability > 0f) target.AutoKnock(true, direction, dealer);
        return target.Stability <= 0f;
    }
}
}
