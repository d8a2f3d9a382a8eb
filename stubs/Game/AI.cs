// Stand-in for the game's NPC AI: CharacterAI looks at and walks toward its locked target, the
// combat state measures the angle to it and strikes, the detection condition finds characters
// through their detectability emitters by faction and locks on; an empty squad hurt for the
// plug-in to patch; and a ray projectile that asks its owner's targeting whether what it hits may
// be struck.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAI : MonoBehaviour
{
    public float WalkSpeed = 2.5f, AttackRange = 1.6f;
    private Transform m_currentLookTarget;
    float fall;
    public Character Character => GetComponent<Character>();
    public TargetingSystem TargetingSystem => GetComponent<TargetingSystem>();
    // The NPC looks from its eyes, where its own lock-on point sits.
    internal Transform Eyes => Character.LockingPoint ? Character.LockingPoint.transform : transform;

    void Update()
    {
        if (!Character.Alive || Character.IsInKnockback) return;
        LockingPoint point = TargetingSystem.LockingPoint;
        if (point && (!point.OwnerChar || !point.OwnerChar.Alive || !point.gameObject.activeInHierarchy)) { TargetingSystem.ReleaseTarget(); point = null; }
        m_currentLookTarget = point ? point.transform : null;
        UpdateMovement();
        foreach (AIState state in GetComponents<AIState>()) state.UpdateMed();
    }

    /// <summary>Faces the look target and walks toward it until within attack range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMovement()
    {
        CharacterController controller = Character.CharacterController;
        fall = controller.isGrounded ? 0f : fall - 9.81f * Time.deltaTime;
        Vector3 motion = Vector3.up * fall;
        Transform eyes = Eyes;
        if (m_currentLookTarget != null)
        {
            Vector3 look = m_currentLookTarget.position - eyes.position;
            if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look);
            Vector3 ground = Vector3.ProjectOnPlane(look, Vector3.up);
            if (ground.magnitude > AttackRange) motion += ground.normalized * WalkSpeed;
        }
        controller.Move(motion * Time.deltaTime);
    }

    /// <summary>The reaction to being hurt: turn on the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CharHurt(Character dealer)
    {
        if (!enabled || !dealer || !Character.Alive) return;
        if (dealer.LockingPoint && TargetingSystem.IsTargetable(dealer)) TargetingSystem.SetLockingPoint(dealer.LockingPoint);
    }
}

public class AIState : MonoBehaviour
{
    [SerializeField] private CharacterAI m_characterAI;
    protected CharacterAI AI => m_characterAI;
    protected virtual void Awake() { m_characterAI = GetComponent<CharacterAI>(); }
    public virtual void UpdateMed() { }
}

public class AISCombat : AIState
{
    public float AttackCooldown = 1.5f, AttackDamage = 20f, AttackImpact = 10f, AttackAngle = 30f;
    private float m_angleToTarget;
    float nextAttack;

    /// <summary>Measures the angle to the locked target and strikes it when close and faced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateMed()
    {
        Character target = AI.TargetingSystem.LockedCharacter;
        if (!target || !target.Alive) return;
        Vector3 direction = target.LockingPoint.transform.position - AI.Eyes.position;
        m_angleToTarget = Vector3.Angle(transform.forward, direction);
        if (Time.time < nextAttack || m_angleToTarget > AttackAngle
            || Vector3.ProjectOnPlane(direction, Vector3.up).magnitude > AI.AttackRange + 0.6f) return;
        nextAttack = Time.time + AttackCooldown;
        Vector3 hitDir = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        target.ReceiveHit(AI.Character, new DamageList(new DamageType(DamageType.Types.Physical, AttackDamage)), hitDir,
            target.transform.position + Vector3.up, Vector3.Angle(target.transform.forward, -hitDir), 1f, AI.Character, AttackImpact, true);
    }
}

public class AICondition : MonoBehaviour
{
    [SerializeField] private CharacterAI m_characterAI;
    protected CharacterAI AI => m_characterAI;
    protected virtual void Awake() { m_characterAI = GetComponent<CharacterAI>(); }
}

public class AICEnemyDetection : AICondition
{
    public float DetectionRange = 20f;

    /// <summary>Looks for characters of a targetable faction within reach of their detectability
    /// (metres, up to the detection range) and locks onto the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        CharacterAI ai = AI;
        if (!ai || !ai.enabled || !ai.Character.Alive || ai.TargetingSystem.LockedCharacter) return;
        TargetingSystem targeting = ai.TargetingSystem;
        foreach (Collider found in Physics.OverlapSphere(transform.position, DetectionRange, Global.DetectabilityEmittersMask, QueryTriggerInteraction.Collide))
        {
            DetectabilityEmitter emitter = found.GetComponent<DetectabilityEmitter>();
            if (!emitter || !emitter.enabled || emitter.OwnerChar == ai.Character || !emitter.OwnerChar || !emitter.OwnerChar.Alive
                || Vector3.Distance(emitter.transform.position, transform.position) > emitter.Detectability) continue;
            if (targeting.IsTargetable(emitter.Faction)) { Detected(emitter.OwnerChar.LockingPoint); return; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detected(LockingPoint point)
    {
        if (point) AI.TargetingSystem.SetLockingPoint(point);
    }
}

public class AISquad : MonoBehaviour
{
    /// <summary>No squad is ever formed here, so a member's hurt goes no further.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SquadMemberHurt(AISquadMember member, Character dealer) { }
}

public class AISquadMember : MonoBehaviour
{
    public Character Character => GetComponent<Character>();
}

public class RaycastProjectile : MonoBehaviour
{
    public Character OwnerCharacter;
    public float Speed = 30f, Lifespan = 3f, Damage = 25f, Impact = 10f;
    Vector3 direction;

    public static RaycastProjectile Shoot(Character owner, Vector3 from, Vector3 direction)
    {
        var projectile = new GameObject("Ray projectile").AddComponent<RaycastProjectile>();
        projectile.OwnerCharacter = owner;
        projectile.transform.position = from;
        projectile.direction = direction.normalized;
        return projectile;
    }

    void Update()
    {
        Vector3 from = transform.position, to = from + direction * Speed * Time.deltaTime;
        transform.position = to;
        if (CheckCollision(from, to) || (Lifespan -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }

    /// <summary>Strikes the first hitbox or wall on the way; a character is struck only when the
    /// owner may target its faction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCollision(Vector3 from, Vector3 to)
    {
        Vector3 path = to - from;
        if (!Physics.Raycast(from, path.normalized, out RaycastHit hit, path.magnitude, Global.WeaponHittingMask, QueryTriggerInteraction.Collide)) return false;
        Hitbox box = hit.collider.GetComponent<Hitbox>();
        if (!box) return true;
        Character hitChar = box.OwnerChar;
        TargetingSystem targeting = OwnerCharacter.TargetingSystem;
        if (!hitChar || hitChar == OwnerCharacter) return false;
        if (targeting.IsTargetable(hitChar.Faction))
            hitChar.ReceiveHit(this, new DamageList(new DamageType(DamageType.Types.Physical, Damage)), direction, hit.point,
                Vector3.Angle(hitChar.transform.forward, -direction), 1f, OwnerCharacter, Impact, true);
        return true;
    }
}
