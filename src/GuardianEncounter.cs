/*
 * Saves and restores a boss encounter through the game's quest save list. Harmony patches run
 * Append after QuestEventManager.ToSaveData and Read before LoadEventList. Read takes out the
 * entry under Key, parses its JSON and decodes its base64 corpse pose, then validates the result.
 * Append writes the state back, or the raw payload that failed to load. The corpse pose is
 * captured from and applied back to a model's nodes by index. Helper classes set up the corpse's
 * native pouch for looting, clear invincibility flags, and test a blade segment against a sphere
 * collider.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AI;

namespace LeylineGuardian
{
    /// <summary>
    /// Holds each model node's local transform, renderer visibility and blend shape weights, plus a
    /// loot anchor in model space; Capture builds it, Encode and Decode move it through a base64
    /// string, and Apply restores it.
    /// </summary>
    [Serializable]
    internal sealed class GuardianCorpsePose
    {
        /// <summary>
        /// Index-aligned with the model's node array; Apply needs the same count and the same names
        /// in the same order.
        /// </summary>
        public GuardianCorpseNode[] Nodes;
        /// <summary>
        /// Model-local anchor whose length must stay under 100 units for Valid to pass.
        /// </summary>
        public Vector3 LootPosition;

        private static bool Finite(float n)
        { return !float.IsNaN(n) && !float.IsInfinity(n); }
        /// <summary>
        /// Compares squared length with the squared limit, so a vector exactly at the limit fails:
        /// (60, 80, 0) against 100 gives 10000, which is not below 10000.
        /// </summary>
        private static bool VectorValid(Vector3 v, float limit)
        {
            return Finite(v.x) && Finite(v.y) && Finite(v.z) &&
                v.sqrMagnitude < limit * limit;
        }

        /// <summary>
        /// Requires 1 to 2048 nodes, each named, position under 1000, scale under 100, a roughly
        /// unit rotation, and at most 128 finite weights; Encode and Decode both call it, so both
        /// directions share these limits.
        /// </summary>
        internal bool Valid()
        {
            if (Nodes == null || Nodes.Length == 0 || Nodes.Length > 2048 ||
                !VectorValid(LootPosition, 100f)) return false;
            foreach (GuardianCorpseNode n in Nodes)
            {
                if (n == null || string.IsNullOrEmpty(n.Name) ||
                    !VectorValid(n.Position, 1000f) || !VectorValid(n.Scale, 100f))
                    return false;
                Quaternion r = n.Rotation;
                // Squared quaternion norm: a unit rotation gives 1, while a zeroed quaternion
                // gives 0 and falls outside the 0.5 to 1.5 window.
                float length = r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w;
                if (!Finite(length) || length < .5f || length > 1.5f) return false;
                // Null weights mean the node had no skinned renderer, and that is allowed.
                if (n.Weights == null) continue;
                if (n.Weights.Length > 128) return false;
                foreach (float w in n.Weights)
                    if (!Finite(w)) return false;
            }
            return true;
        }

        /// <summary>
        /// Throws instead of producing bytes that Decode would later refuse.
        /// </summary>
        internal string Encode()
        {
            if (!Valid()) throw new InvalidDataException("Invalid Guardian corpse pose");
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes))
            {
                writer.Write(0x31504347); // GCP1
                // Layout is count, loot position, then per node: length-prefixed name, position,
                // rotation x y z w, scale, visibility, weight count and weights; Decode reads them
                // in exactly this order.
                writer.Write(Nodes.Length);
                Write(writer, LootPosition);
                foreach (GuardianCorpseNode node in Nodes)
                {
                    writer.Write(node.Name);
                    Write(writer, node.Position);
                    writer.Write(node.Rotation.x);
                    writer.Write(node.Rotation.y);
                    writer.Write(node.Rotation.z);
                    writer.Write(node.Rotation.w);
                    Write(writer, node.Scale);
                    writer.Write(node.Visible);
                    // A count of -1 stands for null weights, keeping it distinct from an empty
                    // array, which is written as 0.
                    writer.Write(node.Weights == null ? -1 : node.Weights.Length);
                    if (node.Weights != null)
                        foreach (float w in node.Weights) writer.Write(w);
                }
                // Flushes the writer so all of its bytes are in the stream before ToArray copies
                // it.
                writer.Flush();
                return Convert.ToBase64String(bytes.ToArray());
            }
        }

        private static void Write(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.x); writer.Write(value.y); writer.Write(value.z);
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// The 1048576-character cap is checked before base64 decoding; bad base64 or a stream that
        /// ends early throws, and Read catches every exception.
        /// </summary>
        internal static GuardianCorpsePose Decode(string data)
        {
            if (string.IsNullOrEmpty(data) || data.Length > 1048576)
                throw new InvalidDataException("Invalid Guardian corpse data length");
            using (MemoryStream bytes = new MemoryStream(Convert.FromBase64String(data)))
            using (BinaryReader reader = new BinaryReader(bytes))
            {
                if (reader.ReadInt32() != 0x31504347)
                    throw new InvalidDataException("Invalid Guardian corpse data version");
                int count = reader.ReadInt32();
                // The count is bounded before the array is allocated, so a corrupt header cannot
                // request a huge allocation.
                if (count <= 0 || count > 2048)
                    throw new InvalidDataException("Invalid Guardian corpse node count");
                GuardianCorpsePose pose = new GuardianCorpsePose {
                    Nodes = new GuardianCorpseNode[count],
                    LootPosition = ReadVector(reader)
                };
                for (int i = 0; i < count; i++)
                {
                    GuardianCorpseNode node = new GuardianCorpseNode {
                        Name = reader.ReadString(), Position = ReadVector(reader),
                        Rotation = new Quaternion(
                            reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle()),
                        Scale = ReadVector(reader), Visible = reader.ReadBoolean()
                    };
                    int weights = reader.ReadInt32();
                    // The range -1 to 128 matches Encode's null marker and the cap in Valid.
                    if (weights < -1 || weights > 128)
                        throw new InvalidDataException("Invalid corpse morph count");
                    if (weights >= 0)
                    {
                        node.Weights = new float[weights];
                        for (int j = 0; j < weights; j++)
                            node.Weights[j] = reader.ReadSingle();
                    }
                    pose.Nodes[i] = node;
                }
                // A trusted payload must contain exactly one pose; trailing bytes are rejected.
                if (bytes.Position != bytes.Length || !pose.Valid())
                    throw new InvalidDataException("Invalid Guardian corpse pose contents");
                return pose;
            }
        }

        /// <summary>
        /// Reads transforms from model.Nodes and names from model.Asset.Nodes at the same index,
        /// and merges the world bounds of every visible renderer to place the loot anchor.
        /// </summary>
        internal static GuardianCorpsePose Capture(GuardianModel model)
        {
            GuardianCorpsePose pose = new GuardianCorpsePose {
                Nodes = new GuardianCorpseNode[model.Nodes.Length]
            };
            bool hasBounds = false;
            Bounds bounds = new Bounds();
            for (int i = 0; i < pose.Nodes.Length; i++)
            {
                Transform t = model.Nodes[i];
                // Unity's bool conversion makes Visible false when there is no renderer or it is
                // destroyed, as well as when it is disabled.
                Renderer renderer = t.GetComponent<Renderer>();
                GuardianCorpseNode node = new GuardianCorpseNode {
                    Name = model.Asset.Nodes[i].Name,
                    Position = t.localPosition, Rotation = t.localRotation,
                    Scale = t.localScale,
                    Visible = renderer && renderer.enabled
                };
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned)
                {
                    // The weight count comes from the shared mesh, so the array covers every blend
                    // shape on it.
                    node.Weights = new float[skinned.sharedMesh.blendShapeCount];
                    for (int s = 0; s < node.Weights.Length; s++)
                        node.Weights[s] = skinned.GetBlendShapeWeight(s);
                }
                pose.Nodes[i] = node;
                // Visible implies the renderer exists, so its bounds can be read here; hidden
                // parts never move the anchor.
                if (node.Visible)
                {
                    if (hasBounds) bounds.Encapsulate(renderer.bounds);
                    else { bounds = renderer.bounds; hasBounds = true; }
                }
            }
            // Converts the world-space centre into the model's local space; with no visible
            // renderer the anchor falls back to the model origin.
            Vector3 local = hasBounds ? model.transform.InverseTransformPoint(bounds.center)
                                      : Vector3.zero;
            // Keeps only the horizontal centre at a fixed height: a local centre of (1.2, 3.0,
            // -0.4) becomes (1.2, 0.65, -0.4).
            pose.LootPosition = new Vector3(local.x, 0.65f, local.z);
            return pose;
        }

        /// <summary>
        /// Every node name is checked before any transform changes, so a mismatched pose throws and
        /// leaves the model untouched.
        /// </summary>
        internal void Apply(GuardianModel model)
        {
            if (!Valid() || Nodes.Length != model.Nodes.Length)
                throw new InvalidOperationException(
                    "Saved Guardian corpse pose does not match this model");
            for (int i = 0; i < Nodes.Length; i++)
                if (Nodes[i].Name != model.Asset.Nodes[i].Name)
                    throw new InvalidOperationException("Saved Guardian corpse node mismatch");
            for (int i = 0; i < Nodes.Length; i++)
            {
                GuardianCorpseNode node = Nodes[i];
                Transform t = model.Nodes[i];
                t.localPosition = node.Position; t.localRotation = node.Rotation;
                t.localScale = node.Scale;
                Renderer renderer = t.GetComponent<Renderer>();
                // Visibility is restored only on nodes that still have a renderer.
                if (renderer) renderer.enabled = node.Visible;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                // The Min bound covers a mesh whose blend shape count differs from the save: 10
                // saved weights on an 8-shape mesh set only the first 8.
                if (skinned && node.Weights != null)
                    for (int s = 0; s < Math.Min(node.Weights.Length,
                        skinned.sharedMesh.blendShapeCount); s++)
                        skinned.SetBlendShapeWeight(s, node.Weights[s]);
            }
        }
    }

    // Prepare's `clear` flag distinguishes a fresh first death from rebinding,
    // which must keep live contents.
    internal static class GuardianCorpseLoot
    {
        /// <summary>
        /// Radius shared by the pouch, the resolver's detection and sphere or capsule colliders;
        /// InteractionRange becomes the resolver's OverrideRange.
        /// </summary>
        internal const float InteractionRadius = 1.75f;
        internal const float InteractionRange = 3f;
        /// <summary>
        /// Disables every LootableOnDeath component on the character and throws if it has no pouch.
        /// The pouch is emptied only when clear is set, and is always flagged ForceNonSavable and
        /// NonSavableContent.
        /// </summary>
        internal static void Prepare(Character character, bool clear = true)
        {
            LootableOnDeath[] holders = character.GetComponents<LootableOnDeath>();
            for (int i = 0; i < holders.Length; i++) holders[i].enabled = false;

            ItemContainer pouch = character.Inventory.Pouch;
            if (!pouch) throw new InvalidOperationException("Guardian corpse has no native pouch");
            if (clear) pouch.ClearPouch();
            pouch.ForceNonSavable = true;
            pouch.NonSavableContent = true;
        }

        /// <summary>
        /// Returns null without changes unless the character exists, is dead, and has an inventory
        /// with a pouch. MakeLootable runs only when no InteractionLoot is present, so repeated
        /// calls add nothing new.
        /// </summary>
        internal static ItemContainer Enable(Character character)
        {
            if (!character || character.Alive || !character.Inventory ||
                !character.Inventory.Pouch) return null;
            ItemContainer pouch = character.Inventory.Pouch;
            if (!pouch.GetComponent<InteractionLoot>())
                character.Inventory.MakeLootable(false, true, true, false);
            // Keeps the pouch visible and interactable even after it has been emptied.
            pouch.VisibleIfEmpty = true;
            pouch.IsForceInteractible = true;
            pouch.SetKeepAlive();
            pouch.SetForceInWorld(true);
            pouch.SetCanInteract(true);
            // The holder may be the container or its generated child, so update every
            // resolver field consistently.
            pouch.InteractionColliderRadius = InteractionRadius;
            InteractionTriggerBase resolver = pouch.InteractionHolder
                ? pouch.InteractionHolder.GetComponent<InteractionTriggerBase>() : null;
            if (resolver)
            {
                resolver.DetectionColliderRadius = InteractionRadius;
                resolver.OverrideRange = InteractionRange;
            }
            Collider collider = pouch.InteractionCollider;
            if (collider)
            {
                // Activates and enables the collider before sizing it: a sphere gets radius 1.75,
                // a box a 3.5 cube, and a capsule radius 1.75 with height 3.5.
                collider.gameObject.SetActive(true);
                collider.enabled = true;
                SphereCollider sphere = collider as SphereCollider;
                if (sphere) sphere.radius = InteractionRadius;
                BoxCollider box = collider as BoxCollider;
                if (box) box.size = Vector3.one * 3.5f;
                CapsuleCollider cap = collider as CapsuleCollider;
                if (cap) { cap.radius = InteractionRadius; cap.height = 3.5f; }
            }
            return pouch;
        }
    }

    public static class GuardianDamage
    {
        /// <summary>
        /// Clears all five invincibility and non-targetable flags so the character can be damaged
        /// and targeted.
        /// </summary>
        public static void MakeVulnerable(Character character)
        {
            character.Invincible = false;
            character.Cheats.Invincible = false;
            character.QuestInvicibility = false;
            character.QuestNonTargetable = false;
            character.Undying = false;
        }

        /// <summary>
        /// Treats the blade as a capsule from start to end with bladeRadius and tests it against
        /// the stone sphere in world space. On overlap it raycasts inward to get a real hit point
        /// and normal.
        /// </summary>
        public static bool BladeContact(SphereCollider stone, Vector3 start, Vector3 end,
            float bladeRadius, out RaycastHit contact)
        {
            contact = new RaycastHit();
            if (!stone || !stone.enabled || !stone.gameObject.activeInHierarchy) return false;
            Vector3 center = stone.transform.TransformPoint(stone.center);
            Vector3 lossy = stone.transform.lossyScale;
            // Uses the largest absolute axis of the lossy scale, so radius 0.5 with scale (2, 1,
            // 3) becomes 1.5.
            float scale = Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
            float stoneRadius = stone.radius * scale;
            Vector3 segment = end - start;
            // Projects the centre onto the segment and clamps to its ends. Start (0,0,0), end
            // (4,0,0) and centre (1,2,0) give dot 4 over 16, so t is 0.25, nearest is (1,0,0) and
            // the distance is 2. A near-zero segment uses start.
            float t = segment.sqrMagnitude > .000001f
                ? Mathf.Clamp01(Vector3.Dot(center - start, segment) / segment.sqrMagnitude)
                : 0f;
            Vector3 nearest = start + segment * t;
            // Squared distance against squared summed radii avoids a square root.
            if ((nearest - center).sqrMagnitude > (stoneRadius + bladeRadius) *
                (stoneRadius + bladeRadius)) return false;
            Vector3 outward = nearest - center;
            // When the nearest point sits on the centre, forward is used so Normalize has a
            // nonzero direction.
            if (outward.sqrMagnitude < .000001f) outward = Vector3.forward;
            outward.Normalize();
            // The ray starts 0.1 outside the surface and points at the centre, and a length of 2r
            // + 0.3 lets it cross the whole sphere. The result comes from the collider's own
            // Raycast.
            return stone.Raycast(new Ray(center + outward * (stoneRadius + .1f), -outward),
                out contact, stoneRadius * 2f + .3f);
        }
    }

    /// <summary>
    /// JsonUtility stores the public fields; the corpse pose travels only as the base64 CorpseData
    /// string.
    /// </summary>
    [Serializable]
    internal sealed class GuardianEncounterState
    {
        public int Version = 1;
        public string WorldUID;
        public string Scene = GuardianWorldRules.Scene;
        public bool Autonomous = true;
        public string TargetUID;
        public Vector3 Position;
        public float Yaw;
        public float Health;
        public float MaximumHealth;
        public bool PlayerAggro;
        public float Recovery;
        public float SlamCooldown;
        public float BarrageCooldown;
        public float RuptureCooldown;
        public float ChargeCooldown;
        public float BeamCooldown;
        /// <summary>
        /// Valid accepts only 4, 5 or 7 here.
        /// </summary>
        public int LastRanged = 4;
        public float UltimateCooldown;
        public float DisengagedFor;
        /// <summary>
        /// Kept out of JSON: Read decodes CorpseData into it, and Append re-encodes it before
        /// serializing.
        /// </summary>
        [NonSerialized] public GuardianCorpsePose Corpse;
        public string CorpseData;
        public int LootVersion;
        public int[] LootCounts;

        /// <summary>
        /// Checks version, world, scene and finite position and yaw. Position must stay within 1e5
        /// units, health between 0 and MaximumHealth plus 0.1, DisengagedFor up to the recovery
        /// delay, and each timer within 0 to 600 seconds.
        /// </summary>
        internal bool Valid()
        {
            if (Version != 1 || string.IsNullOrEmpty(WorldUID) ||
                Scene != GuardianWorldRules.Scene ||
                !Finite(Position.x) || !Finite(Position.y) || !Finite(Position.z) ||
                !Finite(Yaw)) return false;
            if (Position.sqrMagnitude > 1e10f || !Finite(Health) || !Finite(MaximumHealth) ||
                Health < 0f || MaximumHealth <= 0f || Health > MaximumHealth + .1f) return false;
            if (!Finite(DisengagedFor) || DisengagedFor < 0f || DisengagedFor > GuardianRecoveryRules.Delay) return false;
            if (!GuardianLootRules.Valid(LootVersion, LootCounts)) return false;
            // Loot exists only in a corpse, and a corpse never reads as alive.
            if (Health > 0f && LootVersion != 0) return false;
            if (Corpse != null && (Health > 0f || !Corpse.Valid())) return false;
            // CorpseData with no decoded Corpse fails, so Read decodes before it validates.
            if (!string.IsNullOrEmpty(CorpseData) && Corpse == null) return false;
            foreach (float timer in new[] { Recovery, SlamCooldown, BarrageCooldown,
                RuptureCooldown, ChargeCooldown, BeamCooldown, UltimateCooldown })
            {
                if (!Finite(timer) || timer < 0f || timer > 600f) return false;
            }
            return LastRanged == 4 || LastRanged == 5 || LastRanged == 7;
        }
        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Invalid or dead states are left alone. Otherwise aggro and target are dropped, and
        /// DisengagedFor is passed by ref so the recovery rules can carry its time across calls.
        /// </summary>
        internal void RegenerateOutsideArea(float dt)
        {
            if (!Valid() || Health <= 0f) return;
            PlayerAggro = false; TargetUID = null;
            Health = GuardianRecoveryRules.Advance(Health, MaximumHealth, dt,
                false, ref DisengagedFor);
        }
    }

    internal static class GuardianEncounterStore
    {
        internal const string Key = "local.val.leylineguardian.encounter.v1";
        /// <summary>
        /// At most one loaded encounter; ForWorld hands it out only when its WorldUID matches.
        /// </summary>
        internal static GuardianEncounterState Current;
        /// <summary>
        /// Raw SyncData of an entry that failed to load; Append writes it back unchanged in place
        /// of any state.
        /// </summary>
        internal static string InvalidPayload;
        /// <summary>
        /// Reflected field; if it is not found, SaveWorldUID falls back to null.
        /// </summary>
        private static readonly FieldInfo savedWorldHost =
            AccessTools.Field(typeof(SaveManager), "m_worldHostUID");

        /// <summary>
        /// Prefers the plugin's current world UID and uses the save manager's host UID only when
        /// that is empty.
        /// </summary>
        internal static string SaveWorldUID()
        {
            string current = Plugin.WorldUID();
            if (string.IsNullOrEmpty(current))
                return savedWorldHost != null
                    ? (string)savedWorldHost.GetValue(SaveManager.Instance) : null;
            return current;
        }
        internal static GuardianEncounterState ForWorld(string uid)
        {
            return Current != null && Current.WorldUID == uid ? Current : null;
        }

        /// <summary>
        /// Clears both statics first, so a list with no Key entry leaves nothing loaded. Key
        /// entries are left out of the returned list while the other entries keep their order. With
        /// several Key entries, the last one decides the outcome.
        /// </summary>
        internal static List<BasicSaveData> Read(List<BasicSaveData> source)
        {
            Current = null; InvalidPayload = null;
            if (source == null) return source;
            List<BasicSaveData> result = new List<BasicSaveData>(source.Count);
            foreach (BasicSaveData data in source)
            {
                if (data == null || data.Identifier as string != Key)
                { result.Add(data); continue; }
                try
                {
                    // Decodes the corpse before Valid runs, because Valid rejects CorpseData
                    // without a Corpse.
                    GuardianEncounterState state = UnityEngine.JsonUtility.FromJson<GuardianEncounterState>(data.SyncData);
                    if (state != null && !string.IsNullOrEmpty(state.CorpseData))
                        state.Corpse = GuardianCorpsePose.Decode(state.CorpseData);
                    if (state == null || !state.Valid())
                        throw new FormatException("Invalid Guardian encounter snapshot");
                    Current = state; InvalidPayload = null;
                }
                catch (Exception) { Current = null; InvalidPayload = data.SyncData ?? ""; }
            }
            return result;
        }

        /// <summary>
        /// Does nothing for a null list or empty uid, and leaves the list unchanged when there is
        /// neither a matching state nor an invalid payload.
        /// </summary>
        internal static void Append(List<BasicSaveData> destination, string uid)
        {
            if (destination == null || string.IsNullOrEmpty(uid)) return;
            GuardianEncounterState state = ForWorld(uid);
            if (state != null && state.Corpse != null) state.CorpseData = state.Corpse.Encode();
            string data = InvalidPayload ?? (state != null
                ? UnityEngine.JsonUtility.ToJson(state) : null);
            if (data == null) return;
            // Removes older Key entries first, so the list ends with exactly one.
            destination.RemoveAll(x => x != null && x.Identifier as string == Key);
            destination.Add(new BasicSaveData {
                Identifier = Key, SyncData = data });
        }

        /// <summary>
        /// The patch methods are looked up by name, so renaming WriteSave or ReadSave stops them
        /// from being applied.
        /// </summary>
        internal static void Install(Harmony patch)
        {
            patch.Patch(AccessTools.Method(typeof(QuestEventManager), "ToSaveData"),
                postfix: new HarmonyMethod(typeof(GuardianEncounterStore), "WriteSave"));
            patch.Patch(AccessTools.Method(typeof(QuestEventManager), "LoadEventList"),
                prefix: new HarmonyMethod(typeof(GuardianEncounterStore), "ReadSave"));
        }

        /// <summary>
        /// __0 is Harmony's name for the patched method's first argument. The plugin's
        /// CacheEncounter runs before Append reads the stored state, and nothing is written unless
        /// a plugin instance and network authority exist.
        /// </summary>
        private static void WriteSave(List<BasicSaveData> __0)
        {
            Plugin plugin = Plugin.Instance;
            if (!plugin || !GuardianNetwork.Authority) return;
            plugin.CacheEncounter();
            Append(__0, SaveWorldUID());
        }
        /// <summary>
        /// The prefix swaps the list by ref, so LoadEventList receives it without the guardian
        /// entry.
        /// </summary>
        private static void ReadSave(ref List<BasicSaveData> __0)
        {
            __0 = Read(__0);
        }
    }

    /// <summary>
    /// Per-node record of index, transform values and optional blend weights, with no name or
    /// visibility field.
    /// </summary>
    internal sealed class GuardianNodeFrame
    {
        internal int Index;
        internal Vector3 Position;
        internal Vector3 Scale;
        internal Quaternion Rotation;
        internal float[] Weights;
    }
}
