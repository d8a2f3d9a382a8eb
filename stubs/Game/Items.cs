// Stand-in for the game's items: damage lists, items and weapons (melee swings whose hit window
// sweeps the blade and calls HasHit), status effects carried by items, inventories and pouches,
// loot interactions, and the item and prefab managers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public sealed class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire }
    public Types Type;
    public float Damage;
    public DamageType(Types type, float damage) { Type = type; Damage = damage; }
}

[Serializable]
public sealed class DamageList
{
    public List<DamageType> List = new List<DamageType>();
    public DamageList(params DamageType[] types) { List.AddRange(types.Select(t => new DamageType(t.Type, t.Damage))); }
    public void Add(DamageType type) { List.Add(type); }
    public float TotalDamage => List.Sum(d => d.Damage);
    public override string ToString() => List.Count == 0 ? "no damage"
        : string.Join(" + ", List.Select(d => d.Damage.ToString("0.#") + " " + d.Type)) + " = " + TotalDamage.ToString("0.#");
}

public class EffectSynchronizer : MonoBehaviour
{
    public enum EffectCategories { Normal = 0, Weapon = 5 }
    /// <summary>Applies this object's effects of a category to a target that they may affect.</summary>
    public void SynchronizeEffects(EffectCategories category, Character target)
    {
        foreach (Effect effect in GetComponentsInChildren<Effect>(true))
            if (effect.Category == category && effect.IsTargetable(target)) effect.Affect(target);
    }
}

[Serializable]
public class EffectTypeSelector { public string SelectedEffectTypeName; }

