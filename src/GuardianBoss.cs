/*
 * Runs a custom boss on top of a native Character. It hides that character's renderers, colliders,
 * AI and nav agent, and replaces them with its own GuardianModel, sphere hurtboxes, core light,
 * audio loops and attack state. Each LateUpdate the copy that owns the boss runs Tick: it checks
 * for death, runs TickAI to move and choose an attack by clip index, then calls that attack's Tick
 * method with the clip time before and after the frame, and that method calls a Damage method for
 * each hit. A Replica instead takes GuardianFrame snapshots through AcceptNetwork and blends pose,
 * effects and audio between the last two in TickReplica. Encounter and corpse state can be
 * captured and restored. Initialize must run first, because `ready` gates every update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace LeylineGuardian {
  public sealed class GuardianBoss : MonoBehaviour {
    /// <summary>
    /// Reflection handles to non-public members of the weapon and character types. If any of the
    /// five melee handles is null, MeleeBridgeReady is false and FixedUpdate skips every player
    /// blade. A null hitboxesField makes Initialize throw.
    /// </summary>
    private static readonly FieldInfo detectingField = typeof(MeleeWeapon).GetField("m_hitDetecting", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo alreadyHitField = typeof(Weapon).GetField("m_alreadyHitChars", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo bladeEndsMethod = typeof(MeleeWeapon).GetMethod("InitStartEnd", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo bladeStartField = typeof(MeleeWeapon).GetField("m_linecastStart", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo bladeTransformField = typeof(MeleeWeapon).GetField("m_linecastTrans", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo hitboxesField = typeof(Character).GetField("m_hitboxes", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
    /// <summary>
    /// Per-target ledger for barrage rocks. It is cleared when each Barrage starts, so hits from
    /// the previous cast never suppress new ones.
    /// </summary>
    private readonly BarrageDamageLedger barrageHits = new BarrageDamageLedger();
    private BarrageAttack barrage;
    /// <summary>
    /// Last aim point and smoothed target velocity. TickBarrage uses them to estimate target motion
    /// by finite difference from frame to frame.
    /// </summary>
    private Vector3 lastBarrageAim = Vector3.zero;
    private Vector3 barrageTargetVelocity = Vector3.zero;
    private TerrainWaveSurface chargeSurface;
    private TerrainClosePulse chargePulse;
    private ChargeFx chargeFx;
    private Vector3 chargeDirection;
    private Vector3 chargeOrigin = Vector3.zero;
    /// <summary>
    /// Charge phase flags. Locked means the dash heading is fixed, Stopped means the dash movement
    /// is over, and Impacted means the closing stomp has fired. Charge resets all three to false.
    /// </summary>
    private bool chargeLocked;
    private bool chargeStopped;
    private bool chargeImpacted;
    private float chargeTravel;
    private BeamEffects beamFx;
    private bool beamActive;
    private Vector3 beamLastMuzzle = Vector3.zero;
    /// <summary>
    /// Must equal the WorldUID of any snapshot passed to RestoreCorpse or RestoreEncounter,
    /// otherwise they throw. If it is empty, CaptureEncounter returns null.
    /// </summary>
    internal string PersistentWorldUID;
    private GuardianNavigation navigation;
    private Vector3 home;
    public Character Character;
    /// <summary>
    /// When false, or when Repeat is true, AttackTarget returns Plugin.Player() and TickAI neither
    /// advances nor picks automatic attacks.
    /// </summary>
    public bool Autonomous = true;
    /// <summary>
    /// When set, Tick re-fires repeatAttack after 1.65 s of idle time instead of letting the AI
    /// choose.
    /// </summary>
    internal bool Repeat;
    /// <summary>
    /// Marks a copy driven only by network frames. LateUpdate sends it to TickReplica, and the
    /// capture methods refuse to run on it.
    /// </summary>
    internal bool Replica;
    private GuardianModel model;
    private DeathCollapse deathCollapse;
    private GuardianAsset asset;
    private TerrainWaveSurface surface;
    private TerrainWaveEffects groundEffects;
    private TerrainWaveSurface closeSurface;
    private TerrainClosePulse closePulse;
    private Vector3 closeOrigin = Vector3.zero;
    /// <summary>
    /// AI time that grows only while TickAI runs, which is not while dead or stopped. Every
    /// cooldown and scan deadline below is measured against it, not against Time.time.
    /// </summary>
    private float aiClock;
    private float nextAutomaticAttack;
    /// <summary>
    /// Starting at -100 makes each cooldown check pass from the first tick.
    /// </summary>
    private float lastAutomaticSlam = -100f;
    private float lastAutomaticBarrage = -100f;
    private float lastAutomaticRupture = -100f;
    /// <summary>
    /// TickAI compares this against 5 and 7 and passes both results into SelectAttack. The starting
    /// value of 4 makes both comparisons true.
    /// </summary>
    private int lastAutomaticRanged = 4;
    /// <summary>
    /// Set to 0.18 s when damage lands and decreased by dt every Tick. It brightens the core light,
    /// is passed to CanAdvance, and blocks turning in place while it is 0.06 or more.
    /// </summary>
    private float hitFlash;
    private float targetDistance;
    private bool barrageAccessible;
    private bool slamAccessible;
    private bool ruptureAccessible;
    private bool beamAccessible;
    /// <summary>
    /// Cache for UpdateAttackAccess. The next three fields record the target position, guardian
    /// position and facing of the last full scan, so small changes within 0.3 s skip the expensive
    /// checks.
    /// </summary>
    private GuardianAttackAccess attackAccess;
    private float nextAccessScan;
    private Vector3 accessTarget;
    private Vector3 accessOrigin;
    private Quaternion accessFacing;
    private string aiState = "Initializing";
    private Vector3 anchor;
    private Quaternion facing;
    private bool ready;
    private bool dead;
    private bool stopped;
    private float idleTime;
    private float previousTime;
    private float lastHealth;
    private GuardianAudioBus sound;
    private AudioSource coreHum, rushSound;
    private AudioSource beamSound, beamContactSound, orbSound;
    private GuardianFootfall[] footsteps, chargeFootsteps;
    /// <summary>
    /// -1 never equals a real clip, so the first TickGuardianAudio treats the current clip as new.
    /// </summary>
    private int soundClip = -1;
    private float nextPain;
    /// <summary>
    /// One flag per rupture burst, for the eruption sound and the ground warning. Both arrays are
    /// cleared whenever the clip changes, so each burst sounds once per cast.
    /// </summary>
    private readonly bool[] ruptureSounds = new bool[3];
    private readonly bool[] ruptureWarnings = new bool[3];
    private bool deathSilent;
    private Renderer[] nativeRenderers;
    private Collider[] nativeColliders;
    private float nextRendererScan;
    private Light coreLight;
    private LockingPoint lockTarget;
    private DetectabilityEmitter detectionEmitter;
    /// <summary>
    /// Reused argument array for invoking InitStartEnd. .NET reflection writes ref and out results
    /// back into this array, which is why FixedUpdate reads the two blade ends from it after
    /// Invoke.
    /// </summary>
    private readonly object[] bladeEnds = new object[] { Vector3.zero, Vector3.zero };
    private Character combatTarget;
    private float nextTargetScan;
    private GuardianCorpsePose corpsePose;
    private ItemContainer corpsePouch;
    private int hurtboxLayer;
    private GuardianLootInventory corpseLoot;
    private float disengagedFor;
    private GuardianPoseSampler networkPose;
    /// <summary>
    /// The newest and the previous accepted network frames. TickReplica blends position and
    /// rotation from prior to remote.
    /// </summary>
    private GuardianFrame remote, prior;
    private GuardianCorpsePose previousPose, targetPose;
    private bool remoteStomp;
    /// <summary>
    /// Assumed frame spacing until a second frame arrives. After that, AcceptNetwork measures the
    /// spacing and clamps it to between 0.04 and 0.2 s.
    /// </summary>
    private float frameInterval = 1f / 12f;
    /// <summary>
    /// -1 values make the first replica frame count as fresh, which resets and rebuilds effects.
    /// </summary>
    private int remoteClip = -1;
    private float remotePhase = -1f;
    private readonly GuardianTurning turning = new GuardianTurning();
    /// <summary>
    /// Clip index of an attack waiting for the guardian to finish turning; -1 means none.
    /// </summary>
    private int pendingTurnAttack = -1;
    private RuptureAttack rupture;
    private readonly BarrageDamageLedger ruptureHits = new BarrageDamageLedger();
    private float ultimateClock;
    private float ultimateAcceleration;
    private UltimateTracking ultimateTracking;
    private readonly UltimateFinaleLock ultimateLock = new UltimateFinaleLock();
    private UltimateAttack ultimate;
    private UltimateEffects ultimateFx;
    private bool ultimateActive;
    private Character ultimateAimTarget;
    private float lastUltimate = -100f;
    private Vector3 ultimateLastAim, ultimateVelocity, ultimateFinalAim, ultimateFinalVelocity;
    private readonly BeamPulseLedger ultimateHits = new BeamPulseLedger();
    /// <summary>
    /// While the ultimate is active the muzzle follows ultimateTracking.Center. Otherwise it is the
    /// fixed local UltimateRules.Center transformed into world space.
    /// </summary>
    private Vector3 UltimateMuzzle => ultimateActive && ultimateTracking != null ? ultimateTracking.Center : transform.TransformPoint(UltimateRules.Center);
    private readonly HashSet<Character> slamHits =
      new HashSet<Character>();
    private readonly List<Hitbox> hurtboxes =
      new List<Hitbox>();
    /// <summary>
    /// Clips 2 and 4 to 8 are the attack clips Slam, Barrage, Rupture, Charge, CoreBeam and
    /// RunicUltimate play. Clips 0, 1 and 3 (idle, walk, death) do not count, and a missing model
    /// reads as not attacking.
    /// </summary>
    internal bool IsAttacking => model && (model.ClipIndex == 2 || model.ClipIndex == 4 || model.ClipIndex == 5 || model.ClipIndex == 6 || model.ClipIndex == 7 || model.ClipIndex == 8);
    /// <summary>
    /// Attack that Repeat mode re-fires. The start value of 2 makes Tick call Slam until another
    /// attack runs.
    /// </summary>
    private int repeatAttack = 2;
    private readonly ChargeDamageLedger chargeHits = new ChargeDamageLedger();
    private readonly HashSet<Character> chargeKnockedTargets = new HashSet<Character>();
    private readonly ChargeSteering chargeSteering = new ChargeSteering();
    private float lastAutomaticCharge = -100f;
    private readonly BeamAim beamAim = new BeamAim();
    private readonly BeamPulseLedger beamHits = new BeamPulseLedger();
    private float lastAutomaticBeam = -100f;
    private BeamTrace networkBeam;
    /// <summary>
    /// Aims at the world-space centre of the CharacterController capsule, or at 1 m above the feet
    /// when there is no controller.
    /// </summary>
    private static Vector3 AimPoint(Character player) {
      CharacterController controller = player.CharacterController;
      return controller
        ? controller.transform.TransformPoint(controller.center)
        : player.transform.position + Vector3.up;
    }
    /// <summary>
    /// Public entry for the rock barrage, used by the AI, turn requests and Repeat. Within slam
    /// range it becomes a Slam. It may only record a turn request. If the target is beyond
    /// BarrageRange or attackAccess rejects the shot, it marks the barrage inaccessible, forces a
    /// rescan and returns without attacking.
    /// </summary>
    public void Barrage() {
      if (!ready || dead || stopped || IsAttacking) return;
      Character target = AttackTarget();
      if (!target) return;
      Vector3 offset = target.transform.position - anchor; offset.y = 0f;
      if (offset.magnitude <= CombatRules.SlamRange) { Slam(); return; }
      if (!FaceBeforeAttack(4, offset)) return;
      Vector3 aim = AimPoint(target);
      Vector3 velocity = target.CharacterController ? target.CharacterController.velocity : Vector3.zero;
      if (offset.magnitude > CombatRules.BarrageRange || !attackAccess.Barrage(aim, velocity)) {
        barrageAccessible = false; nextAccessScan = 0f;
        // Pulls the barrage cooldown back so that at most 1 s of the 12 s gate is left. For
        // example, with aiClock 50 and the last barrage at 45, the value becomes min(45, 39) = 39,
        // and the gate opens again at 51.
        lastAutomaticBarrage = Mathf.Min(lastAutomaticBarrage, aiClock - 11f);
        return;
      }
      // Reads the seed before NextBarrageSeed advances it, so the attack uses the seed current at
      // the access check.
      int seed = attackAccess.BarrageSeed;
      PrepareAttack(4); groundEffects.Hide(); repeatAttack = 4; barrageHits.Clear();
      previousTime = 0f; idleTime = 0f; lastBarrageAim = AimPoint(target);
      barrageTargetVelocity = Vector3.zero;
      model.Play(4, 0.12f); barrage.Begin(lastBarrageAim, seed);
      attackAccess.NextBarrageSeed();
    }
    /// <summary>
    /// Runs each frame of clip 4. While firing (before &lt; FiringUntil) it turns at up to 180°/s
    /// and feeds the barrage an aim point and a smoothed velocity; after that it only stops
    /// turning. Rock segments are advanced every frame, and the attack ends once the clip duration
    /// is reached.
    /// </summary>
    private void TickBarrage(float before, float now) {
      Character target = AttackTarget();
      if (target) {
        if (before < barrage.FiringUntil) {
          Vector3 offset = target.transform.position - anchor; offset.y = 0f;
          TurnToward(offset, Time.deltaTime, 180f);
          Vector3 aim = AimPoint(target);
          float interval = now - before;
          // A zero or tiny interval would blow up the division, so the velocity estimate simply
          // holds that frame.
          if (interval > 0.00001f) {
            // The raw velocity is capped at 10 m/s and blended in exponentially. At 60 fps
            // (interval ≈ 0.0167) the blend factor is 1 − e^(−0.267) ≈ 0.23 per frame.
            Vector3 sampledVelocity = Vector3.ClampMagnitude((aim - lastBarrageAim) / interval, 10f);
            barrageTargetVelocity = Vector3.Lerp(barrageTargetVelocity, sampledVelocity, 1f - Mathf.Exp(-interval * 16f));
          }
          lastBarrageAim = aim;
          barrage.UpdateAim(aim, barrageTargetVelocity, now);
        } else turning.Stop();
      }
      // The barrage calls DamageRockSegment for the rock paths swept between the two clip times,
      // so fast rocks are not missed between frames.
      barrage.Advance(before, now, DamageRockSegment);
      // Cancelling the barrage and returning to clip 0 here ends the attack. idleTime restarts, so
      // Repeat waits its full delay.
      if (now >= asset.Clips[4].Duration) { barrage.Cancel(); turning.Stop(); model.Play(0, 0.18f); idleTime = 0f; }
    }
    /// <summary>
    /// Hit test for one rock segment against every damageable combatant. Each body is modelled as a
    /// capsule, and the segment is tested against it with the rock radius added. A hit applies only
    /// when the barrage ledger allows it; it is then blocked or received depending on the target's
    /// block state and angle.
    /// </summary>
    private void DamageRockSegment(int rock, bool returning, Vector3 from, Vector3 to, float attackTime) {
      if (dead || stopped || !Character.Alive || !CharacterManager.Instance) return;
      foreach (Character target in GuardianCombatants.World()) {
        if (!GuardianCombatants.CanDamage(Character, target)) continue;
        CharacterController controller = target.CharacterController;
        Vector3 center = controller ? controller.transform.TransformPoint(controller.center) : target.transform.position + Vector3.up * 0.9f;
        // The capsule radius is scaled by the larger horizontal scale, and half is the length from
        // the centre to each end sphere centre (half height minus radius, at least 0). Without a
        // controller the values are 0.35 m and 0.55 m.
        float radius = controller ? controller.radius * Mathf.Max(Mathf.Abs(controller.transform.lossyScale.x), Mathf.Abs(controller.transform.lossyScale.z)) : 0.35f;
        float half = controller ? Mathf.Max(0f, controller.height * Mathf.Abs(controller.transform.lossyScale.y) * 0.5f - radius) : 0.55f;
        Vector3 axis = controller ? controller.transform.up : Vector3.up;
        if (!BarrageRules.SegmentCapsule(from, to, center - axis * half, center + axis * half, radius + asset.Barrage.Rocks[rock].Radius, out float ratio)) continue;
        Plugin instance = Plugin.Instance;
        // Only proceeds when the ledger's Cross returns true. It receives the target ID, the rock,
        // the outbound or return leg, the attack time, whether the target can take hits, and the
        // configured repeat interval.
        if (!barrageHits.Cross(target.GetInstanceID(), rock, returning, attackTime, CanReceive(target), instance.BarrageHitInterval.Value)) continue;
        Vector3 travel = to - from; Vector3 direction = travel.normalized;
        // A segment with no length has no direction, so the push falls back to the guardian's
        // forward.
        if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
        // angle is 0 when the target faces straight into the incoming rock. side is the sign of
        // the vertical part of the cross product, telling which flank is struck.
        float angle = Vector3.Angle(target.transform.forward, -direction);
        float side = Mathf.Sign(Vector3.Cross(direction, target.transform.forward).y);
        DamageList damage = new DamageList(
          new DamageType(DamageType.Types.Physical, instance.BarragePhysical.Value),
          new DamageType(DamageType.Types.Ethereal, instance.BarrageEthereal.Value));
        // A block counts only inside the game's block cone, which is wider when a shield is
        // equipped.
        bool blocked = target.Blocking
          && angle < (target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE);
        if (sound) sound.Variant("rock_hit", 3, Vector3.Lerp(from, to, ratio), 0.65f, 0.8f, 0);
        if (blocked) target.ReceiveBlock(this, damage.TotalDamage, direction, angle, side, Character, instance.BarrageImpact.Value);
        else target.ReceiveHit(this, damage, direction, Vector3.Lerp(from, to, ratio), angle, side, Character, instance.BarrageImpact.Value, true);
      }
    }
    /// <summary>
    /// Starts the charge dash. Targets within slam range get a Slam instead. Targets beyond
    /// ChargeRules.Range, or with no rush route, get nothing. The stomp surface, pulse and effects
    /// are created on first use, and TickReplica creates the same three when it sees clip 6.
    /// </summary>
    public void Charge() {
      if (!ready || dead || stopped || IsAttacking) return;
      Character target = AttackTarget(); if (!target) return;
      Vector3 offset = Vector3.ProjectOnPlane(target.transform.position - anchor, Vector3.up);
      if (offset.magnitude <= CombatRules.SlamRange) { Slam(); return; }
      if (offset.magnitude > ChargeRules.Range || !navigation.RushRoute(target.transform.position)) return;
      if (!FaceBeforeAttack(6, offset)) return;
      if (chargeSurface == null) {
        chargeSurface = new TerrainWaveSurface(ChargeRules.StompRadius, Global.FullEnvironmentMask, transform);
        chargePulse = new TerrainClosePulse(model, ChargeRules.StompRadius, 1.45f);
        chargeFx = new ChargeFx(model, asset, Global.FullEnvironmentMask, transform);
      }
      PrepareAttack(6); groundEffects.Hide(); closePulse.Hide(); repeatAttack = 6; chargeHits.Clear(); chargeKnockedTargets.Clear();
      // Every charge starts unlocked and unimpacted with zero travel. chargeOrigin starts at the
      // anchor until ImpactCharge moves it to the stomping foot.
      chargeLocked = chargeStopped = chargeImpacted = false; chargeTravel = 0f;
      chargeDirection = offset.normalized; chargeSteering.Begin(facing); chargeOrigin = anchor;
      idleTime = 0f; model.Play(6, 0.16f); chargeFx.Begin();
    }
    /// <summary>
    /// Runs each frame of clip 6, in phases. Before Lock it turns toward the target at 65°/s. At
    /// Lock the heading is fixed. From Windup until stopped, it steers toward a lead point and
    /// moves in small substeps, damaging along each. At Impact the stomp fires once. At Duration it
    /// returns to idle.
    /// </summary>
    private void TickCharge(float before, float now) {
      Character target = AttackTarget();
      if (!chargeLocked && now < ChargeRules.Lock && target) TurnToward(target.transform.position - anchor, Time.deltaTime, 65f);
      if (!chargeLocked && now >= ChargeRules.Lock) { chargeLocked = true; chargeDirection = transform.forward; chargeSteering.Begin(facing); turning.Stop(); }
      if (now >= ChargeRules.Windup && !chargeStopped) {
        // Distance the dash curve covers between the two clip times, so the motion follows the
        // clip time rather than frame rate.
        float progressed = ChargeRules.DistanceAt(now) - ChargeRules.DistanceAt(before);
        if (target && progressed > 0f) {
          Vector3 velocity = target.CharacterController
            ? Vector3.ProjectOnPlane(target.CharacterController.velocity, Vector3.up)
            : Vector3.zero;
          // The lead point is 0.12 s ahead of the target, with its horizontal speed capped at 8
          // m/s, so the lead is never more than 0.96 m.
          Vector3 lead = target.transform.position
            + Vector3.ClampMagnitude(velocity, 8f)
            * 0.12f;
          facing = chargeSteering.Advance(
            lead - anchor, before, now);
          transform.rotation = facing;
          chargeDirection = facing * Vector3.forward;
        }
        // Splits the frame's travel into pieces of at most 0.12 m so the body sweep cannot skip a
        // target. For example, 0.3 m gives ceil(2.5) = 3 substeps of 0.1 m.
        int substeps = Mathf.Max(1, Mathf.CeilToInt(progressed / 0.12f));
        float step = progressed / substeps;
        for (int substep = 0; substep < substeps && step > 0f; substep++) {
          Vector3 previous = transform.position;
          // When navigation refuses a step, the dash ends. The model jumps to DashEnd and `now` is
          // set to it, so the stomp and end checks below use the shortened timeline.
          if (!navigation.RushStep(chargeDirection * step)) { chargeStopped = true; model.Seek(ChargeRules.DashEnd); now = ChargeRules.DashEnd; break; }
          anchor = transform.position;
          // Counts only horizontal ground actually covered, which may be less than requested when
          // movement is blocked.
          chargeTravel += Vector3.ProjectOnPlane(anchor - previous, Vector3.up).magnitude;
          DamageCharge(previous, anchor, false);
        }
        if (now >= ChargeRules.DashEnd) chargeStopped = true;
      }
      // The chargeImpacted flag makes the stomp fire once, even if frames skip past Impact.
      if (now >= ChargeRules.Impact && !chargeImpacted) ImpactCharge();
      chargeFx.Apply(now, transform.position, facing, chargeDirection, chargeImpacted);
      chargePulse.Apply(chargeSurface, chargeOrigin, facing, now, ChargeRules.Impact, chargeImpacted);
      if (now >= ChargeRules.Duration) { chargeFx.Stop(); chargePulse.Hide(); turning.Stop(); model.Play(0, 0.24f); idleTime = 0f; }
    }
    /// <summary>
    /// Places the stomp at the stomp foot's horizontal position (or the body if that bone is
    /// missing) at body height, captures the terrain there, and plays sounds and effects at the
    /// sampled ground point, falling back to the origin. It ends with one stomp damage pass.
    /// </summary>
    private void ImpactCharge() {
      chargeImpacted = true;
      Transform foot = model.Find(ChargeRules.StompFoot);
      chargeOrigin = foot ? foot.position : transform.position;
      chargeOrigin.y = transform.position.y;
      chargeSurface.Capture(chargeOrigin, facing, chargeOrigin.y);
      Vector3 burstPoint;
      if (!chargeSurface.TrySample(chargeOrigin, out burstPoint)) burstPoint = chargeOrigin;
      Sound("stomp", burstPoint, 1f, 3f);
      Sound("wave", burstPoint, 0.7f, 2f);
      chargeFx.Impact(burstPoint);
      DamageCharge(chargeOrigin, chargeOrigin, true);
    }
    /// <summary>
    /// Damage for both halves of the charge. The stomp (impact true) hits feet inside the stomp
    /// disk that have a ground path to the origin. The dash sweeps the guardian's body capsule,
    /// raised 1 m, along the moved segment against each target within 1.5 m of height.
    /// </summary>
    private void DamageCharge(Vector3 from, Vector3 to, bool impact) {
      if (dead || stopped || !CharacterManager.Instance) return;
      foreach (Character target in GuardianCombatants.World()) {
        if (!GuardianCombatants.CanDamage(Character, target)) continue;
        Vector3 targetPosition; float height, bodyRadius;
        GuardianCombatants.Body(target, out targetPosition, out height, out bodyRadius);
        Vector3 ground = targetPosition;
        bool struck = impact
          ? chargeSurface.ContainsDiskFeet(targetPosition, bodyRadius, 0f, ChargeRules.StompRadius, out ground)
            && chargeSurface.ExactGroundPath(targetPosition, out ground)
          : Mathf.Abs(targetPosition.y-to.y) < 1.5f && BarrageRules.SegmentCapsule(
              from + Vector3.up, to + Vector3.up,
              targetPosition + Vector3.up * bodyRadius, targetPosition + Vector3.up * (height - bodyRadius),
              ChargeRules.BodyRadius + bodyRadius, out _);
        if (!struck) continue;
        // A target knocked down earlier in this charge may still be hit by the stomp, even when
        // CanReceive would refuse it, if ChargeProneHitLease says it is eligible.
        bool kickable = impact && ChargeProneHitLease.Eligible(target, chargeKnockedTargets.Contains(target));
        // The ledger separates dash hits from stomp hits by the impact flag, so one target can
        // take one of each.
        if (!chargeHits.Cross(target.GetInstanceID(), impact,
            CanReceive(target) || kickable)) continue;
        Vector3 offset = Vector3.ProjectOnPlane(targetPosition - from, Vector3.up);
        Vector3 direction = offset.normalized;
        if (direction.sqrMagnitude < 0.01f) direction = chargeDirection;
        float angle = Vector3.Angle(target.transform.forward, -direction);
        float side = Mathf.Sign(Vector3.Cross(direction, target.transform.forward).y);
        Plugin instance = Plugin.Instance;
        DamageList damage = new DamageList(
          new DamageType(DamageType.Types.Physical, instance.ChargePhysical.Value),
          new DamageType(DamageType.Types.Ethereal, instance.ChargeEthereal.Value));
        // The lease lives for the single ReceiveHit call and is disposed right after, whatever the
        // hit does.
        using (var lease = new ChargeProneHitLease(target, kickable)) {
          float stabilityBefore = target.Stability;
          if (!impact) Sound("charge_hit", targetPosition, 1f, 2f);
          DamageList applied = target.ReceiveHit(
            this, damage, direction, targetPosition + Vector3.up, angle, side,
            Character, instance.ChargeImpact.Value, true);
          // Knockdown is tried only for dash hits that dealt damage or reduced stability.
          // Successful knockdowns are recorded so the stomp can use the prone rule above.
          if (!impact)
            if (applied.TotalDamage > 0f || target.Stability < stabilityBefore)
              if (ChargeKnockdown.Apply(target, chargeDirection, Character))
                chargeKnockedTargets.Add(target);
        }
      }
    }
    /// <summary>
    /// Only clears hit records and hides effects. The phase flags keep their values until the next
    /// Charge resets them.
    /// </summary>
    private void CancelCharge() {
      chargeHits.Clear();
      chargeKnockedTargets.Clear();
      if (chargeFx != null) chargeFx.Stop();
      if (chargePulse != null) chargePulse.Hide();
    }
    /// <summary>
    /// Starts the core beam. Targets within slam range get a Slam. Targets closer than MinimumRange
    /// are ignored. If the line from the model to the aim point is not clear, it forces an access
    /// rescan and returns. BeamEffects is created on first use.
    /// </summary>
    public void CoreBeam() {
      if (!ready || dead || stopped || IsAttacking) return;
      Character target = AttackTarget(); if (!target) return;
      Vector3 offset = target.transform.position - anchor; offset.y = 0f;
      float distance = offset.magnitude;
      if (distance <= CombatRules.SlamRange) { Slam(); return; }
      if (distance < BeamRules.MinimumRange) return;
      if (!FaceBeforeAttack(7, offset)) return;
      Vector3 aim = AimPoint(target);
      if (!BeamCollision.Clear(model, aim, Global.FullEnvironmentMask, transform)) { nextAccessScan = 0f; return; }
      PrepareAttack(7); repeatAttack = 7; groundEffects.Hide(); closePulse.Hide(); beamHits.Clear();
      previousTime = idleTime = 0f; model.Play(7, 0.18f); beamLastMuzzle = BeamRules.Muzzle(model);
      // The aim starts pointing from the current muzzle at the target's capsule centre.
      beamAim.Begin((AimPoint(target) - beamLastMuzzle).normalized); beamActive = true;
      if (beamFx == null) beamFx = new BeamEffects(model);
    }
    /// <summary>
    /// Runs each frame of clip 7. Until Fire it turns the body at 55°/s. It clamps the wanted beam
    /// direction to a cone around the facing, lets beamAim sweep toward it (which emits damage
    /// pulses), bends the chest to follow, and traces the visible beam. At Duration it returns to
    /// idle.
    /// </summary>
    private void TickBeam(float before, float now) {
      if (!beamActive) return;
      Character target = AttackTarget();
      float interval = now - before;
      if (target && before < BeamRules.Fire) {
        // Turning is limited to the part of the frame before Fire. For example, with before 1.90,
        // now 2.00 and Fire 1.95, it turns for 0.05 s only.
        TurnToward(target.transform.position - anchor, Mathf.Min(interval, BeamRules.Fire - before), 55f);
      } else turning.Stop();
      Vector3 muzzle = BeamRules.Muzzle(model);
      Vector3 aimVector = target ? AimPoint(target) - muzzle : beamAim.Direction;
      // The wanted direction is converted into the guardian's local frame, and then yaw is clamped
      // to ±35° and pitch to ±50° before converting back. The beam can never point behind or
      // steeply above or below the body.
      Vector3 local = Quaternion.Inverse(facing) * aimVector.normalized;
      float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -35f, 35f);
      float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -50f, 50f);
      Vector3 world = facing * Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
      // For each pulse time crossed this frame, the ray starts at the muzzle interpolated between
      // last frame's and this frame's, at that pulse's fraction of the interval, and is traced to
      // the beam length at that pulse time.
      beamAim.Advance(world, before, now, (pulse, direction) => {
        float ratio = Mathf.InverseLerp(before, now, BeamRules.Pulses[pulse]);
        Vector3 start = Vector3.Lerp(beamLastMuzzle, muzzle, ratio);
        DamageBeam(pulse, BeamCollision.Trace(start, direction, BeamRules.Length(BeamRules.Pulses[pulse]), Global.FullEnvironmentMask, transform));
      });
      Transform chest = model.Find("Chest");
      // The chest follows the beam by the product of two Smooth weights over 0.1–0.65 s and
      // 3.7–4.85 s, so outside that span it eases back toward its own forward.
      float chestAimBlend = BeamRules.Smooth(0.1f, 0.65f, now) * (1f - BeamRules.Smooth(3.7f, 4.85f, now));
      BeamRules.AimChest(model, Vector3.Slerp(chest.forward, beamAim.Direction, chestAimBlend));
      // The muzzle is read again after the chest moves, and stored for the next frame's pulse
      // interpolation.
      muzzle = BeamRules.Muzzle(model); beamLastMuzzle = muzzle;
      BeamTrace trace = BeamCollision.Trace(muzzle, beamAim.Direction, BeamRules.Length(now), Global.FullEnvironmentMask, transform);
      // The trace is kept so CaptureNetwork can send the drawn beam to replicas.
      networkBeam = trace;
      beamFx.Apply(now, trace, model.Find("Chest").up);
      // The contact loop sounds at the beam end only while firing and while the trace is blocked;
      // otherwise its gain is 0.
      if (sound) sound.Loop(beamContactSound, trace.End, now >= BeamRules.Fire && now < BeamRules.End && trace.Blocked ? 0.55f : 0f, interval, 1f);
      if (now >= BeamRules.Duration) { CancelBeam(); turning.Stop(); model.Play(0, 0.22f); idleTime = 0f; }
    }
    /// <summary>
    /// Damage for one beam pulse. Each target is a vertical capsule from its controller (scaled) or
    /// a 1.8 m by 0.35 m fallback, tested for contact with the traced ray. The ledger allows one
    /// hit per target per pulse. The damage is ethereal only, pushed along the ray.
    /// </summary>
    private void DamageBeam(int pulse, BeamTrace ray) {
      if (dead || stopped || !Character.Alive || !CharacterManager.Instance) return;
      foreach (Character target in GuardianCombatants.World()) {
        if (!GuardianCombatants.CanDamage(Character, target)) continue;
        CharacterController controller = target.CharacterController;
        Vector3 center = controller ? controller.transform.TransformPoint(controller.center) : target.transform.position + Vector3.up * 0.9f;
        float radius = controller ? controller.radius * Mathf.Max(Mathf.Abs(controller.transform.lossyScale.x), Mathf.Abs(controller.transform.lossyScale.z)) : 0.35f;
        float height = controller ? controller.height * Mathf.Abs(controller.transform.lossyScale.y) : 1.8f;
        // The capsule is passed by its bottom point, half the height below the centre.
        if (!BeamCollision.Contact(ray, center - Vector3.up * height * .5f, height, radius, out Vector3 contact)) continue;
        if (!beamHits.Cross(target.GetInstanceID(), pulse, CanReceive(target))) continue;
        Vector3 direction = (ray.End - ray.Start).normalized;
        float angle = Vector3.Angle(target.transform.forward, -direction);
        float side = Mathf.Sign(Vector3.Cross(direction, target.transform.forward).y);
        Plugin instance = Plugin.Instance;
        DamageList damage = new DamageList(new DamageType(DamageType.Types.Ethereal, instance.BeamEthereal.Value));
        target.ReceiveHit(this, damage, direction, contact, angle, side, Character, instance.BeamImpact.Value, true);
      }
    }
    private void CancelBeam() { beamActive = false; beamHits.Clear(); if (beamFx != null) beamFx.Hide(); }
    /// <summary>
    /// Home is the spawn anchor and is where the guardian returns. The first automatic attack
    /// cannot come before 2.4 s of AI time.
    /// </summary>
    private void InitializeAI(int agentType) {
      home = anchor; Autonomous = true;
      attackAccess = new GuardianAttackAccess(Global.FullEnvironmentMask, transform, model, asset.Barrage);
      navigation = new GuardianNavigation(Character.CharacterController, Global.FullEnvironmentMask, agentType, turning);
      navigation.Speed = Plugin.Instance.WalkSpeed.Value;
      nextAutomaticAttack = 2.4f;
      GuardianDamage.MakeVulnerable(Character);
    }
    /// <summary>
    /// Recomputes which attacks could reach the player. A rescan is skipped while under 0.3 s has
    /// passed and the target moved under 0.75 m (0.56 squared), the guardian under 0.5 m, and the
    /// facing under 12°. Setting nextAccessScan to 0 forces the next call to rescan.
    /// </summary>
    private void UpdateAttackAccess(Character player) {
      if (!player) { barrageAccessible = slamAccessible = ruptureAccessible = beamAccessible = false; return; }
      Vector3 aim = player.transform.position;
      if (aiClock < nextAccessScan && (aim - accessTarget).sqrMagnitude < 0.56f
        && (transform.position - accessOrigin).sqrMagnitude
           < 0.25f
        && Quaternion.Angle(facing, accessFacing) < 12f) return;
      nextAccessScan = aiClock + 0.3f; accessTarget = aim;
      accessOrigin = transform.position; accessFacing = facing;
      Vector3 velocity = player.CharacterController ? player.CharacterController.velocity : Vector3.zero;
      // Each attack's availability combines a range limit on the horizontal targetDistance with
      // that attack's own line or surface check.
      barrageAccessible = targetDistance <= CombatRules.BarrageRange && attackAccess.Barrage(AimPoint(player), velocity);
      beamAccessible = targetDistance >= BeamRules.MinimumRange && targetDistance <= BeamRules.Range
        && BeamCollision.Clear(model, AimPoint(player), Global.FullEnvironmentMask, transform);
      ruptureAccessible = targetDistance <= CombatRules.RuptureCastRange && attackAccess.Rupture(anchor, aim);
      Vector3 toTarget = aim - anchor; toTarget.y = 0f;
      Quaternion direction = toTarget.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toTarget) : facing;
      // Slam is reachable if the forward wave surface, started from the wave origin turned toward
      // the target, reaches the target. Within the close-slam radius, the ring around the body
      // also counts.
      slamAccessible = targetDistance <= CombatRules.SlamRange && (surface.Reachable(anchor + direction * asset.WaveOrigin, aim)
        || targetDistance <= CombatRules.CloseSlamRadius && closeSurface.Reachable(anchor, aim));
    }
    /// <summary>
    /// Blocks further automatic attacks until the clip has played plus 0.55 s. For example, a 3 s
    /// clip started at aiClock 20 gives 23.55.
    /// </summary>
    private void PrepareAttack(int clip) {
      if (navigation != null) navigation.Stop();
      nextAutomaticAttack = aiClock + asset.Clips[clip].Duration + 0.55f;
    }
    /// <summary>
    /// The AI step, run once per Tick. It advances aiClock, refreshes the target and the access
    /// cache, applies out-of-combat recovery, finishes any pending turn-then-attack, chases or
    /// returns home, and picks an automatic attack when it is allowed. Navigation then moves the
    /// body, and idle or walk is chosen from actual speed.
    /// </summary>
    private void TickAI(float dt) {
      if (dead || stopped) { if (navigation != null) navigation.Stop(); return; }
      aiClock += dt;
      GuardianDamage.MakeVulnerable(Character);
      bool attacking = IsAttacking;
      UpdateCombatTarget();
      Character target = AttackTarget();
      // A missing or dead target is treated as none and cancels any pending turn request.
      if (!target || !target.Alive) { target = null; ClearTurnRequest(); }
      bool turnAttack = pendingTurnAttack >= 0;
      // Chasing and automatic attacks need autonomy, no Repeat mode, no pending turn attack, and a
      // target.
      bool engaged = Autonomous && !Repeat && !turnAttack && target;
      bool holding = false;
      Vector3 horizontal = target ? Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up) : Vector3.zero;
      targetDistance = target ? Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up).magnitude : 0f;
      UpdateAttackAccess(target);
      TickEncounterRecovery(dt, target);
      // With nothing to chase, the destination is home with a 0.5 m stopping distance.
      Vector3 destination = home; float stop = 0.5f;
      // When the body is aligned, the waiting attack is started. If that attack only turned into a
      // new turn request, holding stays true so navigation keeps still.
      if (turnAttack && !attacking && target) {
        aiState = "Turning for attack";
        holding = true;
        if (GuardianTurning.Aligned(facing, horizontal)) {
          int clip = pendingTurnAttack; pendingTurnAttack = -1;
          StartTurnedAttack(clip); attacking = IsAttacking; holding = !attacking && pendingTurnAttack >= 0;
        }
      }
      if (engaged) {
        Vector3 leash = target.transform.position - home;
        Vector3 separation = target.transform.position - transform.position;
        leash.y = 0f; separation.y = 0f;
        // Beyond the pursuit limits (distance to the target and leash from home) the guardian
        // gives up. The destination stays home and the state reads Returning.
        if (!CombatRules.CanPursue(separation.magnitude, leash.magnitude)) {
          aiState = "Returning";
        } else {
        destination = target.transform.position;
        bool hasAttack = barrageAccessible || beamAccessible;
        // With a ranged attack available it stops 5.4 m short; otherwise it closes to 1.8 m.
        stop = hasAttack ? 5.4f : 1.8f;
        aiState = attacking ? "Attacking" : "Advancing";
        // An automatic attack needs the recovery window from PrepareAttack to have passed, plus at
        // least 1.05 s idle since the last clip ended.
        if (!attacking && aiClock >= nextAutomaticAttack && idleTime >= 1.05f) {
          bool chargeCooled = aiClock - lastAutomaticCharge >= Plugin.Instance.ChargeCooldown.Value;
          bool chargeAccess = chargeCooled && separation.magnitude > CombatRules.SlamRange
            && separation.magnitude <= ChargeRules.Range
            && navigation.RushRoute(target.transform.position);
          // The ultimate takes priority whenever UltimateReady holds. Otherwise SelectAttack gets
          // the distance, each cooldown and access flag, and the two last-ranged comparisons, and
          // returns a clip index or a negative value for none.
          int selected = UltimateReady(target) ? 8
            : CombatRules.SelectAttack(
            separation.magnitude, aiClock - lastAutomaticSlam >= 6f,
            aiClock - lastAutomaticBarrage >= 12f, aiClock - lastAutomaticRupture >= Plugin.Instance.RuptureCooldown.Value,
            lastAutomaticRanged != 5, slamAccessible, barrageAccessible, ruptureAccessible, chargeCooled, chargeAccess,
            aiClock - lastAutomaticBeam >= Plugin.Instance.BeamCooldown.Value, beamAccessible, lastAutomaticRanged != 7);
          // A selected attack that is not aligned is not started here. The body holds and turns,
          // and the attack is chosen again on a later tick.
          if (selected >= 0 && !GuardianTurning.Aligned(facing, horizontal)) { holding = true; aiState = "Turning for attack"; }
          else if (selected == 2) { lastAutomaticSlam = aiClock; Slam(); attacking = true; }
          else if (selected == 4) { lastAutomaticBarrage = aiClock; lastAutomaticRanged = 4; Barrage(); attacking = IsAttacking; }
          else if (selected == 5) { lastAutomaticRupture = aiClock; lastAutomaticRanged = 5; Rupture(); attacking = true; }
          else if (selected == 6) {
            Charge();
            attacking = IsAttacking;
            // Charge can refuse (route, range, turn), so its cooldown starts only once clip 6 is
            // really playing.
            if (attacking && model.ClipIndex == 6) lastAutomaticCharge = aiClock;
          }
          else if (selected == 8) {
            RunicUltimate();
            attacking = IsAttacking;
          }
          else if (selected == 7) {
              CoreBeam();
              attacking = IsAttacking;
              if (attacking && model.ClipIndex == 7) {
                lastAutomaticBeam = aiClock;
                lastAutomaticRanged = 7;
              }
          }
        }
        }
      } else if (!turnAttack) aiState = Autonomous && !Repeat ? "Returning" : "Manual";
      // Walking is allowed only for an autonomous AI that is not holding for a turn, and only when
      // CanAdvance agrees given the attack state, recovery time and hit flash.
      bool advance = Autonomous && !Repeat && !turnAttack && !holding && CombatRules.CanAdvance(attacking, aiClock, nextAutomaticAttack, hitFlash);
      navigation.Tick(destination, stop, dt, advance, engaged && (barrageAccessible || slamAccessible || ruptureAccessible || beamAccessible));
      // Navigation moves the transform, so anchor and facing are read back to keep later steps
      // consistent.
      anchor = transform.position; facing = transform.rotation;
      // Turns in place toward the target when not moving or attacking and not flinching, and when
      // a turn is wanted or a close attack is in reach. Otherwise turning stops during a slam or
      // while standing still.
      if (!attacking && !advance && target && hitFlash < 0.06f
        && (holding || turnAttack || Repeat || engaged && (barrageAccessible || slamAccessible || ruptureAccessible) && targetDistance <= 5.5f)) TurnToward(horizontal, dt);
      else if (attacking && model.ClipIndex == 2 || !attacking && !advance) turning.Stop();
      // Outside attacks, clip 1 (walk) plays while moving or stepping through a turn and clip 0
      // (idle) otherwise. It is only switched when it differs, so the blend is not restarted each
      // frame.
      if (!attacking) {
        int desired = navigation.ActualSpeed > 0.06f || turning.Stepping
          ? 1 : 0;
        if (model.ClipIndex != desired) model.Play(desired, 0.22f);
      }
    }
    /// <summary>
    /// Called with the health lost this frame. Losses of 0.01 or less, or any loss after death, are
    /// ignored. Damage also resets the out-of-combat timer that recovery uses.
    /// </summary>
    private void DamageFeedback(float lost) {
      if (lost <= 0.01f || dead) return; disengagedFor = 0f;
      GuardianHurtAudio(); hitFlash = 0.18f;
    }
    /// <summary>
    /// If the plugin gives no audio bus, every audio method returns early and the loops stay null.
    /// The barrage sound callbacks check the bus themselves, so they stay silent if it later goes
    /// away.
    /// </summary>
    private void InitializeAudio() {
      sound = Plugin.Instance.EnsureAudio(); if (!sound) return;
      footsteps = GuardianAudioTiming.Walk(model); chargeFootsteps = GuardianAudioTiming.Charge(model);
      coreHum = sound.MakeLoop(transform, "core_hum", 2);
      rushSound = sound.MakeLoop(transform, "charge_rush", 0);
      beamSound = sound.MakeLoop(transform, "beam_loop", 0);
      beamContactSound = sound.MakeLoop(transform, "beam_contact", 0);
      orbSound = sound.MakeLoop(transform, "ultimate_charge", 0);
      barrage.LaunchedSound = at => { if (sound) sound.Play("rock_launch", at, 0.57f,
        0.7f, 0, 0f); };
      barrage.BlockedSound = at => { if (sound) sound.Variant("rock_hit", 3, at, 0.65f,
        0.8f, 0); };
    }
    private void Sound(string name, Vector3 at, float gain = 1f, float importance = 1f) {
      if (sound) sound.Play(name, at, gain, importance, 0, 0f);
    }
    /// <summary>
    /// Position of the core bone, or 3 m above the anchor when that bone is missing.
    /// </summary>
    private Vector3 ChestSound { get {
      Transform core = model.Find("Leyline core");
      return core ? core.position : anchor + Vector3.up * 3f;
    } }
    /// <summary>
    /// Per-frame audio driven by the clip and the clip times before and after the frame. One-shots
    /// fire when a clip starts or a timed mark is crossed, and the loops are faded toward gains
    /// that depend on the attack phase.
    /// </summary>
    private void TickGuardianAudio(float before, float now, float dt) {
      if (!sound) return;
      int clip = model.ClipIndex; Vector3 source = ChestSound;
      if (soundClip != clip) {
        soundClip = clip;
        // Clearing these on every clip change lets a new rupture cast play its warnings and
        // eruptions again.
        Array.Clear(ruptureSounds, 0, 3); Array.Clear(ruptureWarnings, 0, 3);
        if (clip == 2) Sound("slam_windup", source, 0.8f, 1f);
        else if (clip == 4) Sound("barrage_charge", model.Find("Hand.R").position, 0.72f, 1f);
        else if (clip == 5) Sound("rupture_charge", source, 0.8f, 1f);
        else if (clip == 6) Sound("charge_windup", source, 0.9f, 1f);
        else if (clip == 7) Sound("beam_charge", source, 0.95f, 2f);
        else if (clip == 8) Sound("ultimate_form", source, 0.95f, 2f);
        else if (clip == 3 && !deathSilent) Sound("death_break", source, 1f, 2f);
      }
      bool core = clip != 3 && !dead;
      // The core hum drops to a low level during attacks and goes silent when dead or in the death
      // clip.
      sound.Loop(coreHum, source, core ? (IsAttacking ? 0.035f : 0.22f) : 0f, dt, 1f);
      sound.Loop(rushSound, source, clip == 6 && now >= ChargeRules.Windup && now < ChargeRules.DashEnd && !chargeStopped ? 0.8f : 0f, dt, 1f);
      sound.Loop(beamSound, source, clip == 7 && now >= BeamRules.Fire && now < BeamRules.End ? 0.9f : 0f, dt, 1f);
      if (clip != 7) sound.Loop(beamContactSound, source, 0f, dt, 1f);
      // The ultimate orb loop plays while the finale is charging and undecided. Gain rises from
      // 0.25 to 0.8 over 3 s after Charge, and pitch rises to 1.12 over 5 s; 1.5 s in, the gain is
      // 0.25 + 0.55 × 0.5 = 0.525.
      sound.Loop(orbSound, clip == 8 ? UltimateMuzzle : source, clip == 8 && ultimateActive && !ultimateLock.Decided && now >= UltimateRules.Charge ? 0.25f + 0.55f * Mathf.Clamp01((now-UltimateRules.Charge)/3f) : 0f, dt, clip == 8 ? 1f + 0.12f*Mathf.Clamp01((now-UltimateRules.Charge)/5f) : 1f);
      // Walk steps use WalkCrossed, which is told when the looping clip wrapped (now < before) so
      // marks near the loop point still fire.
      if (clip == 1 && (navigation.ActualSpeed > 0.06f || turning.Stepping))
        foreach (GuardianFootfall footfall in footsteps)
          if (GuardianAudioTiming.WalkCrossed(before, now, footfall.Time, now < before))
            sound.Variant("step", 5, model.Find(footfall.Side == 0 ? "Foot.L" : "Foot.R").position, 0.88f, 1.2f, 1);
      if (clip == 2 && GuardianAudioTiming.Crossed(before, now, asset.Impact)) {
        Sound("slam", closeOrigin, 1f, 3f);
        Sound("wave", closeOrigin, 0.65f, 2f);
      }
      if (clip == 4 && GuardianAudioTiming.Crossed(before, now, asset.Barrage.Rocks[0].Recall)) Sound("rock_recall", source, 0.6f, 1f);
      if (clip == 6 && !chargeStopped)
        foreach (GuardianFootfall footfall in chargeFootsteps)
          if (GuardianAudioTiming.Crossed(before, now, footfall.Time))
            sound.Variant("step", 5, model.Find(footfall.Side == 0 ? "Foot.L" : "Foot.R").position, 0.8f, 1.2f, 1);
      if (clip == 7 && GuardianAudioTiming.Crossed(before, now, BeamRules.Fire)) Sound("beam_start", source, 1f, 3f);
      if (clip == 7 && GuardianAudioTiming.Crossed(before, now, BeamRules.End)) Sound("beam_end", source, 0.8f, 1.5f);
      if (clip == 3 && !deathSilent) {
        if (GuardianAudioTiming.Crossed(before, now, 0.48f)) Sound("death_crumble", anchor, 0.98f, 3f);
        if (GuardianAudioTiming.Crossed(before, now, 2.05f)) Sound("death_settle", anchor, 0.65f, 1f);
      }
    }
    /// <summary>
    /// Plays each burst's eruption once, at the middle lane rock, or at the guardian when the lane
    /// has none. It is called from the damage callback, so it sounds even when the damage pass
    /// returns early.
    /// </summary>
    private void RuptureAudio(int burst, RupturePattern pattern) {
      if (!sound || ruptureSounds[burst]) return; ruptureSounds[burst] = true;
      Vector3 where = pattern.LaneRocks.Count > 0 ? pattern.LaneRocks[pattern.LaneRocks.Count / 2] : anchor;
      Sound("eruption_" + burst, where, 0.9f, 2f);
    }
    /// <summary>
    /// A warning plays once for each burst as soon as its pattern exists, at the lane's last rock.
    /// </summary>
    private void TickRuptureWarnings(float now) {
      if (!sound) return;
      for (int burst = 0; burst < 3; burst++)
        if (!ruptureWarnings[burst] && rupture.Patterns[burst] != null) {
          ruptureWarnings[burst] = true;
          RupturePattern pattern = rupture.Patterns[burst];
          Sound("ground_warning", pattern.LaneRocks.Count > 0 ? pattern.LaneRocks[pattern.LaneRocks.Count - 1] : anchor, 0.65f);
        }
    }
    /// <summary>
    /// Hurt sounds are limited to one per 0.24 s of AI time.
    /// </summary>
    private void GuardianHurtAudio() {
      if (sound && aiClock >= nextPain) {
        nextPain = aiClock + 0.24f;
        sound.Variant("hit", 3, ChestSound, 0.65f, 1f, 0);
      }
    }
    /// <summary>
    /// Only stops the loops. DisposeGuardianAudio below also removes them from the bus, and it runs
    /// from OnDestroy.
    /// </summary>
    private void StopGuardianAudio() {
      if (!sound) return;
      foreach (AudioSource loop in new[] { coreHum, rushSound, beamSound, beamContactSound, orbSound })
        if (loop) loop.Stop();
    }
    private void DisposeGuardianAudio() {
      if (!sound) return;
      foreach (AudioSource loop in new[] { coreHum, rushSound, beamSound, beamContactSound, orbSound })
        sound.RemoveLoop(loop);
      sound = null;
    }
    /// <summary>
    /// Manual or Repeat modes always target the player. Otherwise the current target is kept while
    /// it can still be fought, and a new one is chosen around home when it cannot.
    /// </summary>
    private Character AttackTarget() {
      if (!Autonomous || Repeat) return Plugin.Player();
      if (GuardianCombatants.CanFight(Character, combatTarget)) return combatTarget;
      combatTarget = GuardianCombatants.Choose(Character, null,
        GuardianCombatants.World(), home);
      return combatTarget;
    }
    /// <summary>
    /// Keeps the target for a whole attack, and between attacks re-chooses at most every 0.25 s
    /// while the current one is still valid.
    /// </summary>
    private void UpdateCombatTarget() {
      if (!Autonomous || Repeat) { combatTarget = Plugin.Player(); return; }
      if (IsAttacking && GuardianCombatants.CanFight(Character, combatTarget)) return;
      if (aiClock < nextTargetScan && GuardianCombatants.CanFight(Character, combatTarget)) return;
      nextTargetScan = aiClock + 0.25f;
      combatTarget = GuardianCombatants.Choose(Character, combatTarget,
        GuardianCombatants.World(), home);
    }
    /// <summary>
    /// A valid attacker becomes the target at once unless an attack is playing, and holds for 2 s
    /// before the next rescan.
    /// </summary>
    internal void NoticeAttacker(Character attacker) {
      if (Replica || !GuardianCombatants.CanFight(Character, attacker)) return;
      if (!IsAttacking) {
        combatTarget = attacker;
        nextTargetScan = aiClock + 2f;
      }
    }
    internal bool IsCorpse { get { return dead; } }
    /// <summary>
    /// Builds the final corpse pose once. It samples the collapse at the end of the death clip,
    /// captures it, then re-applies the current clip time so the collapse on screen is not
    /// disturbed. It returns null while alive.
    /// </summary>
    internal GuardianCorpsePose CaptureCorpse() {
      if (!dead) return null;
      if (corpsePose == null && deathCollapse != null) {
        deathCollapse.Apply(asset.Clips[3].Duration);
        corpsePose = GuardianCorpsePose.Capture(model);
        deathCollapse.Apply(model.TimeInClip);
      }
      return corpsePose;
    }
    /// <summary>
    /// Switches off the native character, stats, controllers, colliders and renderers so the corpse
    /// cannot be hit or moved.
    /// </summary>
    private void FreezeNativeCorpse() {
      if (groundEffects != null) groundEffects.Hide();
      if (closePulse != null) closePulse.Hide();
      Character.enabled = false; Character.Stats.enabled = false;
      if (Character.CharacterController) Character.CharacterController.enabled = false;
      if (Character.CharMoveBlockCollider) Character.CharMoveBlockCollider.enabled = false;
      foreach (Collider collider in nativeColliders)
        if (collider) collider.enabled = false;
      foreach (Renderer renderer in nativeRenderers)
        if (renderer) renderer.enabled = false;
    }
    /// <summary>
    /// Puts the guardian straight into a finished corpse from a snapshot with zero health. Anything
    /// else throws.
    /// </summary>
    internal void RestoreCorpse(GuardianEncounterState state) {
      if (state == null || !state.Valid() || state.Health != 0f || state.WorldUID != PersistentWorldUID)
        throw new InvalidOperationException("Invalid Guardian corpse snapshot");
      // deathSilent mutes the death sounds. StopCombat sets stopped, which is cleared again so
      // LateUpdate keeps ticking the corpse.
      deathSilent = true; StopCombat(); stopped = false; dead = true;
      Autonomous = Repeat = false; combatTarget = null; Character.Stats.SetHealth(0f); lastHealth = 0f;
      FreezeNativeCorpse(); RestoreLoot(state);
      corpsePose = state.Corpse;
      // Without a saved pose, one is made by running the collapse to the end of the death clip
      // from the idle frame.
      if (corpsePose == null) {
        model.Play(0, 0f); model.Sample(0f);
        deathCollapse = new DeathCollapse(model, transform, Global.FullEnvironmentMask);
        deathCollapse.Begin(); deathCollapse.Apply(asset.Clips[3].Duration);
        corpsePose = GuardianCorpsePose.Capture(model);
      }
      model.Play(3, 0f); model.Seek(asset.Clips[3].Duration);
      corpsePose.Apply(model);
      if (coreLight) coreLight.intensity = 0f;
      corpsePouch = GuardianCorpseLoot.Enable(Character); PositionCorpseLoot();
      TickCorpseLoot(0f);
    }
    /// <summary>
    /// The loot pouch sits at the pose's loot point, or 0.65 m above the root, in world space.
    /// </summary>
    private void PositionCorpseLoot() {
      if (corpsePouch) corpsePouch.transform.position = transform.TransformPoint(
        corpsePose != null ? corpsePose.LootPosition : new Vector3(0f, 0.65f, 0f));
    }
    /// <summary>
    /// Advances the death clip and the collapse until the clip ends, keeps health pinned at 0, and
    /// fades the core light over 0.65 s (0.325 s in gives 0.6). After the clip, the pouch is
    /// enabled and loot ticks every frame.
    /// </summary>
    private void TickCorpse(float dt) {
      float previous = model.TimeInClip;
      if (Character.Stats.CurrentHealth != 0f) Character.Stats.SetHealth(0f);
      if (model.TimeInClip < asset.Clips[3].Duration) {
        model.Advance(dt);
        if (deathCollapse != null) deathCollapse.Apply(model.TimeInClip);
      }
      if (coreLight) coreLight.intensity = Mathf.Max(0f, 1.2f*(1f-model.TimeInClip/0.65f));
      if (model.TimeInClip >= asset.Clips[3].Duration) {
        CaptureCorpse();
        corpsePouch = GuardianCorpseLoot.Enable(Character); PositionCorpseLoot(); TickCorpseLoot(dt);
      }
      TickGuardianAudio(previous, model.TimeInClip, dt);
    }
    /// <summary>
    /// True only when all five melee reflection handles were found.
    /// </summary>
    internal static bool MeleeBridgeReady { get {
      return detectingField != null && alreadyHitField != null && bladeEndsMethod != null
        && bladeStartField != null && bladeTransformField != null;
    } }
    /// <summary>
    /// Lets player melee swings hit the custom sphere hurtboxes, which the native weapon check
    /// would miss. For each nearby local swing still detecting that has not hit this guardian, it
    /// gets the blade ends and tests the blade against each hurtbox. The first contact goes through
    /// the weapon's own HasHit.
    /// </summary>
    private void FixedUpdate() {
      if (!ready || stopped || dead || (NetworkLevelLoader.Instance && NetworkLevelLoader.Instance.IsGameplayPaused)) return;
      foreach (Character player in GuardianCombatants.World()) {
        // Remote players' swings are left to their own machines. A replica checks only
        // player-owned characters. Stunned players, players mid-locomotion, and players beyond 12
        // m (144 squared) are skipped.
        if (!player
          || (player.OwnerPlayerSys != null && !player.IsPhotonPlayerLocal)
          || (Replica && player.OwnerPlayerSys == null)
          || !GuardianCombatants.CanFight(Character, player)
          || player.Stunned
          || player.InLocomotion && player.NextIsLocomotion
          || (player.transform.position - transform.position).sqrMagnitude > 144f) continue;
        MeleeWeapon weapon = player.CurrentWeapon as MeleeWeapon;
        // The weapon's detecting flag is read by reflection, so only swings in their active frames
        // are tested.
        if (!weapon || !MeleeBridgeReady || !(bool)detectingField.GetValue(weapon)) continue;
        Transform start = (Transform)bladeStartField.GetValue(weapon);
        Transform end = (Transform)bladeTransformField.GetValue(weapon);
        if (!start && !end) continue;
        List<Character> alreadyHit = alreadyHitField.GetValue(weapon) as List<Character>;
        // A weapon that has already hit this guardian in this swing is skipped, so one swing gives
        // at most one hit.
        if (alreadyHit == null || alreadyHit.Contains(Character)) continue;
        try {
          // Invoke writes the current blade start and end into bladeEnds.
          bladeEndsMethod.Invoke(weapon, bladeEnds);
          Vector3 from = (Vector3)bladeEnds[0], to = (Vector3)bladeEnds[1];
          // Syncs transforms so the hurtbox colliders sit on this frame's animated bones before
          // the contact test.
          Physics.SyncTransforms();
          foreach (Hitbox hitbox in hurtboxes) {
            SphereCollider volume = hitbox.GetComponent<SphereCollider>();
            if (!GuardianDamage.BladeContact(volume, from, to,
                Mathf.Max(0.01f, weapon.Radius), out RaycastHit contact)) continue;
            GuardianDamage.MakeVulnerable(Character);
            // The hurtbox is put on the native hurtbox layer before HasHit, in case something
            // changed it.
            hitbox.gameObject.layer = hurtboxLayer;
            Vector3 offset = contact.point - player.transform.position;
            // The push direction runs from the player to the contact point, or the player's
            // forward when they coincide.
            weapon.HasHit(contact, offset.sqrMagnitude > 0.001f
              ? offset.normalized : player.transform.forward);
            // Once HasHit has added the guardian to the weapon's hit list, the remaining hurtboxes
            // are not tested.
            if (alreadyHit.Contains(Character)) break;
          }
        } catch (Exception exception) { Plugin.Instance.Failure(exception); }
      }
    }
    private void IncomingHit(UnityEngine.Object source, DamageList damage) {
      GuardianDamage.MakeVulnerable(Character);
    }
    /// <summary>
    /// Time left on a cooldown, clamped to 0–600 s. For example, clock 20, last 15 and cooldown 12
    /// give 7.
    /// </summary>
    private static float Remaining(float clock,float last,float cooldown)
      { return Mathf.Clamp(cooldown-(clock-last),0f,600f); }
    /// <summary>
    /// Snapshot for saving or handing over the encounter: position, yaw, health, target, recovery,
    /// cooldowns, corpse pose and loot. It returns null on replicas, before Initialize, or without
    /// a world UID.
    /// </summary>
    internal GuardianEncounterState CaptureEncounter() {
      if (Replica) return null;
      if (!ready || !Character || !Character.Stats || string.IsNullOrEmpty(PersistentWorldUID)) return null;
      return new GuardianEncounterState { WorldUID=PersistentWorldUID, Position=transform.position,
        Yaw=facing.eulerAngles.y, Health=dead?0f:Mathf.Max(0f,Character.Stats.CurrentHealth),
        MaximumHealth=Character.Stats.MaxHealth,
        TargetUID=combatTarget?(string)combatTarget.UID:null, PlayerAggro=combatTarget&&(combatTarget.OwnerPlayerSys!=null||combatTarget.IsLocalPlayer),
        Autonomous=Autonomous, Recovery=Mathf.Clamp(nextAutomaticAttack-aiClock,0f,600f),
        LastRanged=lastAutomaticRanged, DisengagedFor=disengagedFor, Corpse=CaptureCorpse(),
        LootVersion=dead?1:0, LootCounts=CaptureLoot(),
        SlamCooldown=Remaining(aiClock,lastAutomaticSlam,6f),
        BarrageCooldown=Remaining(aiClock,lastAutomaticBarrage,12f),
        RuptureCooldown=Remaining(aiClock,lastAutomaticRupture,Plugin.Instance.RuptureCooldown.Value),
        ChargeCooldown=Remaining(aiClock,lastAutomaticCharge,Plugin.Instance.ChargeCooldown.Value),
        BeamCooldown=Remaining(aiClock,lastAutomaticBeam,Plugin.Instance.BeamCooldown.Value),
        UltimateCooldown=Remaining(aiClock,lastUltimate,Plugin.Instance.UltimateCooldown.Value) }; }
    /// <summary>
    /// Restores a living encounter. Health is clamped to at least 0.001 so the guardian stays
    /// alive. Each cooldown is turned back into a last-used time. For example, with aiClock 10 and
    /// SlamCooldown 2, lastAutomaticSlam = 10 − (6 − 2) = 6, which leaves 2 s. The target is
    /// matched by UID, then falls back to any living player.
    /// </summary>
    internal void RestoreEncounter(GuardianEncounterState state,Character[] candidates) {
      if (state==null||!state.Valid()||state.WorldUID!=PersistentWorldUID||state.Health<=0f)
        throw new InvalidOperationException("Guardian encounter snapshot is not restorable");
      Character.Stats.SetHealth(Mathf.Clamp(state.Health,0.001f,Character.Stats.MaxHealth)); lastHealth=Character.Stats.CurrentHealth;
      disengagedFor=state.DisengagedFor; home=GuardianWorldRules.Position; Autonomous=true; Repeat=false;
      // At least 1.05 s must pass before the next automatic attack, which equals the idle
      // requirement in TickAI.
      nextAutomaticAttack=aiClock+Mathf.Max(1.05f,state.Recovery);
      idleTime=0f; lastAutomaticSlam=aiClock-(6f-state.SlamCooldown);
      lastAutomaticBarrage=aiClock-(12f-state.BarrageCooldown);
      lastAutomaticRupture=aiClock-(Plugin.Instance.RuptureCooldown.Value-state.RuptureCooldown);
      lastAutomaticCharge=aiClock-(Plugin.Instance.ChargeCooldown.Value-state.ChargeCooldown);
      lastAutomaticBeam=aiClock-(Plugin.Instance.BeamCooldown.Value-state.BeamCooldown);
      lastUltimate=aiClock-(Plugin.Instance.UltimateCooldown.Value-state.UltimateCooldown);
      lastAutomaticRanged=state.LastRanged; combatTarget=null;
      foreach(Character candidate in candidates) if(candidate && candidate.Alive && (string)candidate.UID==state.TargetUID) { combatTarget=candidate; break; }
      if(!combatTarget&&state.PlayerAggro) foreach(Character candidate in candidates) if(candidate && candidate.Alive && (candidate.OwnerPlayerSys!=null||candidate.IsLocalPlayer)) { combatTarget=candidate; break; }
      nextTargetScan=aiClock+2f; aiState=combatTarget?"Resuming combat":"Resuming"; }
    /// <summary>
    /// Replaces the corpse loot state with the snapshot's version and counts.
    /// </summary>
    internal void RestoreLoot(GuardianEncounterState state) {
      corpseLoot = new GuardianLootInventory(state.LootVersion, state.LootCounts);
    }
    /// <summary>
    /// Only the owning copy of a corpse reports loot. The inventory is made empty on first use so
    /// the pouch contents can be snapshotted.
    /// </summary>
    internal int[] CaptureLoot() {
      if (Replica || !dead) return null;
      if (corpseLoot == null) corpseLoot = new GuardianLootInventory(
        0, null);
      return corpseLoot.Snapshot(Character.Inventory.Pouch);
    }
    /// <summary>
    /// Only the network authority generates loot. The pouch never accepts items from characters,
    /// and it becomes interactable once Tick reports loot generated.
    /// </summary>
    private void TickCorpseLoot(float dt) {
      if (Replica || !GuardianNetwork.Authority) return;
      if (corpseLoot == null) corpseLoot = new GuardianLootInventory(
        0, null);
      bool generated = corpseLoot.Tick(Character.Inventory.Pouch, dt);
      if (corpsePouch) {
        corpsePouch.CanReceiveCharacterItems = false;
        corpsePouch.SetCanInteract(generated);
      }
    }
    /// <summary>
    /// Out-of-combat healing on the authority. The guardian counts as engaged while attacking, or
    /// while its target can still be fought and pursued. GuardianRecoveryRules decides the new
    /// health from the disengaged timer. Health is only ever raised here, never lowered.
    /// </summary>
    internal void TickEncounterRecovery(float dt, Character target) {
      if (Replica || !GuardianNetwork.Authority || !ready || dead || stopped
        || !Character || !Character.Stats || !Character.Alive) return;
      bool engaged = IsAttacking
        || GuardianCombatants.CanFight(Character, target) && CombatRules.CanPursue(
          Vector3.ProjectOnPlane(target.transform.position-transform.position,Vector3.up).magnitude,
          Vector3.ProjectOnPlane(target.transform.position-home,Vector3.up).magnitude);
      float before = Character.Stats.CurrentHealth;
      float maximum = Character.Stats.MaxHealth;
      float recovered = GuardianRecoveryRules.Advance(before, maximum, dt,
        engaged, ref disengagedFor);
      if (recovered > before) {
        Character.Stats.SetHealth(recovered);
        lastHealth = Character.Stats.CurrentHealth;
      }
    }
    /// <summary>
    /// Full reset after the players are beaten. It heals to full, drops the target, cancels every
    /// attack and effect, returns to idle, and waits 2.4 s before attacking. It refuses and returns
    /// false on replicas, non-authority copies, or a guardian that is dead, stopped or at zero
    /// health.
    /// </summary>
    internal bool ResetForPartyDefeat() {
      if (Replica || !GuardianNetwork.Authority || !ready || dead || stopped || !Character || !Character.Stats || !Character.Alive || Character.Stats.CurrentHealth<=0f) return false;
      Character.Stats.SetHealth(Character.Stats.MaxHealth); lastHealth=Character.Stats.CurrentHealth;
      disengagedFor = 0f;
      combatTarget=null; nextTargetScan=aiClock+0.25f; Repeat=false;
      CancelCharge(); CancelBeam(); CancelUltimate(); ClearTurnRequest(); slamHits.Clear();
      if (barrage != null) barrage.Cancel(); if (rupture != null) rupture.Cancel();
      if (groundEffects != null) groundEffects.Hide(); if (closePulse != null) closePulse.Hide(); if (navigation != null) navigation.Stop();
      if (model) model.Play(0, 0.22f);
      idleTime=previousTime=0f;
      nextAutomaticAttack=aiClock+2.4f; aiState="Returning"; return true;
    }
    internal bool NetworkReady { get { return ready && !stopped && Character && model; } }
    internal int NetworkClip { get { return model.ClipIndex; } }
    internal bool NetworkSettled { get {
      return dead && model.TimeInClip >= asset.Clips[3].Duration;
    } }
    /// <summary>
    /// Builds a frame for replicas: clip and phase, transform, health, attack origins, rupture
    /// seeds and marks, active ultimate bolts and impacts, the bone pose, and all five loop states.
    /// Replicas throw here because only the owner publishes.
    /// </summary>
    internal GuardianFrame CaptureNetwork(string epoch,int sequence) {
      if (Replica) throw new InvalidOperationException("Replicas cannot publish encounter state");
      GuardianFrame frame = new GuardianFrame {
        Epoch=epoch, Sequence=sequence, World=PersistentWorldUID, Actor=(string)Character.UID,
        Scene=GuardianWorldRules.Scene, Clip=model.ClipIndex, Phase=model.TimeInClip,
        Clock=ultimateClock,
        Position=transform.position, Rotation=facing, Dead=dead,
        Health=Mathf.Clamp(Character.Stats.CurrentHealth,0f,Character.Stats.MaxHealth),
        Maximum=Character.Stats.MaxHealth,
        CloseOrigin=closeOrigin, ChargeOrigin=chargeOrigin, ChargeDirection=chargeDirection,
        ChargeImpact=chargeImpacted, ChargeStopped=chargeStopped,
        Loot=corpsePose!=null ? corpsePose.LootPosition : new Vector3(0f,0.65f,0f), Beam=networkBeam };
      // RuptureMask sets bit n when burst n's pattern exists. For example, bursts 0 and 2 give
      // 0b101 = 5. The marks and velocities let the replica rebuild each pattern.
      if (rupture!=null) { frame.RuptureSeed=rupture.Seed; frame.Caster=rupture.Caster; for (int burst=0;burst<3;burst++) { if(rupture.Patterns[burst]!=null) frame.RuptureMask |= 1<<burst; frame.Marks[burst]=rupture.MarkTargets[burst]; frame.Velocities[burst]=rupture.MarkVelocities[burst]; } }
      if (ultimateActive&&ultimate!=null) { frame.Center=UltimateMuzzle; frame.Right=ultimateTracking.Right; frame.Up=ultimateTracking.Up; foreach(UltimateBolt bolt in ultimate.Bolts) if(bolt.Active) frame.Bolts.Add(bolt); frame.Impacts.AddRange(ultimate.Impacts); }
      if (networkPose==null) networkPose=new GuardianPoseSampler(model); networkPose.Capture(frame);
      // Loop slots 0–4 are core hum, rush, beam, beam contact and orb, the same order TickReplica
      // uses.
      if (sound) sound.CaptureLoop(coreHum,out frame.LoopGain[0],out frame.LoopPitch[0],out frame.LoopPoint[0]);
      if (sound) sound.CaptureLoop(rushSound,out frame.LoopGain[1],out frame.LoopPitch[1],out frame.LoopPoint[1]);
      if (sound) sound.CaptureLoop(beamSound,out frame.LoopGain[2],out frame.LoopPitch[2],out frame.LoopPoint[2]);
      if (sound) sound.CaptureLoop(beamContactSound,out frame.LoopGain[3],out frame.LoopPitch[3],out frame.LoopPoint[3]);
      if (sound) sound.CaptureLoop(orbSound,out frame.LoopGain[4],out frame.LoopPitch[4],out frame.LoopPoint[4]);
      return frame; }
    /// <summary>
    /// Accepts a frame only on a ready replica, for this actor, with a matching node count and a
    /// phase inside its clip. Frames not newer than the last are dropped. The target pose is made
    /// by applying the frame to the model, capturing it, then putting the current pose back, so
    /// blending starts from what is on screen.
    /// </summary>
    internal void AcceptNetwork(GuardianFrame frame) {
      if (!Replica || !ready || frame.Actor!=(string)Character.UID || frame.Visible.Length!=model.Nodes.Length
          || frame.Phase>asset.Clips[frame.Clip].Duration+0.01f) return;
      if (remote!=null && frame.Sequence<=remote.Sequence) return;
      if (networkPose==null) networkPose=new GuardianPoseSampler(model);
      previousPose=GuardianCorpsePose.Capture(model); networkPose.Apply(frame); targetPose=GuardianCorpsePose.Capture(model); previousPose.Apply(model);
      // Frame spacing is measured from receive times and clamped to 0.04–0.2 s, and sets how fast
      // TickReplica blends.
      if (remote!=null) frameInterval=Mathf.Clamp(frame.Received-remote.Received,0.04f,0.2f);
      prior=remote; remote=frame;
      // The first frame has nothing to blend from, so the pose and transform snap to it.
      if (prior==null) { previousPose=targetPose; transform.SetPositionAndRotation(frame.Position,frame.Rotation); } }
    /// <summary>
    /// Draws a replica from network frames. Native parts stay hidden. Transform and bones blend
    /// toward the newest frame. Effects are reset when a new clip starts and are driven by the
    /// remote phase. Hurtboxes and targeting follow the alive flag, and the audio loops copy the
    /// owner's gains and pitches.
    /// </summary>
    private void TickReplica() {
      foreach(Renderer renderer in nativeRenderers) if(renderer) renderer.enabled=false;
      GuardianTargeting.HideNativeBodyColliders(Character,nativeColliders,lockTarget); if(remote==null) return;
      // Blend progress is time since receipt over frame spacing, capped at 1. For example, 0.04 s
      // after a frame with 0.08 s spacing gives 0.5.
      float ratio = Mathf.Clamp01((Time.realtimeSinceStartup-remote.Received)/frameInterval);
      Vector3 from = prior==null ? remote.Position : prior.Position; Quaternion rotation = prior==null ? remote.Rotation : prior.Rotation;
      anchor=Vector3.Lerp(from,remote.Position,ratio); facing=Quaternion.Slerp(rotation,remote.Rotation,ratio);
      transform.SetPositionAndRotation(anchor,facing);
      for (int node=0; node<model.Nodes.Length; node++) {
        GuardianCorpseNode left=previousPose.Nodes[node], right=targetPose.Nodes[node];
        Transform bone=model.Nodes[node]; bone.localPosition=Vector3.Lerp(left.Position,right.Position,ratio);
        bone.localRotation=Quaternion.Slerp(left.Rotation,right.Rotation,ratio); bone.localScale=Vector3.Lerp(left.Scale,right.Scale,ratio);
        Renderer renderer=bone.GetComponent<Renderer>(); if(renderer) renderer.enabled=right.Visible;
        if (renderer is SkinnedMeshRenderer skinned && right.Weights!=null) for (int shape=0;shape<right.Weights.Length;shape++) skinned.SetBlendShapeWeight(shape, left.Weights!=null?Mathf.Lerp(left.Weights[shape],right.Weights[shape],ratio):right.Weights[shape]);
      }
      // A frame is fresh when the clip changes or the phase jumps back more than 0.3 s, which
      // means the same clip restarted.
      bool fresh = remoteClip!=remote.Clip || remote.Phase<remotePhase-0.3f;
      if (fresh) { groundEffects.Hide(); closePulse.Hide(); if(chargeFx!=null) chargeFx.Stop(); if(chargePulse!=null) chargePulse.Hide(); if(beamFx!=null) beamFx.Hide(); if(ultimateFx!=null) ultimateFx.Hide(); rupture.Cancel(); remoteStomp=false;
        // A new slam captures both surfaces locally, and a new rupture starts from the owner's
        // caster position and seed, so the effects match the owner's.
        if (remote.Clip==2){surface.Capture(transform.TransformPoint(asset.WaveOrigin),facing,anchor.y);closeSurface.Capture(remote.CloseOrigin,facing,anchor.y);} if (remote.Clip==5) rupture.Begin(remote.Caster,remote.RuptureSeed); }
      remoteClip=remote.Clip;remotePhase=remote.Phase;dead=remote.Dead;
      if (Character.Stats && Mathf.Abs(Character.Stats.CurrentHealth-remote.Health)>0.01f) Character.Stats.SetHealth(remote.Health);
      if (!dead) { GuardianDamage.MakeVulnerable(Character);
        GuardianTargeting.Update(lockTarget, model.Find("Chest").position,true);
        if (detectionEmitter) detectionEmitter.transform.position = model.Find("Chest").position;
        foreach (Hitbox hitbox in hurtboxes)
          if (hitbox) { hitbox.gameObject.SetActive(true); hitbox.GetComponent<Collider>().enabled = true; }
      } else { GuardianTargeting.Disable(lockTarget); if (detectionEmitter) detectionEmitter.gameObject.SetActive(false);
        foreach (Hitbox hitbox in hurtboxes) if (hitbox) hitbox.gameObject.SetActive(false);
        FreezeNativeCorpse();
        // The loot pouch appears only once the death clip has finished, at the owner's loot point.
        if (remote.Phase>=asset.Clips[3].Duration-0.01f) {
          corpsePouch=GuardianCorpseLoot.Enable(Character);if(corpsePouch)corpsePouch.transform.position=transform.TransformPoint(remote.Loot); } }
      if (remote.Clip==2) { groundEffects.Apply(surface,true); closePulse.Apply(closeSurface,remote.CloseOrigin,facing,remote.Phase,asset.Impact,true); }
      // Patterns are built once per burst, when its mask bit first arrives, from the owner's mark
      // and velocity.
      if (remote.Clip==5) { for (int burst=0;burst<3;burst++) if ((remote.RuptureMask&(1<<burst))!=0 && rupture.Patterns[burst]==null) rupture.BuildPattern(burst,remote.Marks[burst],remote.Velocities[burst]); rupture.Effects.Apply(rupture.Patterns,remote.Phase); }
      if (remote.Clip==6) { if(chargeSurface==null){chargeSurface=new TerrainWaveSurface(ChargeRules.StompRadius,Global.FullEnvironmentMask,transform);chargePulse=new TerrainClosePulse(model,ChargeRules.StompRadius,1.45f);chargeFx=new ChargeFx(model,asset,Global.FullEnvironmentMask,transform);} if(fresh) chargeFx.Begin(); if(remote.ChargeImpact&&!remoteStomp){remoteStomp=true;chargeSurface.Capture(remote.ChargeOrigin,facing,remote.ChargeOrigin.y);chargeFx.Impact(remote.ChargeOrigin);} chargeFx.Apply(remote.Phase,anchor,facing,remote.ChargeDirection,remote.ChargeImpact);chargePulse.Apply(chargeSurface,remote.ChargeOrigin,facing,remote.Phase,ChargeRules.Impact,remote.ChargeImpact); }
      if (remote.Clip==7) { if(beamFx==null) beamFx=new BeamEffects(model); beamFx.Apply(remote.Phase,remote.Beam,model.Find("Chest").up); }
      // Replica bolts are matched by Id across frames, so trails survive. Each position is blended
      // from the prior frame's bolt with the same Id. A trail point is added only after moving
      // about 3 cm (0.001 squared), and trails keep at most 8 points.
      if (remote.Clip==8) { if(ultimate==null) ultimate=new UltimateAttack(Global.FullEnvironmentMask,transform); if(ultimateFx==null) ultimateFx=new UltimateEffects(model); var old=new Dictionary<int,UltimateBolt>(); foreach(UltimateBolt bolt in ultimate.Bolts) old[bolt.Id]=bolt; ultimate.Bolts.Clear(); foreach(UltimateBolt bolt in remote.Bolts) { UltimateBolt local; if(!old.TryGetValue(bolt.Id,out local)) local=new UltimateBolt{Id=bolt.Id}; UltimateBolt left=null; if(prior!=null&&prior.Clip==8) foreach(UltimateBolt candidate in prior.Bolts) if(candidate.Id==bolt.Id){left=candidate;break;} local.Born=bolt.Born;local.Age=bolt.Age;local.Position=left==null?bolt.Position:Vector3.Lerp(left.Position,bolt.Position,ratio);local.Direction=bolt.Direction;local.Speed=bolt.Speed; if(local.Trail.Count==0||(local.Trail.Last()-local.Position).sqrMagnitude>0.001f) local.Trail.Enqueue(local.Position); while(local.Trail.Count>8) local.Trail.Dequeue(); ultimate.Bolts.Add(local); } ultimate.Impacts.Clear(); ultimate.Impacts.AddRange(remote.Impacts); ultimateFx.Apply(remote.Phase,remote.Center,remote.Right,remote.Up,ultimate,remote.Clock); }
      if(coreLight) coreLight.intensity=dead?Mathf.Max(0f,1.2f*(1f-remote.Phase/0.65f)):1.2f+(remote.Clip==7?BeamRules.Charge(remote.Phase)*3f:0f);
      // If no frame has come for over 2 s, all loops fade to silence instead of holding the last
      // gains.
      if (sound) { AudioSource[] loops={coreHum,rushSound,beamSound,beamContactSound,orbSound}; bool stale=Time.realtimeSinceStartup-remote.Received>2f; for(int loop=0;loop<5;loop++) sound.Loop(loops[loop],remote.LoopPoint[loop],stale?0f:remote.LoopGain[loop],Time.deltaTime,remote.LoopPitch[loop]>0f?remote.LoopPitch[loop]:1f); } }
    /// <summary>
    /// Records the attack as pending and stops navigation when not aligned, returning false.
    /// Otherwise it clears the request, snaps the transform to the facing and lets the caller
    /// start.
    /// </summary>
    private bool FaceBeforeAttack(int clip,Vector3 direction) {
      if (!GuardianTurning.Aligned(facing, direction)) {
        pendingTurnAttack = clip;
        if (navigation != null) navigation.Stop();
        return false;
      }
      pendingTurnAttack = -1; transform.rotation = facing; turning.Stop();
      return true;
    }
    /// <summary>
    /// Turns by one turning step and applies it to the transform at once.
    /// </summary>
    private void TurnToward(Vector3 direction,float dt,float rate=GuardianTurning.WalkRate) {
      facing=turning.Step(facing,direction,dt,rate); transform.rotation=facing; }
    private void ClearTurnRequest() { pendingTurnAttack=-1; turning.Stop(); }
    /// <summary>
    /// Restarts the waiting attack by clip. Any other value, including 2, becomes a Slam.
    /// </summary>
    private void StartTurnedAttack(int clip) {
      if (clip == 4) { Barrage(); return; }
      if (clip == 5) { Rupture(); return; }
      if (clip == 6) { Charge(); return; }
      if (clip == 7) { CoreBeam(); return; }
      if (clip == 8) { RunicUltimate(); return; }
      Slam();
    }
    /// <summary>
    /// One-time setup: it takes over the native character, builds the model, attacks, terrain
    /// surfaces and hurtboxes, installs the hurtboxes as the character's hitboxes, starts AI, light
    /// and audio, and finally sets ready. It throws if the native hurtbox layer, a hurtbox bone or
    /// the hitbox field is missing.
    /// </summary>
    public void Initialize(Character character, GuardianAsset guardianAsset) {
      Character = character; asset = guardianAsset; anchor = transform.position;
      facing = transform.rotation;
      character.NonSavable = true;
      GuardianCorpseLoot.Prepare(character, !Replica);
      character.gameObject.AddComponent<GuardianIdentity>();
      lockTarget = GuardianTargeting.Ensure(character);
      detectionEmitter = GuardianRelations.EnsureEmitter(character);
      nativeRenderers=GetComponentsInChildren<Renderer>(true); nativeColliders=GetComponentsInChildren<Collider>(true);
      int nativeLayer = -1;
      // The first non-block native hitbox owned by this character supplies the layer. That layer
      // must be in the weapon hitting mask, or player weapons could not hit the new hurtboxes.
      foreach (Hitbox native in GetComponentsInChildren<Hitbox>(true))
        if (!native.BlockBox && native.OwnerChar == character) { nativeLayer = native.gameObject.layer; break; }
      if (nativeLayer < 0 || (Global.WeaponHittingMask & (1 << nativeLayer)) == 0)
        throw new InvalidOperationException("Native hurtbox layer unavailable; guardian removed.");
      hurtboxLayer=nativeLayer;
      GuardianTargeting.HideNativeBodyColliders(character,nativeColliders,lockTarget);
      // Native visuals, animator, AI and nav agent are switched off. The agent type is kept for
      // the guardian's own navigation.
      foreach(Renderer renderer in nativeRenderers) renderer.enabled=false;
      if (character.Animator) { character.Animator.applyRootMotion=false; character.Animator.enabled=false; }
      CharacterAI nativeAI=GetComponent<CharacterAI>(); if(nativeAI) nativeAI.enabled=false;
      NavMeshAgent nativeAgent=GetComponent<NavMeshAgent>(); int agentType=nativeAgent ? nativeAgent.agentTypeID : 0; if(nativeAgent) nativeAgent.enabled=false;
      character.RagdollIsHitbox = false;
      CharacterController capsule = character.CharacterController;
      // The movement capsule is resized to fit the larger body, using the navigation step height
      // and slope limit.
      capsule.height = SpawnPlacement.Height; capsule.radius = 1.05f;
      capsule.center = new Vector3(0f, 2.9f, 0f); capsule.stepOffset = GuardianNavigation.StepHeight;
      capsule.slopeLimit = GuardianNavigation.SlopeLimit;
      if (character.CharMoveBlockCollider) {
        character.CharMoveBlockCollider.center = new Vector3(0f, 2.85f, 0f);
        character.CharMoveBlockCollider.size = new Vector3(2.25f, 5.7f, 1.65f);
      }
      // The custom model lives on a child object, so Tick can find renderers outside it and keep
      // them hidden.
      GameObject visualHost = new GameObject("Leyline Guardian custom visual");
      visualHost.transform.SetParent(transform, false);
      model = visualHost.AddComponent<GuardianModel>(); model.Build(guardianAsset);
      barrage = new BarrageAttack(model, guardianAsset.Barrage, Global.FullEnvironmentMask);
      rupture = new RuptureAttack(model, Global.FullEnvironmentMask, transform);
      surface = new TerrainWaveSurface(asset.Radius, Global.FullEnvironmentMask, transform);
      groundEffects = new TerrainWaveEffects(model);
      closeSurface = new TerrainWaveSurface(CombatRules.CloseSlamRadius,
        Global.FullEnvironmentMask, transform);
      closePulse = new TerrainClosePulse(model, CombatRules.CloseSlamRadius, 1f);
      // Hurtbox spheres are placed on named bones with per-bone offsets and radii, for both sides.
      // AddHurtbox throws if a bone is missing.
      AddHurtbox("Chest", new Vector3(0f,-0.35f,0f), 0.95f, nativeLayer);
      AddHurtbox("Hips", Vector3.zero, 0.85f, nativeLayer); AddHurtbox("Head", new Vector3(0f,0.1f,0f), 0.48f, nativeLayer);
      foreach (string side in new[]{"L","R"}) { AddHurtbox("Shoulder."+side, new Vector3(0f,-0.25f,0f), 0.78f, nativeLayer);
        AddHurtbox("UpperArm."+side, new Vector3(0f,-0.4f,0f), 0.55f, nativeLayer);
        AddHurtbox("Forearm."+side, new Vector3(0f,-0.6f,0f), 0.6f, nativeLayer); AddHurtbox("Hand."+side, new Vector3(0f,-0.4f,0f), 0.67f, nativeLayer);
        AddHurtbox("Thigh."+side, new Vector3(0f,-0.5f,0f), 0.64f, nativeLayer);
        AddHurtbox("Shin."+side, new Vector3(0f,-0.5f,0f), 0.67f, nativeLayer); AddHurtbox("Foot."+side, new Vector3(0f,-0.12f,0.3f), 0.72f, nativeLayer); }
      if (hitboxesField == null) throw new MissingFieldException("Character.m_hitboxes");
      // Replacing the character's hitbox array makes the game's own hit handling see the custom
      // spheres.
      hitboxesField.SetValue(character, hurtboxes.ToArray());
      InitializeAI(agentType);
      // Unsubscribed in OnDestroy.
      character.OnHitPreResistance += IncomingHit;
      GameObject lightObject = new GameObject("Leyline core light");
      lightObject.transform.SetParent(model.Find("Chest"), false);
      lightObject.transform.localPosition = new Vector3(0f, 0f, 0.65f);
      coreLight = lightObject.AddComponent<Light>(); coreLight.color = new Color(.6f, .22f, 1f);
      coreLight.range = 5f; coreLight.intensity = 1.2f; coreLight.shadows = LightShadows.None;
      InitializeAudio();
      lastHealth = character.Stats.CurrentHealth;
      // Set last, so no update runs against half-built state.
      ready = true;
      GuardianTargeting.Update(lockTarget, model.Find("Chest").position, true);
    }
    private void AddHurtbox(string bone, Vector3 center, float radius, int layer) {
      Transform boneTransform = model.Find(bone); if (!boneTransform) throw new InvalidOperationException("Missing hurtbox bone: " + bone);
      hurtboxes.Add(GuardianHurtboxes.Create(boneTransform, Character, center, radius, layer));
    }
    /// <summary>
    /// Halts combat for good. Audio and all attacks stop, targeting and detection are disabled, and
    /// hurtboxes are deactivated. Setting stopped makes LateUpdate return early afterwards.
    /// </summary>
    public void StopCombat() {
      StopGuardianAudio();
      stopped = true; Repeat = false; CancelCharge(); CancelBeam(); CancelUltimate(); ClearTurnRequest(); GuardianTargeting.Disable(lockTarget);
      if (detectionEmitter) detectionEmitter.gameObject.SetActive(false);
      if (navigation != null) navigation.Stop();
      if (barrage != null) barrage.Cancel();
      if (rupture != null) rupture.Cancel();
      if (groundEffects != null) groundEffects.Hide();
      if (closePulse != null) closePulse.Hide();
      foreach (Hitbox hitbox in hurtboxes) if (hitbox) hitbox.gameObject.SetActive(false);
    }
    /// <summary>
    /// Starts the ground slam, after turning if needed. Both the forward wave surface and the close
    /// ring are captured once at start, so later damage and effects use that terrain.
    /// </summary>
    public void Slam() {
      if (!ready || dead || stopped || IsAttacking) return;
      Character target = AttackTarget(); if (!target) return;
      Vector3 offset = target.transform.position - anchor; offset.y = 0f;
      if (!FaceBeforeAttack(2, offset)) return;
      surface.Capture(transform.TransformPoint(asset.WaveOrigin), facing, anchor.y);
      closeOrigin = anchor;
      closeSurface.Capture(closeOrigin, facing, anchor.y);
      PrepareAttack(2);
      repeatAttack = 2;
      slamHits.Clear(); previousTime = 0f; idleTime = 0f;
      model.Play(2, 0.12f);
    }
    /// <summary>
    /// Any exception while ticking stops combat, reports it and despawns the guardian, so a failure
    /// does not repeat every frame.
    /// </summary>
    private void LateUpdate() {
      if (!ready || stopped) return;
      if (NetworkLevelLoader.Instance && NetworkLevelLoader.Instance.IsGameplayPaused) return;
      try {
        if (Replica) TickReplica();
        else Tick();
      } catch (Exception exception) { StopCombat(); Plugin.Instance.Failure(exception); Plugin.Instance.Despawn(); }
    }
    /// <summary>
    /// Main per-frame step for the owning copy. It keeps native parts hidden, detects death, turns
    /// health drops into feedback, runs the AI, advances the clip, plays audio and effects, runs
    /// the current attack's tick, and updates the core light and targeting.
    /// </summary>
    private void Tick() {
      if (dead) { TickCorpse(Time.deltaTime); return; }
      anchor = transform.position;
      transform.rotation = facing;
      foreach (Renderer renderer in nativeRenderers) if (renderer) renderer.enabled = false;
      GuardianTargeting.HideNativeBodyColliders(Character,nativeColliders,lockTarget);
      // Other renderers outside the custom model are searched once per second and hidden.
      if (Time.time >= nextRendererScan) {
        nextRendererScan = Time.time + 1f;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
          if (!renderer.transform.IsChildOf(model.transform)) renderer.enabled = false;
      }
      // Runs once on death. It cancels every attack, plays clip 3, disables targeting, hurtboxes
      // and collision, tells the plugin, and starts ticking the corpse in the same frame.
      if (!dead && (!Character.Alive || Character.Stats.CurrentHealth <= 0f)) {
        deathCollapse = new DeathCollapse(model, transform, Global.FullEnvironmentMask); deathCollapse.Begin();
        dead = true; Repeat=false; CancelCharge(); CancelBeam(); CancelUltimate(); ClearTurnRequest(); slamHits.Clear(); barrage.Cancel(); rupture.Cancel();
        model.Play(3, 0f);
        GuardianTargeting.Disable(lockTarget);
        if (detectionEmitter) detectionEmitter.gameObject.SetActive(false);
        navigation.Stop(); foreach (Hitbox hitbox in hurtboxes) hitbox.gameObject.SetActive(false);
        if (Character.CharacterController) Character.CharacterController.enabled=false;
        if (Character.CharMoveBlockCollider) Character.CharMoveBlockCollider.enabled=false;
        FreezeNativeCorpse();
        Plugin.Instance.GuardianDefeated(this);
        TickCorpse(Time.deltaTime); return;
      }
      // Damage is found by comparing health with last frame rather than from hit events, so any
      // source of health loss counts.
      if (!dead && Character.Stats.CurrentHealth < lastHealth - 0.01f) DamageFeedback(lastHealth - Character.Stats.CurrentHealth);
      lastHealth = Character.Stats.CurrentHealth;
      float dt = Time.deltaTime;
      hitFlash = Mathf.Max(0f, hitFlash - dt);
      TickAI(dt);
      // Each frame the hurtboxes are put back on the native layer and re-enabled, undoing outside
      // changes.
      if (!dead) foreach (Hitbox hitbox in hurtboxes) if (hitbox) { hitbox.gameObject.layer=hurtboxLayer; if (!hitbox.gameObject.activeSelf) hitbox.gameObject.SetActive(true);
        hitbox.GetComponent<Collider>().enabled = true; }
      previousTime = model.TimeInClip;
      if (!dead || model.TimeInClip < asset.Clips[3].Duration) {
        // The walk clip plays at a speed set by gait rate and actual speed, so the feet match the
        // movement.
        model.Advance(dt * (model.ClipIndex == 1 ? turning.GaitRate(navigation.ActualSpeed) : 1f));
        if (dead && deathCollapse != null) deathCollapse.Apply(model.TimeInClip);
      }
      TickGuardianAudio(previousTime,model.TimeInClip,dt);
      groundEffects.Apply(surface, !dead && model.ClipIndex == 2);
      closePulse.Apply(closeSurface, closeOrigin, facing, model.TimeInClip, asset.Impact,
        !dead && model.ClipIndex == 2);
      if (!dead && model.ClipIndex == 2) {
        // Wave damage runs from Impact until the frame that starts after WaveEnd. DamageWave
        // covers the ring grown between the two clip times.
        if (model.TimeInClip >= asset.Impact && previousTime <= asset.WaveEnd) DamageWave(previousTime, model.TimeInClip);
        if (model.TimeInClip >= asset.Clips[2].Duration) { model.Play(0, 0.18f); groundEffects.Hide(); idleTime = 0f; }
      }
      else if (!dead && model.ClipIndex == 4) TickBarrage(previousTime, model.TimeInClip);
      else if (!dead && model.ClipIndex == 5) TickRupture(previousTime, model.TimeInClip);
      else if (!dead && model.ClipIndex == 6) TickCharge(previousTime, model.TimeInClip);
      else if (!dead && model.ClipIndex == 7) TickBeam(previousTime, model.TimeInClip);
      else if (!dead && model.ClipIndex == 8) TickUltimate(previousTime, model.TimeInClip);
      else if (!dead) {
        idleTime += dt;
        // Repeat waits 1.65 s idle before re-firing the remembered attack.
        if (Repeat && idleTime >= 1.65f && AttackTarget()) {
          if (repeatAttack == 4) Barrage();
          else if (repeatAttack == 5) Rupture();
          else if (repeatAttack == 6) Charge();
          else if (repeatAttack == 7) CoreBeam();
          else if (repeatAttack == 8) RunicUltimate();
          else Slam();
        }
      }
      // Alive, the light pulses around 1.2 by ±0.12, flashes up to 2.16 extra on a fresh hit (0.18
      // × 12), and gains charge glow during rupture and beam. Dead, it fades to 0 over 0.65 s.
      if (coreLight) coreLight.intensity = dead ? Mathf.Max(0f,1.2f*(1f-model.TimeInClip/0.65f)) : 1.2f + 0.12f * Mathf.Sin(Time.time * 2f) + hitFlash * 12f
        + (model.ClipIndex == 5 ? RuptureRules.Charge(model.TimeInClip) * 2.3f : 0f)
        + (model.ClipIndex == 7 ? BeamRules.Charge(model.TimeInClip) * 3f : 0f);
      asset.StoneMotion.Apply(model, model.ClipIndex, model.TimeInClip);
      if (!dead) {
        GuardianTargeting.Update(lockTarget, model.Find("Chest").position,true);
        if (detectionEmitter) detectionEmitter.transform.position = model.Find("Chest").position;
      }
    }
    /// <summary>
    /// A target can receive a hit only if it is alive, active, not invincible, and has at least one
    /// enabled non-block hitbox collider.
    /// </summary>
    private bool CanReceive(Character target) {
      if (!target || !target.Alive || !target.gameObject.activeInHierarchy || target.Invincible) return false;
      if (target.Hitboxes == null) return false;
      foreach (Hitbox hurtbox in target.Hitboxes) {
        if (!hurtbox || hurtbox.BlockBox || !hurtbox.gameObject.activeInHierarchy) continue;
        Collider collider = hurtbox.GetComponent<Collider>();
        if (collider && collider.enabled) return true;
      }
      return false;
    }
    /// <summary>
    /// Slam damage for the ring swept this frame. The forward wave covers the band between the
    /// radius at the previous and current times. Targets it misses are tried against the close ring
    /// while that ring is still growing. Each target is recorded at first contact, so it is struck
    /// at most once per slam, even if it cannot receive the hit then.
    /// </summary>
    private void DamageWave(float before, float now) {
      float inset = before < asset.Impact ? 0f : CombatRules.RadiusAt(before, asset.Impact, asset.WaveEnd, asset.Radius);
      float outer = CombatRules.RadiusAt(now, asset.Impact, asset.WaveEnd, asset.Radius);
      Vector3 waveOrigin = transform.TransformPoint(asset.WaveOrigin);
      foreach (Character target in GuardianCombatants.World()) {
        if (!GuardianCombatants.CanDamage(Character, target) || slamHits.Contains(target)) continue;
        float radius = target.CharacterController ? target.CharacterController.radius : 0.35f;
        TerrainWaveSurface hitSurface = surface;
        Vector3 ground; bool struck = surface.ContainsFeet(target.transform.position,
          radius, inset, outer, asset.HalfAngle, out ground);
        if (!struck && before <= asset.Impact + CombatRules.CloseSlamTravel) {
          float closeInset = before < asset.Impact ? 0f
            : CombatRules.CloseRadiusAt(before, asset.Impact, CombatRules.CloseSlamRadius);
          float closeOuter = CombatRules.CloseRadiusAt(now, asset.Impact, CombatRules.CloseSlamRadius);
          struck = closeSurface.ContainsDiskFeet(target.transform.position,
            radius, closeInset, closeOuter, out ground);
          hitSurface = closeSurface;
        }
        if (!struck) continue;
        // A target is added before the CanReceive check, so one unable to receive hits at contact
        // is not tried again later in this slam.
        slamHits.Add(target);
        if (!CanReceive(target)) continue;
        Vector3 direction = target.transform.position
          - (ReferenceEquals(hitSurface, closeSurface) ? closeOrigin : waveOrigin);
        direction.y = 0f;
        if (!hitSurface.ExactGroundPath(target.transform.position, out ground)) continue;
        // The ground must lie between 0.6 m above and 1.25 m below the feet; otherwise the target
        // is airborne or off the wave's terrain.
        if (target.transform.position.y-ground.y<-0.6f || target.transform.position.y-ground.y>1.25f) continue;
        Vector3 normal = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
        float angle = Vector3.Angle(target.transform.forward, -normal);
        float side = Mathf.Sign(Vector3.Cross(normal, target.transform.forward).y);
        Plugin instance = Plugin.Instance;
        DamageList damage = new DamageList(
          new DamageType(DamageType.Types.Physical, instance.PhysicalDamage.Value),
          new DamageType(DamageType.Types.Ethereal, instance.EtherealDamage.Value));
        target.ReceiveHit(this, damage, normal, target.transform.position + Vector3.up * 0.1f,
          angle, side, Character, instance.Impact.Value, true);
      }
    }
    private void OnDestroy() {
      DisposeGuardianAudio();
      if (deathCollapse != null) deathCollapse.Dispose();
      if (Character) Character.OnHitPreResistance -= IncomingHit;
      if (groundEffects != null) groundEffects.Dispose();
      if (closePulse != null) closePulse.Dispose();
      if (rupture != null) rupture.Dispose();
      if (chargePulse != null) chargePulse.Dispose();
      if (chargeFx != null) chargeFx.Dispose();
      if (beamFx != null) beamFx.Dispose();
      if (ultimateFx != null) ultimateFx.Dispose();
    }
    /// <summary>
    /// Starts the ground rupture, after turning if needed. Targets closer than the minimum range
    /// get a Slam, and those beyond cast range are ignored. The seed is random, and Random.Range's
    /// integer upper bound is exclusive.
    /// </summary>
    public void Rupture() {
      if (!ready || dead || stopped || IsAttacking) return;
      Character target = AttackTarget(); if (!target) return;
      Vector3 offset = target.transform.position - anchor; offset.y = 0f;
      if (offset.magnitude < CombatRules.RuptureMinimumRange) { Slam(); return; }
      if (offset.magnitude > CombatRules.RuptureCastRange) return;
      if (!FaceBeforeAttack(5, offset)) return;
      PrepareAttack(5); groundEffects.Hide(); closePulse.Hide(); repeatAttack = 5;
      ruptureHits.Clear(); previousTime = 0f; idleTime = 0f; model.Play(5, 0.16f);
      rupture.Begin(anchor, UnityEngine.Random.Range(1, 2147453647));
    }
    /// <summary>
    /// Runs each frame of clip 5. It feeds the rupture the target's position and velocity, or a
    /// point 12 m ahead with no velocity when there is no target. It turns at 65°/s until the third
    /// mark time, plays warnings, and ends at the clip duration.
    /// </summary>
    private void TickRupture(float before, float now) {
      Character target = AttackTarget();
      Vector3 guessPosition = anchor + transform.forward * 12f, guessVelocity = Vector3.zero;
      if (target) {
        guessPosition = target.transform.position;
        if (target.CharacterController) guessVelocity = target.CharacterController.velocity;
        if (before < RuptureRules.Marks[2]) {
          Vector3 offset = target.transform.position - anchor;
          offset.y = 0f;
          TurnToward(offset, Time.deltaTime, 65f);
        } else turning.Stop();
      }
      rupture.Advance(before, now, guessPosition, guessVelocity, DamageRupture);
      TickRuptureWarnings(now);
      if (now >= asset.Clips[5].Duration) {
        rupture.Cancel(); turning.Stop(); model.Play(0, 0.22f); idleTime = 0f;
      }
    }
    /// <summary>
    /// Damage for one burst's pattern. Audio runs first, before the alive checks. Each target whose
    /// feet touch an active pulse is hit at most once per pulse, subject to a 0.45 s ledger
    /// interval, and pushed away from the guardian.
    /// </summary>
    private void DamageRupture(int burst, RupturePattern pattern) {
      RuptureAudio(burst, pattern);
      if (dead || stopped || !Character.Alive || !CharacterManager.Instance) return;
      foreach (Character target in GuardianCombatants.World()) {
        if (!GuardianCombatants.CanDamage(Character, target)) continue;
        float radius = target.CharacterController ? target.CharacterController.radius : 0.35f;
        if (!pattern.ContactActive(burst, target.transform.position, radius, true,
            out Vector3 contact, out float pulse)) continue;
        if (!ruptureHits.Cross(target.GetInstanceID(), burst, false, pulse, CanReceive(target), 0.45f)) continue;
        Vector3 direction = target.transform.position - anchor; direction.y = 0f;
        direction = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
        float angle = Vector3.Angle(target.transform.forward, -direction);
        float side = Mathf.Sign(Vector3.Cross(direction, target.transform.forward).y);
        Plugin instance = Plugin.Instance;
        DamageList damage = new DamageList(
          new DamageType(DamageType.Types.Physical, instance.RupturePhysical.Value),
          new DamageType(DamageType.Types.Ethereal, instance.RuptureEthereal.Value));
        target.ReceiveHit(this, damage, direction, contact + Vector3.up * 0.4f,
          angle, side, Character, instance.RuptureImpact.Value, true);
      }
    }
    /// <summary>
    /// Checks health, distance and cooldown through UltimateRules before testing the line of fire.
    /// </summary>
    private bool UltimateReady(Character target) {
      if (!target || !UltimateRules.CanUse(Character.Stats.CurrentHealth,Character.Stats.MaxHealth,targetDistance,aiClock-lastUltimate>=Plugin.Instance.UltimateCooldown.Value,true)) return false;
      return UltimateClear(target);
    }
    /// <summary>
    /// Tests the path from the desired orb centre to the target's aim point, creating the attack on
    /// first use.
    /// </summary>
    private bool UltimateClear(Character target) {
      if(ultimate==null) ultimate=new UltimateAttack(Global.FullEnvironmentMask,transform);
      return target && ultimate.Clear(UltimateTracking.DesiredCenter(transform, AimPoint(target)),AimPoint(target));
    }
    /// <summary>
    /// Starts the ultimate. If UltimateRules refuses, it forces an access rescan. It records the
    /// target's aim point and horizontal velocity (capped at 12 m/s), resets the clock, lock and
    /// hit ledger, and starts the cooldown at once.
    /// </summary>
    public void RunicUltimate() {
      if (!ready || dead || stopped) return; if (IsAttacking) return;
      Character target=AttackTarget(); if(!target||!target.Alive) return;
      Vector3 offset=target.transform.position-anchor;offset.y=0f;
      bool clear=UltimateClear(target);
      if(!UltimateRules.CanStart(Character.Stats.CurrentHealth,Character.Stats.MaxHealth,offset.magnitude,clear)) { nextAccessScan=0f;return; }
      if(!FaceBeforeAttack(8,offset))return;
      ultimateAimTarget=target;ultimateLastAim=AimPoint(target);ultimateVelocity=target.CharacterController?Vector3.ClampMagnitude(Vector3.ProjectOnPlane(target.CharacterController.velocity,Vector3.up),12f):Vector3.zero;
      if(ultimate==null) ultimate=new UltimateAttack(Global.FullEnvironmentMask,transform);
      PrepareAttack(8);repeatAttack=8;groundEffects.Hide();closePulse.Hide();ultimateHits.Clear();
      if(ultimateTracking==null) ultimateTracking=new UltimateTracking(model,transform); ultimateTracking.Begin();
      // The launch with Id equal to Shots is the finale orb. Other ids are bolts and use a random
      // bolt variant.
      ultimate.LaunchedSound=(id,at)=>{if(id==UltimateRules.Shots) Sound("orb_release",at,1f,3f);else if(sound) sound.Variant("bolt",3,at,0.54f,1.4f,0);};
      ultimateClock=0f;ultimateAcceleration=0f;ultimateLock.Reset();ultimate.Begin(true);if(ultimateFx==null) ultimateFx=new UltimateEffects(model);ultimateActive=true;lastUltimate=aiClock;previousTime=idleTime=0f;
      model.Play(8,0.22f);
    }
    /// <summary>
    /// Runs each frame of clip 8 on its own clock from dt. The model is seeked to the lock's visual
    /// time, so the finale can hold while deciding. It tracks target velocity, leads the shot,
    /// decides once at Last whether to release or cancel the finale, and advances bolts with either
    /// the frozen or the live aim.
    /// </summary>
    private void TickUltimate(float before, float now) {
      if(!ultimateActive)return;
      float dt=Time.deltaTime;float previous=ultimateClock;ultimateClock+=dt;
      Character target=AttackTarget();
      if(target) TurnToward(target.transform.position-anchor,dt,90f); else turning.Stop();
      Vector3 live=target?AimPoint(target):UltimateMuzzle+transform.forward*20f-Vector3.up*5f;
      Vector3 velocity;
      if(target&&dt>1e-05f) {
        // Velocity is capped at 16 m/s overall and 5 m/s vertically.
        velocity=Vector3.ClampMagnitude((live-ultimateLastAim)/dt,16f);velocity.y=Mathf.Clamp(velocity.y,-5f,5f);
        // A target change sets acceleration to 100, which fails the steady check below (under 30)
        // for that frame.
        if(target!=ultimateAimTarget) { ultimateVelocity=Vector3.zero;ultimateAcceleration=100f; }
        else {ultimateAcceleration=(velocity-ultimateVelocity).magnitude/Mathf.Max(0.001f,dt);ultimateVelocity=Vector3.Lerp(ultimateVelocity,velocity,1f-Mathf.Exp(-dt*60f));}
        ultimateLastAim=live;ultimateAimTarget=target;
      }
      Vector3 tracked = target ? ultimateVelocity : Vector3.zero;
      // The fire point leads the target by the intercept time at the finale shot speed.
      Vector3 fire = live + tracked * UltimateRules.InterceptTime(live - UltimateMuzzle, tracked, UltimateRules.Speed(UltimateRules.Shots));
      float visual=ultimateLock.VisualTime(ultimateClock);model.Seek(visual);
      // The last argument grows with how far the visual time lags the clock, at 95 per second of
      // lag.
      ultimateTracking.Apply(visual,dt,fire,Mathf.Max(0f,ultimateClock-visual)*95f);
      // The release or cancel decision starts at Last and continues until the lock reports it
      // decided. The orb must be aligned within 6° and the target guidable, not dodging and not
      // accelerating hard.
      if(!ultimateLock.Decided&&ultimateClock>=UltimateRules.Last) {
        Vector3 finaleDirection=UltimateRules.ShotDirection(UltimateMuzzle,live,tracked,UltimateRules.Shots);
        bool shootable=ultimate.ResolveFinale(UltimateMuzzle,live,tracked,out Vector3 predictedVelocity);
        bool guidable=target && target.Alive && shootable;
        bool aligned=Vector3.Angle(ultimateTracking.Rotation*Vector3.forward,finaleDirection)<6f;
        bool steady=guidable && !target.Dodging && ultimateAcceleration<30f && aligned;
        ultimateLock.Observe(ultimateClock,dt,steady,guidable);
        // On release, aim and predicted velocity are frozen so the finale flies where it was
        // decided.
        if(ultimateLock.Released) { ultimateFinalAim=live;ultimateFinalVelocity=predictedVelocity;ultimate.ScheduleFinale(ultimateLock.DecisionTime); }
        else if(ultimateLock.Cancelled) Sound("magic_fizzle",UltimateMuzzle,0.7f,1f);
      }
      visual=ultimateLock.VisualTime(ultimateClock);
      ultimate.Advance(previous,ultimateClock,UltimateMuzzle,ultimateLock.Released?ultimateFinalAim:live,ultimateLock.Released?ultimateFinalVelocity:tracked,GuardianCombatants.World(),Character,DamageUltimate,ultimateTracking.Right,ultimateTracking.Up);
      ultimateFx.Apply(visual,UltimateMuzzle,ultimateTracking.Right,ultimateTracking.Up,ultimate,ultimateClock);
      if(visual>=UltimateRules.Duration) { CancelUltimate();turning.Stop();model.Play(0,0.24f);idleTime=0f; }
    }
    /// <summary>
    /// Damage for one bolt or finale impact. The sound plays first, even when the guardian is dead.
    /// Each target is hit at the point of its body axis nearest the burst height, within blast
    /// radius plus body radius. Beyond 0.3 m a clear line from the burst is also needed. Each
    /// impact hits a target once, and an ordinary block absorbs it.
    /// </summary>
    private void DamageUltimate(UltimateImpact burst) {
      if (burst.Id==UltimateRules.Shots) Sound("orb_explosion",burst.Position,1f,4f);
      else if (sound) sound.Variant("bolt_hit",3,burst.Position,0.7f,1.3f,0);
      if(dead||stopped||!Character.Alive) return;
      foreach(Character target in GuardianCombatants.World()) {
        if(!GuardianCombatants.CanDamage(Character,target))continue;
        Vector3 body;float height,bodyRadius;GuardianCombatants.Body(target,out body,out height,out bodyRadius);
        // Burst height is clamped to the body's capsule core, from bodyRadius up to height minus
        // bodyRadius, above the body point.
        Vector3 contact=body+Vector3.up*Mathf.Clamp(burst.Position.y-body.y,bodyRadius,Mathf.Max(bodyRadius,height-bodyRadius));
        bool finale=burst.Id==UltimateRules.Shots;
        // Reach is 9 m for the finale burst and 1.5 m for bolts, plus the body radius.
        if(Vector3.Distance(contact,burst.Position)>(finale?UltimateRules.FinaleBlastRadius:UltimateRules.BlastRadius)+bodyRadius) continue;
        // The line check starts 0.15 m off the surface along the burst normal, so it does not
        // start inside the surface that was struck.
        if(Vector3.Distance(contact,burst.Position)>0.3f&&!ultimate.Clear(burst.Position+burst.Normal*0.15f,contact)) continue;
        if(!ultimateHits.Cross(target.GetInstanceID(),burst.Id,CanReceive(target))) continue;
        Vector3 direction=contact-burst.Position;if(direction.sqrMagnitude<0.001f)direction=transform.forward;direction.Normalize();
        float angle=Vector3.Angle(target.transform.forward,-direction);float side=Mathf.Sign(Vector3.Cross(direction,target.transform.forward).y);Plugin instance=Plugin.Instance;
        DamageList damage=new DamageList(new DamageType(DamageType.Types.Ethereal,finale?instance.FinaleEthereal.Value:instance.UltimateEthereal.Value),new DamageType(DamageType.Types.Electric,finale?instance.FinaleLightning.Value:instance.UltimateLightning.Value));
        float impact=finale?instance.FinaleImpact.Value:instance.UltimateImpact.Value;
        bool ordinaryBlock=target.Blocking&&angle<(target.ShieldEquipped?Weapon.SHIELD_BLOCK_ANGLE:Weapon.BLOCK_ANGLE);
        if(ordinaryBlock) target.ReceiveBlock(this,damage.TotalDamage,direction,angle,side,Character,impact);
        else target.ReceiveHit(this,damage,direction,contact,angle,side,Character,impact,true);
      }
    }
    /// <summary>
    /// Clears the active flag, the target record and hits, and cancels bolts and effects.
    /// ultimateTracking and the lock keep their state until the next RunicUltimate resets them.
    /// </summary>
    private void CancelUltimate() {
      ultimateActive=false;ultimateAimTarget=null;ultimateVelocity=Vector3.zero;ultimateHits.Clear();
      if(ultimate!=null) ultimate.Cancel(); if(ultimateFx!=null) ultimateFx.Hide();
    }
  }
}
