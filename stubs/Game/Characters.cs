// Stand-in for the game's characters: Character with its stats, hit, block, knock and status calls
// that change health and state, melee attacks driven by the animator's events, targeting, lock-on
// points, detectability, visuals, and the character manager. A plain builder (CharacterBuilder)
// stands in for the game's character prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Character : Photon.MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Animals }
    public enum HurtType { NONE, Hurt, Knockdown }

    public string UID;
    public Factions Faction;
    public string PathToPrefab = "";
    public string DefaultBodyVisuals = "";
    public bool IsWorldHost, IsLocalPlayer, NonSavable, RagdollIsHitbox = true;
    public bool Invincible { get; set; }
    public bool QuestInvicibility, QuestNonTargetable, Undying, IsPetrified, Dodging, Blocking, ShieldEquipped, Stunned;
    public bool InLocomotion = true, NextIsLocomotion = true;
    public float Stability = 100f;
    public HurtType CharHurtType;
    public CharacterCheats Cheats = new CharacterCheats();
    public PlayerSystem OwnerPlayerSys;
    public Weapon CurrentWeapon;
    public BoxCollider CharMoveBlockCollider;
    public CharacterVisuals Visuals;
    public Transform WeaponHand;
    public readonly List<string> StatusEffects = new List<string>();
    [SerializeField] private string m_nameLocKey = "";
    [SerializeField] private LockingPoint m_lockingPoint;
    [SerializeField] private DetectabilityEmitter m_detectabilityEmitter;
    [SerializeField] private Hitbox[] m_hitboxes = new Hitbox[0];
    public event Action<UnityEngine.Object, DamageList> OnHitPreResistance;
    float knockback, swing;

    public CharacterController CharacterController => GetComponent<CharacterController>();
    public CharacterStats Stats => GetComponent<CharacterStats>();
    public CharacterInventory Inventory => GetComponent<CharacterInventory>();
    public Animator Animator => GetComponent<Animator>();
    public TargetingSystem TargetingSystem => GetComponent<TargetingSystem>();
    public LockingPoint LockingPoint => m_lockingPoint;
    public DetectabilityEmitter DetectabilityEmitter => m_detectabilityEmitter;
    public Hitbox[] Hitboxes => m_hitboxes;
    public bool Alive => Stats && Stats.CurrentHealth > 0f;
    public bool IsStartInitDone { get; private set; }
    public bool IsLateInitDone { get; private set; }
    public bool IsInKnockback => knockback > 0f;
    public bool IsPhotonPlayerLocal => OwnerPlayerSys != null && (!photonView || photonView.isMine);

    void Awake() { if (string.IsNullOrEmpty(UID)) UID = Guid.NewGuid().ToString("N"); CharacterManager.Register(this); }
    void Start() { IsStartInitDone = true; }
    void OnDestroy() { CharacterManager.Unregister(this); }
    void Update()
    {
        if (IsStartInitDone) IsLateInitDone = true;
        float dt = Time.deltaTime;
        if (knockback > 0f && (knockback -= dt) <= 0f) CharHurtType = HurtType.NONE;
        if (!IsInKnockback && Stability < 100f) Stability = Mathf.Min(100f, Stability + 20f * dt);
        // The weapon hand sweeps across the front while a hit window is open: that is the swing.
        if (WeaponHand && CurrentWeapon is MeleeWeapon melee && melee.HitDetecting)
        {
            swing = Mathf.Min(1f, swing + dt / 0.25f);
            WeaponHand.localRotation = Quaternion.Euler(0f, Mathf.Lerp(-80f, 80f, swing), 0f);
        }
    }

    /// <summary>Applies a hit: resistances, health, stability and the hurt reaction of the AI.</summary>
    public DamageList ReceiveHit(UnityEngine.Object source, DamageList damage, Vector3 hitDir, Vector3 hitPoint,
        float angle, float angleDir, Character dealer, float knockBack, bool hitInventory)
    {
        OnHitPreResistance?.Invoke(source, damage);
        if (!Alive || Invincible || Cheats.Invincible || QuestInvicibility || Dodging) return new DamageList();
        DamageList taken = Stats.Resist(damage);
        Stats.ReceiveDamage(taken.TotalDamage);
        if (Undying && Stats.CurrentHealth <= 0f) Stats.SetHealth(1f);
        Debug.Log("[Hit] " + (dealer ? dealer.name : source ? source.name : "?") + " -> " + name + ": " + taken
            + "; health " + Stats.CurrentHealth.ToString("0.#") + "/" + Stats.MaxHealth.ToString("0.#") + (Alive ? "" : " (dead)"));
        if (Alive) Impact(knockBack * (1f - Stats.ImpactResistance / 100f), hitDir, dealer);
        CharacterAI ai = GetComponent<CharacterAI>();
        if (ai && dealer) ai.CharHurt(dealer);
        return taken;
    }

    /// <summary>A blocked hit costs stability only.</summary>
    public void ReceiveBlock(UnityEngine.Object source, float damage, Vector3 hitDir, float angle, float angleDir, Character dealer, float knockBack)
    {
        if (!Alive) return;
        Stability = Mathf.Max(0f, Stability - knockBack * 0.5f);
        Debug.Log("[Block] " + name + " blocked " + damage.ToString("0.#") + " from " + (dealer ? dealer.name : "?") + "; stability " + Stability.ToString("0"));
        if (Stability <= 0f) { Blocking = false; AutoKnock(true, hitDir, dealer); }
    }

    void Impact(float amount, Vector3 direction, Character dealer)
    {
        if (amount <= 0f) return;
        Stability = Mathf.Max(0f, Stability - amount);
        if (Stability <= 0f) AutoKnock(true, direction, dealer);
        else if (amount >= 15f) { CharHurtType = HurtType.Hurt; knockback = Mathf.Max(knockback, 0.5f); }
    }

    public void AutoKnock(bool down, Vector3 direction, Character dealer)
    {
        if (!Alive) return;
        Stability = 0f; Blocking = false;
        CharHurtType = down ? HurtType.Knockdown : HurtType.Hurt;
        knockback = down ? 2f : 0.5f;
        Debug.Log("[Knock] " + name + (down ? " is knocked down" : " staggers"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAlly(Character other) => other && (other == this || other.Faction == Faction);

    /// <summary>Starts an attack: 0 light, 1 heavy, 2 special; the animator plays the weapon's clip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPerformAttackTrivial(int type, int id, bool forced)
    {
        if (!Alive || !CurrentWeapon || IsInKnockback || !Animator) return;
        CurrentWeapon.CurrentAttackID = type;
        Animator.Play(CurrentWeapon.AttackClip(type));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WeaponChanged() { }

    /// <summary>Reports a hit dealt by this character's weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HasHit(Weapon weapon, float damage, Vector3 hitDir, Vector3 hitPoint, float angle, bool blocked, Character target, float knockBack, int attackID) { }

    public void HitStarted(int index)
    {
        if (CurrentWeapon is MeleeWeapon melee) { swing = 0f; melee.StartHitDetection(); }
    }
    public void HitEnded()
    {
        if (CurrentWeapon is MeleeWeapon melee) melee.StopHitDetection();
        if (WeaponHand) WeaponHand.localRotation = Quaternion.identity;
    }
}

public sealed class CharacterCheats { public bool Invincible; }

public sealed class PlayerSystem { public Character ControlledCharacter; }

public class CharacterStats : MonoBehaviour
{
    public float MaxHealth = 100f;
    public float CurrentHealth = 100f;
    public float[] DamageResistance = new float[6];
    public float Protection, Barrier, ImpactResistance;

    public void SetHealth(float value) { CurrentHealth = Mathf.Clamp(value, 0f, MaxHealth); }
    public void ReceiveDamage(float value) { SetHealth(CurrentHealth - value); }
    /// <summary>Barrier then resistance for the magic types, protection then resistance for physical.</summary>
    public DamageList Resist(DamageList damage)
    {
        var result = new DamageList();
        foreach (DamageType d in damage.List)
        {
            float flat = d.Type == DamageType.Types.Physical ? Protection : Barrier;
            result.Add(new DamageType(d.Type, Mathf.Max(0f, d.Damage - flat) * (1f - DamageResistance[(int)d.Type] / 100f)));
        }
        return result;
    }
}

public class CharacterVisuals : MonoBehaviour
{
    public bool UseDefaultVisuals;
    public Transform ClavicleLTrans, ClavicleRTrans, RootBone, TorsoTrans;
}

public class Hitbox : MonoBehaviour
{
    public Character OwnerChar;
    public bool BlockBox, Melee = true, Ranged = true;
}

public class LockingPoint : MonoBehaviour
{
    public Character OwnerChar { get; set; }
    public bool HideFlare;
}

public class DetectabilityEmitter : MonoBehaviour
{
    public Character OwnerChar;
    public Character.Factions Faction;
    public bool UseLight, CanAlert;
    public float Detectability, VisualDetectability;
}

public class TargetingSystem : MonoBehaviour
{
    [SerializeField] private Character m_character;
    public Character.Factions[] TargetableFactions = new Character.Factions[0];
    public LockingPoint LockingPoint { get; private set; }
    public Character LockedCharacter => LockingPoint ? LockingPoint.OwnerChar : null;

    void Awake() { m_character = GetComponent<Character>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargetable(Character target) => target && target != m_character && IsTargetable(target.Faction);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargetable(Character.Factions faction) => TargetableFactions.Contains(faction);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLockingPoint(LockingPoint point) { LockingPoint = point; }

    public void ReleaseTarget() { LockingPoint = null; }
}

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }
    static readonly List<Character> characters = new List<Character>();
    void Awake() { Instance = this; }
    internal static void Register(Character c) { if (!characters.Contains(c)) characters.Add(c); }
    internal static void Unregister(Character c) { characters.Remove(c); }
    public Character GetCharacter(string uid) => characters.FirstOrDefault(c => c && c.UID == uid);
    public Character GetFirstLocalCharacter() => characters.FirstOrDefault(c => c && c.IsLocalPlayer);
    public Character GetSecondLocalCharacter() => characters.Where(c => c && c.IsLocalPlayer).Skip(1).FirstOrDefault();
    public Character GetWorldHostCharacter() => characters.FirstOrDefault(c => c && c.IsWorldHost);
}

/// <summary>Stands in for the game's character prefabs: builds a native character with its
/// controller, stats, pouch, targeting, lock-on point, detectability, hitbox, animator and, for
/// NPCs, the AI with its detection and combat states.</summary>
public static class CharacterBuilder
{
    public const int CharacterLayer = 8, HitboxLayer = 9, EnvironmentLayer = 11, LockingPointLayer = 13, DetectabilityLayer = 14;
    static RuntimeAnimatorController humanoid;

    public static Character Build(string name, Character.Factions faction, Vector3 position, Quaternion rotation, bool ai, float health = 100f)
    {
        var root = new GameObject(name) { layer = CharacterLayer };
        root.transform.SetPositionAndRotation(position, rotation);
        root.SetActive(false);
        var controller = root.AddComponent<CharacterController>();
        controller.height = 1.8f; controller.radius = 0.35f; controller.center = new Vector3(0f, 0.9f, 0f);
        controller.stepOffset = 0.4f; controller.slopeLimit = 50f;
        root.AddComponent<PhotonView>();
        Character character = root.AddComponent<Character>();
        character.Faction = faction;
        CharacterStats stats = root.AddComponent<CharacterStats>();
        stats.MaxHealth = stats.CurrentHealth = health;
        root.AddComponent<LootableOnDeath>();
        var animator = root.AddComponent<Animator>();
        animator.runtimeAnimatorController = Humanoid();
        root.AddComponent<TargetingSystem>().TargetableFactions = faction == Character.Factions.Player
            ? new[] { Character.Factions.Bandits, Character.Factions.Animals } : new[] { Character.Factions.Player };

        GameObject pouch = Child(root, "Pouch", Vector3.zero, 0);
        CharacterInventory inventory = root.AddComponent<CharacterInventory>();
        inventory.Pouch = pouch.AddComponent<ItemContainer>();

        GameObject block = Child(root, "CharMoveBlock", Vector3.zero, CharacterLayer);
        character.CharMoveBlockCollider = block.AddComponent<BoxCollider>();
        character.CharMoveBlockCollider.center = new Vector3(0f, 0.9f, 0f); character.CharMoveBlockCollider.size = new Vector3(0.6f, 1.7f, 0.6f);
        Physics.IgnoreCollision(controller, character.CharMoveBlockCollider, true);

        GameObject hit = Child(root, "Hitbox", Vector3.zero, HitboxLayer);
        var hitVolume = hit.AddComponent<CapsuleCollider>();
        hitVolume.center = new Vector3(0f, 0.9f, 0f); hitVolume.radius = 0.4f; hitVolume.height = 1.8f; hitVolume.isTrigger = true;
        Hitbox hitbox = hit.AddComponent<Hitbox>(); hitbox.OwnerChar = character;
        typeof(Character).GetField("m_hitboxes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(character, new[] { hitbox });

        GameObject point = Child(root, "LockingPoint", new Vector3(0f, 1.3f, 0f), LockingPointLayer);
        point.AddComponent<SphereCollider>().isTrigger = true;
        LockingPoint lockingPoint = point.AddComponent<LockingPoint>(); lockingPoint.OwnerChar = character;
        GameObject detect = Child(root, "Detectability", new Vector3(0f, 1f, 0f), DetectabilityLayer);
        var detectVolume = detect.AddComponent<SphereCollider>(); detectVolume.isTrigger = true; detectVolume.radius = 0.8f;
        DetectabilityEmitter emitter = detect.AddComponent<DetectabilityEmitter>();
        emitter.OwnerChar = character; emitter.Faction = faction; emitter.Detectability = 15f;
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        typeof(Character).GetField("m_lockingPoint", flags).SetValue(character, lockingPoint);
        typeof(Character).GetField("m_detectabilityEmitter", flags).SetValue(character, emitter);

        CharacterVisuals visuals = root.AddComponent<CharacterVisuals>();
        visuals.RootBone = Child(root, "Root", new Vector3(0f, 0.95f, 0f), 0).transform;
        visuals.TorsoTrans = Child(visuals.RootBone.gameObject, "Torso", new Vector3(0f, 0.35f, 0f), 0).transform;
        visuals.ClavicleLTrans = Child(visuals.TorsoTrans.gameObject, "Clavicle.L", new Vector3(-0.18f, 0.2f, 0f), 0).transform;
        visuals.ClavicleRTrans = Child(visuals.TorsoTrans.gameObject, "Clavicle.R", new Vector3(0.18f, 0.2f, 0f), 0).transform;
        character.Visuals = visuals;
        character.WeaponHand = Child(root, "Hand.R", new Vector3(0.3f, 1.15f, 0.25f), 0).transform;
        if (ai)
        {
            root.AddComponent<NavMeshAgent>();
            root.AddComponent<CharacterAI>();
            root.AddComponent<AICEnemyDetection>();
            root.AddComponent<AISCombat>();
        }
        root.SetActive(true);
        return character;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    /// <summary>The humanoid controller: an attack clip per weapon family and kind, whose events
    /// open and close the weapon's hit window. The two-handed mace has its family of special
    /// attack states.</summary>
    static RuntimeAnimatorController Humanoid()
    {
        if (humanoid) return humanoid;
        var clips = new List<AnimationClip>();
        foreach (string family in new[] { "HumanOneHandedMace", "HumanTwoHandedMace" })
        {
            clips.Add(Clip(family + "Attack1", 1.0f, 0.35f, 0.6f));
            foreach (string special in new[] { "SpecialAttack1_a", "SpecialAttack1_b", "SpecialAttack2_a", "SpecialAttack2_b" })
                clips.Add(Clip(family + special, 1.7f, 0.6f, 0.95f));
        }
        humanoid = new RuntimeAnimatorController(clips.ToArray()) { name = "Humanoid" };
        return humanoid;
    }
    static AnimationClip Clip(string name, float length, float hitStart, float hitEnd)
    {
        var clip = new AnimationClip { name = name, length = length };
        clip.events = new[] {
            new AnimationEvent { functionName = "HitStarted", time = hitStart, intParameter = 0 },
            new AnimationEvent { functionName = "HitEnded", time = hitEnd } };
        return clip;
    }
}