public class SubEffect : MonoBehaviour
{
    public Character OwnerCharacter
    {
        get { Weapon weapon = GetComponentInParent<Weapon>(); return weapon ? weapon.OwnerCharacter : GetComponentInParent<Character>(); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargetable(Character target)
    {
        Character owner = OwnerCharacter;
        return target && (!owner || owner.TargetingSystem.IsTargetable(target));
    }
}

public class Effect : SubEffect
{
    public enum SyncTypes { OwnerSync }
    public EffectSynchronizer.EffectCategories Category;
    [SerializeField] private EffectTypeSelector m_effectType = new EffectTypeSelector();
    internal virtual void Affect(Character target) { }
}

public class AddStatusEffect : Effect
{
    public string Status;
    public int ChanceToContract = 100;
    internal override void Affect(Character target)
    {
        if (UnityEngine.Random.Range(0, 100) >= ChanceToContract || target.StatusEffects.Contains(Status)) return;
        target.StatusEffects.Add(Status);
        Debug.Log("[Status] " + target.name + " gains " + Status);
    }
}

public class ItemVisuals : MonoBehaviour { }
public class WeaponTrail : MonoBehaviour { }

public class Item : EffectSynchronizer
{
    public int ItemID;
    public string UID;
    public string Name = "";
    public float RawWeight;
    public int RawBaseValue;
    public int MaxStackAmount = 1;
    public int RemainingAmount = 1;
    public bool ForceNonSavable, IsPrefab, DestroyWanted, IsPendingDestroy;
    public Transform VisualPrefab;
    [SerializeField] private Sprite m_itemIcon;
    public Sprite ItemIcon => m_itemIcon;
    public bool IsStackable => MaxStackAmount > 1;
    public void InitCachedInfos() { }
    public void ChangeParent(Transform parent) { transform.SetParent(parent, false); }
    public override string ToString() => Name + (IsStackable ? " x" + RemainingAmount : "") + " (" + ItemID + ")";
}

public class Weapon : Item
{
    public enum WeaponType { Mace_1H, Mace_2H }
    public static float BLOCK_ANGLE = 80f, SHIELD_BLOCK_ANGLE = 120f;
    public WeaponType Type;
    public DamageList Damage = new DamageList();
    public float Impact;
    public Character OwnerCharacter;
    public DamageList LastDealtDamages;
    public ItemVisuals EquippedVisuals;
    public int CurrentAttackID;
    [NonSerialized] private List<Character> m_alreadyHitChars = new List<Character>();
    internal List<Character> AlreadyHit => m_alreadyHitChars;

    public static bool IsSpecialAttack(int attackID) => attackID == 2;
    internal string AttackClip(int type) => (Type == WeaponType.Mace_2H ? "HumanTwoHandedMace" : "HumanOneHandedMace")
        + (IsSpecialAttack(type) ? "SpecialAttack2_a" : "Attack" + (type + 1));
}

public class MeleeWeapon : Weapon
{
    public float Radius = 0.15f;
    private bool m_hitDetecting;
    private Transform m_linecastStart, m_linecastTrans;
    internal bool HitDetecting => m_hitDetecting;

    internal void StartHitDetection()
    {
        AlreadyHit.Clear();
        m_linecastStart = EquippedVisuals ? EquippedVisuals.transform.Find("Linecast start") : null;
        m_linecastTrans = EquippedVisuals ? EquippedVisuals.transform.Find("Linecast end") : null;
        m_hitDetecting = m_linecastStart && m_linecastTrans;
    }
    internal void StopHitDetection() { m_hitDetecting = false; }

    private void InitStartEnd(ref Vector3 start, ref Vector3 end)
    {
        start = m_linecastStart.position;
        end = m_linecastTrans.position;
    }

    /// <summary>The blade sweeps the weapon-hitting layers while the hit window is open.</summary>
    void Update()
    {
        if (!m_hitDetecting || !OwnerCharacter) return;
        Vector3 start = Vector3.zero, end = Vector3.zero;
        InitStartEnd(ref start, ref end);
        Vector3 blade = end - start;
        foreach (RaycastHit hit in Physics.SphereCastAll(start, Radius, blade.normalized, blade.magnitude, Global.WeaponHittingMask, QueryTriggerInteraction.Collide))
        {
            Hitbox box = hit.collider.GetComponent<Hitbox>();
            if (box && !box.BlockBox && box.OwnerChar != OwnerCharacter) HasHit(hit, OwnerCharacter.transform.forward);
        }
    }

    /// <summary>Deals this weapon's damage to the character whose hitbox was struck.</summary>
    public void HasHit(RaycastHit hit, Vector3 direction)
    {
        Hitbox box = hit.collider ? hit.collider.GetComponent<Hitbox>() : null;
        Character target = box ? box.OwnerChar : null;
        Character owner = OwnerCharacter;
        if (!target || !owner || target == owner || AlreadyHit.Contains(target) || !target.Alive) return;
        AlreadyHit.Add(target);
        if (!owner.TargetingSystem.IsTargetable(target)) return;
        float angle = Vector3.Angle(target.transform.forward, -direction);
        float side = Mathf.Sign(Vector3.Cross(direction, target.transform.forward).y);
        bool blocked = target.Blocking && angle < (target.ShieldEquipped ? SHIELD_BLOCK_ANGLE : BLOCK_ANGLE);
        if (blocked) { target.ReceiveBlock(this, Damage.TotalDamage, direction, angle, side, owner, Impact); LastDealtDamages = new DamageList(); }
        else LastDealtDamages = target.ReceiveHit(this, Damage, direction, hit.point, angle, side, owner, Impact, true);
        owner.HasHit(this, LastDealtDamages.TotalDamage, direction, hit.point, angle, blocked, target, Impact, CurrentAttackID);
    }
}

public class ItemContainer : MonoBehaviour
{
    public bool ForceNonSavable, NonSavableContent, VisibleIfEmpty, IsForceInteractible, CanReceiveCharacterItems = true;
    public float InteractionColliderRadius;
    public Transform InteractionHolder;
    public Collider InteractionCollider;
    public bool CanInteract { get; private set; } = true;
    public IList<Item> GetContainedItems() => transform.Cast<Transform>().Select(t => t.GetComponent<Item>()).Where(i => i).ToList();
    public void ClearPouch() { foreach (Item item in GetContainedItems()) { item.DestroyWanted = true; Destroy(item.gameObject); } }
    public void SetKeepAlive() { }
    public void SetForceInWorld(bool value) { }
    public void SetCanInteract(bool value) { CanInteract = value; }
}

public class InteractionTriggerBase : MonoBehaviour { public float DetectionColliderRadius, OverrideRange; }
public class InteractionLoot : MonoBehaviour { }
public class LootableOnDeath : MonoBehaviour { }

public class CharacterInventory : MonoBehaviour
{
    public ItemContainer Pouch;
    Character Owner => GetComponent<Character>();

    public List<Item> GetOwnedItems(int itemID) => Pouch.GetContainedItems().Where(i => i.ItemID == itemID).ToList();
    public void TakeItemToPouch(Item item) { item.ChangeParent(Pouch.transform); Debug.Log("[Item] " + Owner.name + " receives " + item); }

    /// <summary>Makes the pouch a lootable container with an interaction trigger around it.</summary>
    public void MakeLootable(bool enableInteraction, bool forceInteractible, bool makeVisible, bool destroyIfEmpty)
    {
        GameObject holder = new GameObject("Loot interaction");
        holder.transform.SetParent(Pouch.transform, false);
        var trigger = holder.AddComponent<SphereCollider>(); trigger.isTrigger = true;
        holder.AddComponent<InteractionTriggerBase>();
        Pouch.gameObject.AddComponent<InteractionLoot>();
        Pouch.InteractionHolder = holder.transform;
        Pouch.InteractionCollider = trigger;
    }

    /// <summary>Equips a weapon from the pouch: its visuals are cloned into the hand.</summary>
    public void EquipItem(Weapon weapon)
    {
        Character owner = Owner;
        if (owner.CurrentWeapon)
        {
            if (owner.CurrentWeapon.EquippedVisuals) Destroy(owner.CurrentWeapon.EquippedVisuals.gameObject);
            owner.CurrentWeapon.OwnerCharacter = null;
        }
        owner.CurrentWeapon = weapon;
        if (weapon)
        {
            weapon.OwnerCharacter = owner;
            if (weapon.VisualPrefab)
            {
                // Weapon models run along -X from the grip; the hand holds them pointing forward.
                GameObject visual = Instantiate(weapon.VisualPrefab.gameObject, owner.WeaponHand);
                visual.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                visual.SetActive(true);
                weapon.EquippedVisuals = visual.GetComponent<ItemVisuals>();
            }
            Debug.Log("[Item] " + owner.name + " equips " + weapon);
        }
        owner.WeaponChanged();
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance { get; private set; }
    readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
    void Awake() { Instance = this; }

    public Item GenerateItemNetwork(int itemID)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
        if (!prefab) return null;
        Item item = Instantiate(prefab);
        item.name = prefab.name;
        item.IsPrefab = false;
        item.UID = Guid.NewGuid().ToString("N");
        item.gameObject.SetActive(true);
        items[item.UID] = item;
        return item;
    }
    public Item GetItem(string uid) => items.TryGetValue(uid, out Item item) && item ? item : null;

    /// <summary>Takes the given amounts off the items with those UIDs.</summary>
    public void ConsumeCraftingItems(CharacterInventory inventory, KeyValuePair<string, int>[] consumed)
    {
        foreach (KeyValuePair<string, int> use in consumed)
        {
            Item item = GetItem(use.Key);
            if (!item) continue;
            item.RemainingAmount -= use.Value;
            if (!item.IsStackable || item.RemainingAmount <= 0) { item.IsPendingDestroy = true; item.transform.SetParent(null); Destroy(item.gameObject); }
        }
    }

    /// <summary>A late joiner asks for the scene's items; the example's scenes have none to send.</summary>
    public void RequestSceneItems(PhotonPlayer player) { }
}

public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance { get; } = new ResourcesPrefabManager();
    private static readonly Dictionary<string, Item> ITEM_PREFABS = new Dictionary<string, Item>();

    public Item GetItemPrefab(int itemID) => ITEM_PREFABS.TryGetValue(itemID.ToString(), out Item item) && item ? item : null;

    /// <summary>Takes the game's item prefabs, dropping any that no longer exist: they stay inactive and survive scene changes.</summary>
    public void Load(params Item[] prefabs)
    {
        foreach (string stale in ITEM_PREFABS.Where(p => !p.Value).Select(p => p.Key).ToList()) ITEM_PREFABS.Remove(stale);
        foreach (Item prefab in prefabs)
        {
            prefab.IsPrefab = true;
            prefab.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefab.gameObject);
            ITEM_PREFABS[prefab.ItemID.ToString()] = prefab;
        }
    }
}
