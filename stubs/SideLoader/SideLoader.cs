// Stand-in for the SideLoader library: item templates that clone a base item prefab into a new
// item ID (in ResourcesPrefabManager's private ITEM_PREFABS) with its stats, effects and a linked
// copy of the visuals; character templates that spawn a native character and report it once it is
// initialised; the packs-loaded event; and the custom character calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SideLoader
{
    public static class SL
    {
        public static event Action OnPacksLoaded;
        public static bool PacksLoaded { get; private set; }
        /// <summary>Stand-in for SideLoader's own start: the packs are loaded and the event raised.</summary>
        public static void LoadPacks() { PacksLoaded = true; OnPacksLoaded?.Invoke(); }

        static Runner runner;
        internal static Coroutine Run(IEnumerator routine)
        {
            if (!runner)
            {
                var go = new GameObject("SideLoader");
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            return runner.StartCoroutine(routine);
        }
        sealed class Runner : MonoBehaviour { }
    }

    public enum EditBehaviours { NONE, Destroy }

    public class SL_ItemStats
    {
        public float? RawWeight;
        public int? BaseValue;
        internal virtual void Apply(Item item)
        {
            if (RawWeight != null) item.RawWeight = RawWeight.Value;
            if (BaseValue != null) item.RawBaseValue = BaseValue.Value;
        }
    }

    public sealed class SL_WeaponStats : SL_ItemStats
    {
        public float? MaxDurability, AttackSpeed, Impact, StamCost;
        public List<SL_Damage> BaseDamage;
        /// <summary>
        /// MaxDurability, AttackSpeed and StamCost are never applied in this stub, unlike
        /// SideLoader, which sets them on the weapon along with the other stats.
        /// </summary>
        internal override void Apply(Item item)
        {
            base.Apply(item);
            if (!(item is Weapon weapon)) return;
            if (Impact != null) weapon.Impact = Impact.Value;
            if (BaseDamage != null) weapon.Damage = new DamageList(BaseDamage.Select(d => new DamageType(d.Type, d.Damage)).ToArray());
        }
    }

    public sealed class SL_Damage
    {
        public DamageType.Types Type;
        public float Damage;
    }

    public abstract class SL_Effect
    {
        internal abstract void Apply(GameObject holder);
    }

    public sealed class SL_AddStatusEffect : SL_Effect
    {
        public string StatusEffect;
        public int ChanceToContract;
        public bool AffectController, NoDealer;
        public Effect.SyncTypes SyncType;
        public EffectSynchronizer.EffectCategories? OverrideCategory;
        /// <summary>
        /// AffectController, NoDealer and SyncType are ignored in this stub, while SideLoader sets
        /// them on the status effect component it adds.
        /// </summary>
        internal override void Apply(GameObject holder)
        {
            AddStatusEffect effect = holder.AddComponent<AddStatusEffect>();
            effect.Status = StatusEffect; effect.ChanceToContract = ChanceToContract;
            if (OverrideCategory != null) effect.Category = OverrideCategory.Value;
        }
    }

    public sealed class SL_EffectTransform
    {
        public string TransformName;
        public SL_Effect[] Effects;
    }

    public class SL_Item
    {
        public int Target_ItemID, New_ItemID;
        public string Name, Description;
        public bool? IsUsable, IsPickable;
        public float? OverrideSellModifier;
        public SL_ItemStats StatsHolder;
        public event Action<Item> OnTemplateApplied;
        public Item CurrentPrefab { get; private set; }
        readonly List<Action<Item>> instanceListeners = new List<Action<Item>>();

        public void AddOnInstanceStartListener(Action<Item> listener) => instanceListeners.Add(listener);

        /// <summary>Clones the target prefab under the new ID (once) and applies this template to it.</summary>
        public void ApplyTemplate()
        {
            if (!CurrentPrefab)
            {
                Item source = ResourcesPrefabManager.Instance.GetItemPrefab(Target_ItemID);
                if (!source) throw new InvalidOperationException("no base item " + Target_ItemID + " to clone");
                Item clone = UnityEngine.Object.Instantiate(source);
                clone.name = New_ItemID + "_" + Name;
                clone.ItemID = New_ItemID;
                if (source.VisualPrefab)
                {
                    GameObject visual = UnityEngine.Object.Instantiate(source.VisualPrefab.gameObject);
                    visual.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(visual);
                    clone.VisualPrefab = visual.transform;
                    CustomItemVisuals.Link(New_ItemID).ItemVisuals = visual.transform;
                }
                clone.gameObject.AddComponent<InstanceStart>().Template = this;
                ResourcesPrefabManager.Instance.Load(clone);
                CurrentPrefab = clone;
            }
            Item prefab = CurrentPrefab;
            if (Name != null) prefab.Name = Name;
            if (StatsHolder != null) StatsHolder.Apply(prefab);
            ApplyItem(prefab);
            Debug.Log("[SideLoader] applied item template " + New_ItemID + " " + prefab.Name);
            OnTemplateApplied?.Invoke(prefab);
        }
        /// <summary>
        /// Description, IsUsable, IsPickable and OverrideSellModifier are never applied to the
        /// prefab in this stub, unlike SideLoader, which applies them along with the name and
        /// stats.
        /// </summary>
        internal virtual void ApplyItem(Item prefab) { }
        internal void Started(Item item) { foreach (Action<Item> listener in instanceListeners) listener(item); }

        /// <summary>Rides on the template's prefab, so every instance reports its start.</summary>
        internal sealed class InstanceStart : MonoBehaviour
        {
            internal SL_Item Template;
            void Start() { Item item = GetComponent<Item>(); if (Template != null && item && !item.IsPrefab) Template.Started(item); }
        }
    }

    public sealed class SL_Weapon : SL_Item
    {
        public bool? Unblockable, IgnoreHalfResistances;
        public float? HealthLeechRatio, HealthBurnLeechRatio;
        public Weapon.WeaponType? WeaponType;
        public EditBehaviours EffectBehaviour;
        public SL_EffectTransform[] EffectTransforms;
        /// <summary>
        /// Unblockable, IgnoreHalfResistances, HealthLeechRatio and HealthBurnLeechRatio are
        /// ignored in this stub, while SideLoader applies them to the weapon.
        /// </summary>
        internal override void ApplyItem(Item prefab)
        {
            if (!(prefab is Weapon weapon)) return;
            if (WeaponType != null) weapon.Type = WeaponType.Value;
            if (EffectTransforms == null) return;
            if (EffectBehaviour == EditBehaviours.Destroy)
                foreach (Effect old in prefab.GetComponentsInChildren<Effect>(true)) UnityEngine.Object.DestroyImmediate(old.gameObject == prefab.gameObject ? (UnityEngine.Object)old : old.gameObject);
            foreach (SL_EffectTransform group in EffectTransforms)
            {
                Transform holder = prefab.transform.Find(group.TransformName);
                if (!holder) { holder = new GameObject(group.TransformName).transform; holder.SetParent(prefab.transform, false); }
                foreach (SL_Effect effect in group.Effects ?? new SL_Effect[0]) effect.Apply(holder.gameObject);
            }
        }
    }

    public static class CustomItemVisuals
    {
        public sealed class ItemVisualsLink
        {
            public Transform ItemVisuals;
        }
        static readonly Dictionary<int, ItemVisualsLink> links = new Dictionary<int, ItemVisualsLink>();
        internal static ItemVisualsLink Link(int itemID) => links.TryGetValue(itemID, out var link) ? link : links[itemID] = new ItemVisualsLink();
        public static ItemVisualsLink GetItemVisualLink(Item item) => links.TryGetValue(item.ItemID, out var link) ? link : null;
        /// <summary>
        /// This stub has an empty body, so an item's icon stays as it was, whereas SideLoader sets
        /// the given sprite on the item.
        /// </summary>
        public static void SetSpriteLink(Item item, Sprite sprite, bool setBig) { }
    }

    public enum CharSaveType { Temporary }

    public sealed class SL_Character
    {
        public string UID, Name;
        public CharSaveType SaveType;
        public Character.Factions Faction;
        public Character.Factions[] TargetableFactions;
        public float? Health, HealthRegen, ImpactResist, Protection, Barrier;
        public float[] Damage_Resists;
        public bool LootableOnDeath, DropPouchContents, DropWeapons, DestroyOnDeath, AutoTeleportWhenFar;
        public Func<bool> ShouldSpawn;
        public event Action<Character, string> OnSpawn;
        static readonly List<SL_Character> templates = new List<SL_Character>();
        // SideLoader's own network event: spawns, destructions and a late joiner's request for them.
        internal const byte NetworkEvent = 198;
        internal static readonly Dictionary<string, (SL_Character template, Character character, string extra)> Spawned =
            new Dictionary<string, (SL_Character, Character, string)>();

        static SL_Character() { PhotonNetwork.OnEventCall += Receive; }

        public void ApplyTemplate() { if (!templates.Contains(this)) templates.Add(this); }
        public void Unregister() { templates.Remove(this); }

        /// <summary>Spawns a native character from this template, on the other players' games too when
        /// this is the master of a room, and raises OnSpawn once it has initialised.</summary>
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID, string extraData = null)
        {
            Character character = Build(position, rotation, characterUID, extraData);
            if (PhotonNetwork.isMasterClient) Announce(character, extraData, null);
            return character;
        }

        internal static void Announce(Character character, string extraData, int[] to)
        {
            var spawn = Spawned[character.UID];
            PhotonNetwork.RaiseEvent(NetworkEvent, new object[] { "spawn", spawn.template.UID, character.UID,
                character.transform.position, character.transform.eulerAngles, extraData ?? "" }, true, new RaiseEventOptions { TargetActors = to });
        }

        /// <summary>
        /// HealthRegen, DropPouchContents, DropWeapons, DestroyOnDeath, AutoTeleportWhenFar,
        /// SaveType and ShouldSpawn are never read in this stub, while SideLoader acts on them for
        /// the characters it spawns.
        /// </summary>
        Character Build(Vector3 position, Vector3 rotation, string characterUID, string extraData)
        {
            Character character = CharacterBuilder.Build(Name, Faction, position, Quaternion.Euler(rotation), true, Health ?? 100f);
            character.UID = characterUID;
            if (TargetableFactions != null) character.TargetingSystem.TargetableFactions = TargetableFactions;
            CharacterStats stats = character.Stats;
            if (ImpactResist != null) stats.ImpactResistance = ImpactResist.Value;
            if (Protection != null) stats.Protection = Protection.Value;
            if (Barrier != null) stats.Barrier = Barrier.Value;
            if (Damage_Resists != null) stats.DamageResistance = (float[])Damage_Resists.Clone();
            character.GetComponent<LootableOnDeath>().enabled = LootableOnDeath;
            Spawned[characterUID] = (this, character, extraData);
            SL.Run(Initialised(character, extraData));
            return character;
        }
        IEnumerator Initialised(Character character, string extraData)
        {
            while (character && !(character.IsStartInitDone && character.IsLateInitDone)) yield return null;
            if (character) OnSpawn?.Invoke(character, extraData);
        }

        static void Receive(byte code, object content, int sender)
        {
            if (code != NetworkEvent || !(content is object[] e) || e.Length == 0) return;
            string kind = e[0] as string;
            if (kind == "request" && PhotonNetwork.isMasterClient)
                foreach (var spawn in Spawned.Values.Where(s => s.character).ToList()) Announce(spawn.character, spawn.extra, new[] { sender });
            if (PhotonNetwork.masterClient == null || sender != PhotonNetwork.masterClient.ID) return;
            if (kind == "spawn" && e.Length == 6 && CharacterManager.Instance && !CharacterManager.Instance.GetCharacter((string)e[2]))
            {
                SL_Character template = templates.FirstOrDefault(t => t.UID == (string)e[1]);
                if (template == null) return;
                Character copy = template.Build((Vector3)e[3], (Vector3)e[4], (string)e[2], (string)e[5]);
                // The master runs this character; here it only follows.
                copy.photonView.owner = PhotonNetwork.masterClient;
                copy.GetComponent<CharacterAI>().enabled = false;
            }
            if (kind == "destroy" && e.Length == 2) CustomCharacters.DestroyCharacterLocal(CharacterManager.Instance ? CharacterManager.Instance.GetCharacter((string)e[1]) : null);
        }
    }

    public static class CustomCharacters
    {
        /// <summary>Destroys a character here and, from the master, on the other players' games.</summary>
        public static void DestroyCharacterRPC(Character character)
        {
            if (!character) return;
            if (PhotonNetwork.isMasterClient) PhotonNetwork.RaiseEvent(SL_Character.NetworkEvent, new object[] { "destroy", character.UID }, true, null);
            DestroyCharacterLocal(character);
        }
        public static void DestroyCharacterLocal(Character character) { if (character) UnityEngine.Object.Destroy(character.gameObject); }
        /// <summary>Asks the master for the characters it has spawned.</summary>
        public static void RequestSpawnedCharacters()
        {
            PhotonNetwork.RaiseEvent(SL_Character.NetworkEvent, new object[] { "request" }, true, new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.masterClient.ID } });
        }
    }
}
