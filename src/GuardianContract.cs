/*
 * Converts a boss's per-frame network state to and from a deflate-compressed binary envelope,
 * checking every field read back against fixed ranges. It also records and reapplies node poses so
 * that only nodes differing from the base animation sample are sent, attaches bone-parented sphere
 * hurtboxes, and generates a fixed loot table into a container that is confirmed by counting.
 * DecodeRaw must read fields in exactly the order EncodeRaw writes them. Capture fills Visible and
 * Nodes, which the encoder needs, and GuardianLootInventory is polled through Tick until the pouch
 * contents match the intended counts.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text; using System.Text.RegularExpressions; using UnityEngine;
namespace LeylineGuardian {
 internal sealed class GuardianFrame {
  internal string Epoch, World, Actor, Scene; internal int Sequence, Clip; internal float Phase, Health, Maximum, Received, Clock;
  internal Vector3 Position, CloseOrigin, ChargeOrigin, ChargeDirection, Loot, Center, Right, Up;
  internal Quaternion Rotation; internal bool[] Visible; internal GuardianNodeFrame[] Nodes; internal bool Dead, ChargeImpact, ChargeStopped;
  internal BeamTrace Beam; internal int RuptureSeed; internal int RuptureMask; internal Vector3 Caster;
  /// <summary>
  /// Marks and Velocities always hold 3 entries, and the Loop arrays 5, because the encoder and
  /// decoder loop over those fixed counts instead of writing a length.
  /// </summary>
  internal Vector3[] Marks = new Vector3[3]; internal Vector3[] Velocities = new Vector3[3];
  internal readonly List<UltimateBolt> Bolts = new List<UltimateBolt>();
  internal readonly List<UltimateImpact> Impacts = new List<UltimateImpact>();
  internal float[] LoopGain = new float[5], LoopPitch = new float[5];
  internal Vector3[] LoopPoint = new Vector3[5];
  internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
  /// <summary>
  /// Compares squared length with maximum squared, so no square root is taken. With maximum 2, the
  /// vector (1,1,1) has sqrMagnitude 3, which is under 4, so it passes.
  /// </summary>
  internal static bool VectorValid(Vector3 v, float maximum) {
   return Finite(v.x) && Finite(v.y) && Finite(v.z) && v.sqrMagnitude < maximum*maximum;
  }
  /// <summary>
  /// The sequence must be strictly greater than the last accepted one, so a duplicate or
  /// out-of-order frame from the same world and scene is rejected, as is a null frame.
  /// </summary>
  internal static bool AcceptScope(GuardianFrame f, string world, string scene, int last) {
   return f != null && f.World == world && f.Scene == scene && f.Sequence > last;
  }
  static void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
  /// <summary>
  /// Every float read from the network goes through here, so NaN, infinity or a magnitude above the
  /// limit aborts the whole decode. The default limit is 100000.
  /// </summary>
  static float F(BinaryReader r, float limit = 100000) { float v = r.ReadSingle();
   if(!Finite(v)||Mathf.Abs(v)>limit) throw new InvalidDataException("Invalid network number"); return v; }
  /// <summary>
  /// Each component is bounded by limit, and the length by 1.75 times limit. With limit 2, every
  /// component lies in [-2,2] and the length must be under 3.5.
  /// </summary>
  static Vector3 V(BinaryReader r, float limit = 100000) {
   Vector3 v = new Vector3(F(r, limit), F(r, limit), F(r, limit));
   if(!VectorValid(v, limit*1.75f)) throw new InvalidDataException("Invalid network vector"); return v;
  }
  static void Q(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
  /// <summary>
  /// Components are capped at 1.01 and the squared length must lie in [0.9,1.1] before normalizing.
  /// An identity rotation (0,0,0,1) has a squared length of exactly 1 and passes, while an all-zero
  /// quaternion is rejected.
  /// </summary>
  static Quaternion Q(BinaryReader r) {
   Quaternion q = new Quaternion(F(r, 1.01f), F(r, 1.01f), F(r, 1.01f), F(r, 1.01f));
   float d = Quaternion.Dot(q, q); if(d < .9f || d > 1.1f) throw new InvalidDataException("Invalid network rotation");
   return q.normalized;
  }
  /// <summary>
  /// The length prefix is one byte, so it could reach 255, but only 1 to 128 is accepted. ReadBytes
  /// returns fewer bytes at the end of the stream, which the length comparison catches.
  /// </summary>
  static string S(BinaryReader r) {
   int n = r.ReadByte(); byte[] b = r.ReadBytes(n);
   if(n == 0 || n > 128 || b.Length != n) throw new InvalidDataException("Invalid network identity");
   return Encoding.UTF8.GetString(b);
  }
  /// <summary>
  /// A null or empty string throws, so Epoch, World, Actor and Scene must all be set before
  /// encoding. The 128 limit counts UTF-8 bytes, not characters.
  /// </summary>
  static void S(BinaryWriter w, string v) {
   byte[] b = Encoding.UTF8.GetBytes(v ?? "");
   if(b.Length == 0 || b.Length > 128) throw new InvalidDataException("Invalid network identity");
   w.Write((byte)b.Length); w.Write(b);
  }
  /// <summary>
  /// Counts are sent as unsigned 16-bit values, so the cap passed in is the only bound beyond
  /// 65535.
  /// </summary>
  static int Count(BinaryReader r, int maximum) { int n = r.ReadUInt16(); if(n > maximum) throw new InvalidDataException("Invalid network count"); return n; }
  /// <summary>
  /// The envelope is a fixed marker, the raw length, the compressed length and then the compressed
  /// bytes, giving a 12-byte header that Decode checks exactly.
  /// </summary>
  internal static byte[] Encode(GuardianFrame f) {
   byte[] raw = EncodeRaw(f), compressed;
   using(MemoryStream ms = new MemoryStream()) {
     // leaveOpen is true so that disposing the deflate stream flushes its final block without
     // closing ms, which is still read by ToArray.
     using(System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
      { ds.Write(raw, 0, raw.Length); }
     compressed = ms.ToArray();
   }
   using(MemoryStream ms = new MemoryStream()) using(BinaryWriter w = new BinaryWriter(ms)) {
    w.Write(826492748); w.Write(raw.Length); w.Write(compressed.Length); w.Write(compressed); w.Flush(); return ms.ToArray();
   }
  }
  /// <summary>
  /// Narrowing casts here (Clip, RuptureMask and ids to byte, list counts to ushort) truncate
  /// silently. The decoder's range checks then reject the values it does not allow.
  /// </summary>
  static byte[] EncodeRaw(GuardianFrame f) {
   using(MemoryStream ms = new MemoryStream()) using(BinaryWriter w = new BinaryWriter(ms)) {
    w.Write(827213644); S(w,f.Epoch); S(w,f.World); S(w,f.Actor); S(w,f.Scene); w.Write(f.Sequence); w.Write((byte)f.Clip);
    w.Write(f.Phase); w.Write(f.Clock); w.Write(f.Health); w.Write(f.Maximum); w.Write(f.Dead);
    V(w,f.Position); Q(w,f.Rotation); V(w,f.CloseOrigin); V(w,f.ChargeOrigin); V(w,f.ChargeDirection);
    w.Write(f.ChargeImpact); w.Write(f.ChargeStopped); V(w,f.Loot);
    V(w,f.Beam.Start); V(w,f.Beam.End); V(w,f.Beam.Normal); w.Write(f.Beam.Blocked); w.Write(f.Beam.Unbounded);
    w.Write(f.RuptureSeed); w.Write((byte)f.RuptureMask); V(w,f.Caster);
    // Marks and Velocities are interleaved per index, and DecodeRaw reads them in the same
    // interleaved order.
    for(int i=0;i<3;i++) { V(w,f.Marks[i]); V(w,f.Velocities[i]); }
    V(w,f.Center); V(w,f.Right); V(w,f.Up);
    w.Write((ushort)f.Bolts.Count); foreach(UltimateBolt b in f.Bolts){ w.Write((byte)b.Id); w.Write(b.Born); w.Write(b.Age); w.Write(b.Speed); V(w,b.Position); V(w,b.Direction); }
    w.Write((ushort)f.Impacts.Count); foreach(UltimateImpact i in f.Impacts){ w.Write((byte)i.Id); w.Write(i.Time); V(w,i.Position); V(w,i.Normal); }
    w.Write((ushort)f.Visible.Length); foreach(bool b in f.Visible) w.Write(b);
    // A null weight array and an empty one are both written as count 0, and the decoder restores
    // either as null.
    w.Write((ushort)f.Nodes.Length); foreach(GuardianNodeFrame n in f.Nodes){ w.Write((ushort)n.Index); V(w,n.Position); Q(w,n.Rotation); V(w,n.Scale); w.Write((byte)(n.Weights==null?0:n.Weights.Length)); if(n.Weights!=null) foreach(float a in n.Weights) w.Write(a); }
    for(int i=0;i<5;i++) { w.Write(f.LoopGain[i]); w.Write(f.LoopPitch[i]); V(w,f.LoopPoint[i]); }
    w.Flush(); return ms.ToArray();
   }
  }
  internal static GuardianFrame Decode(byte[] bytes) {
   // Thirteen is the 12-byte header plus at least one compressed byte.
   if(bytes == null || bytes.Length < 13 || bytes.Length > 131072) throw new InvalidDataException("Invalid compressed frame size");
   using(MemoryStream source = new MemoryStream(bytes)) using(BinaryReader header = new BinaryReader(source)) {
    if(header.ReadInt32() != 826492748) throw new InvalidDataException("Invalid frame envelope");
    int length = header.ReadInt32(), compressed = header.ReadInt32();
    // Requiring the declared compressed length to equal the bytes after the header rejects
    // truncated or padded envelopes before any decompression.
    if(length < 100 || length > 131072 || compressed != bytes.Length - 12) throw new InvalidDataException("Invalid frame envelope length");
    byte[] raw = new byte[length]; int offset = 0;
    using(System.IO.Compression.DeflateStream d = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress, true)) {
     // Read may return fewer bytes than requested, so the loop keeps reading until the declared
     // length is filled or the stream ends.
     while(offset < length) { int n = d.Read(raw, offset, length-offset); if(n == 0) break; offset += n; }
     // Reading one more byte must hit the end of the stream, so data that expands beyond the
     // declared length is rejected.
     if(offset != length || d.ReadByte() != -1) throw new InvalidDataException("Invalid expanded frame length");
    }
    return DecodeRaw(raw);
   }
  }
  static GuardianFrame DecodeRaw(byte[] bytes) {
   if(bytes == null || bytes.Length < 100 || bytes.Length > 131072) throw new InvalidDataException("Invalid Guardian frame length");
   using(MemoryStream ms = new MemoryStream(bytes)) using(BinaryReader r = new BinaryReader(ms)) {
   if(r.ReadInt32() != 827213644) throw new InvalidDataException("Incompatible Guardian frame");
   // Object initializer assignments run in textual order, which keeps the reads in the same
   // sequence as the writes.
   GuardianFrame f = new GuardianFrame{ Epoch=S(r),World=S(r),Actor=S(r),Scene=S(r),Sequence=r.ReadInt32(),Clip=r.ReadByte(),
    Phase=F(r,60f),Clock=F(r,120f),Health=F(r,20000f),Maximum=F(r,20000f),Dead=r.ReadBoolean(),
    Position=V(r),Rotation=Q(r)};
   // Sequence must be at least 1 and Health must lie between 0 and Maximum. Dead must agree
   // exactly with whether Clip is Knockout, so a knocked-out clip with Dead false is refused.
   if(f.Sequence<1 || f.Clip > 8 || f.Phase < 0 || f.Clock < 0 || f.Health<0 || f.Maximum<=0 || f.Health>f.Maximum ||
     f.Dead != (f.Clip==(int)GuardianClip.Knockout)) throw new InvalidDataException("Invalid Guardian state");
   // Direction-like vectors are capped at 2 per component, while Loot uses a 1000 bound.
   f.CloseOrigin=V(r); f.ChargeOrigin=V(r); f.ChargeDirection=V(r,2f); f.ChargeImpact=r.ReadBoolean(); f.ChargeStopped=r.ReadBoolean(); f.Loot=V(r,1000f);
   f.Beam=new BeamTrace{Start=V(r),End=V(r),Normal=V(r,2f),Blocked=r.ReadBoolean(),Unbounded=r.ReadBoolean()};
   f.RuptureSeed=r.ReadInt32(); f.RuptureMask=r.ReadByte();
   // Only the low three bits may be set, one bit for each of the three Marks.
   if(f.RuptureMask > 7) throw new InvalidDataException("Invalid rupture marks");
   f.Caster=V(r);
   for(int i=0;i<3;i++) { f.Marks[i]=V(r); f.Velocities[i]=V(r,100f); }
   f.Center=V(r); f.Right=V(r,2f); f.Up=V(r,2f);
   // At most 17 bolts and 17 impacts are accepted, and each id may not exceed UltimateRules.Shots.
   int count=Count(r,17);
   for(int i=0;i<count;i++){ UltimateBolt b=new UltimateBolt{Id=r.ReadByte(),Born=F(r,120f),Age=F(r,120f),Speed=F(r,500f),Position=V(r),Direction=V(r,2f)}; if(b.Id > UltimateRules.Shots || b.Speed<0 || b.Age<0) throw new InvalidDataException("Invalid bolt"); f.Bolts.Add(b); }
   count=Count(r,17);
   for(int i=0;i<count;i++){ UltimateImpact m=new UltimateImpact{Id=r.ReadByte(),Time=F(r,120f),Position=V(r),Normal=V(r,2f)}; if(m.Id > UltimateRules.Shots) throw new InvalidDataException("Invalid impact"); f.Impacts.Add(m); }
   // The visibility array fixes the node count (1 to 2048). Pose entries cannot outnumber it, and
   // each index must be below it and appear only once.
   count=Count(r,2048); if(count == 0) throw new InvalidDataException("Empty Guardian layout");
   f.Visible=new bool[count]; for(int i=0;i<count;i++) f.Visible[i]=r.ReadBoolean();
   int poses=Count(r,count); f.Nodes=new GuardianNodeFrame[poses];
   HashSet<int> used=new HashSet<int>();
   for(int i=0;i<poses;i++){
    GuardianNodeFrame n=new GuardianNodeFrame{Index=r.ReadUInt16(),Position=V(r,1000f),Rotation=Q(r),Scale=V(r,100f)};
    if(n.Index >= count || !used.Add(n.Index)) throw new InvalidDataException("Invalid pose index");
    // Up to 128 blend weights are accepted, although the writer's byte could express up to 255.
    int blends=r.ReadByte(); if(blends>128)throw new InvalidDataException("Invalid morph count");
    if(blends>0){ n.Weights=new float[blends]; for(int j=0;j<blends;j++)n.Weights[j]=F(r,10000f); }
    f.Nodes[i]=n;
   }
   for(int i=0;i<5;i++){ f.LoopGain[i]=F(r,2f); f.LoopPitch[i]=F(r,2f); f.LoopPoint[i]=V(r); if(f.LoopGain[i]<0||f.LoopPitch[i]<0) throw new InvalidDataException("Invalid loop gain"); }
   // Any bytes left after the last field make the frame invalid.
   if(ms.Position != ms.Length) throw new InvalidDataException("Trailing network data");
   return f;
   }
  }
 }
 internal sealed class GuardianPoseSampler {
  readonly GuardianModel model; readonly Renderer[] renderers; readonly SkinnedMeshRenderer[] skins;
  readonly Vector3[] positions,scales; readonly Quaternion[] rotations; readonly float[][] weights;
  /// <summary>
  /// Nodes without a SkinnedMeshRenderer keep a null weights entry, and every later loop guards on
  /// skins[i] before touching it.
  /// </summary>
  internal GuardianPoseSampler(GuardianModel value) {
   model=value; int n=model.Nodes.Length; positions=new Vector3[n]; scales=new Vector3[n]; rotations=new Quaternion[n]; weights=new float[n][]; renderers=new Renderer[n]; skins=new SkinnedMeshRenderer[n];
   for(int i=0;i<n;i++){ renderers[i]=model.Nodes[i].GetComponent<Renderer>(); skins[i]=renderers[i] as SkinnedMeshRenderer; if(skins[i]) weights[i]=new float[skins[i].sharedMesh.blendShapeCount]; }
  }
  /// <summary>
  /// The live local transforms and blend weights are saved first, then the base animation is
  /// sampled at frame.Phase. Any node whose sampled state differs from the saved state is recorded
  /// with its saved values. Thresholds are 1e-8 for squared position or scale change (about 1e-4 in
  /// distance), 0.01 degrees for rotation and 0.001 for a weight.
  /// </summary>
  internal void Capture(GuardianFrame frame) {
   int count=positions.Length; frame.Visible=new bool[count];
   // Visibility comes from the renderers' state before sampling.
   for(int i=0;i<count;i++){ Transform n=model.Nodes[i]; positions[i]=n.localPosition;scales[i]=n.localScale;rotations[i]=n.localRotation; frame.Visible[i]=renderers[i]&&renderers[i].enabled; if(skins[i]) for(int j=0;j<weights[i].Length;j++) weights[i][j]=skins[i].GetBlendShapeWeight(j); }
   List<GuardianNodeFrame> nodes=new List<GuardianNodeFrame>();
   try {
    model.SampleNetworkBase(frame.Phase);
    for(int i=0;i<count;i++){
     Transform n=model.Nodes[i]; bool changed=(positions[i]-n.localPosition).sqrMagnitude>1e-8f || (scales[i]-n.localScale).sqrMagnitude>1e-8f || Quaternion.Angle(rotations[i],n.localRotation)>.01f;
     if(skins[i]) for(int j=0;j<weights[i].Length;j++) if(Mathf.Abs(weights[i][j]-skins[i].GetBlendShapeWeight(j))>.001f) changed=true;
     // The weights are cloned because these arrays are reused by the next Capture.
     if(changed) nodes.Add(new GuardianNodeFrame{Index=i,Position=positions[i],Scale=scales[i],Rotation=rotations[i],Weights=weights[i]==null?null:(float[])weights[i].Clone()});
    }
   } finally {
    // The finally block restores every node's live state even if sampling throws, so capturing
    // never leaves the model posed at the base sample.
    for(int i=0;i<count;i++){ Transform n=model.Nodes[i]; n.localPosition=positions[i]; n.localScale=scales[i]; n.localRotation=rotations[i]; if(skins[i]) for(int j=0;j<weights[i].Length;j++) skins[i].SetBlendShapeWeight(j,weights[i][j]); }
   }
   frame.Nodes=nodes.ToArray();
  }
  /// <summary>
  /// Both model-shape checks run before anything is changed, so a mismatched frame throws without
  /// leaving a half-applied pose. Nodes are then set from the clip and phase, and only the listed
  /// nodes are overwritten.
  /// </summary>
  internal void Apply(GuardianFrame f) {
   if(f.Visible.Length != positions.Length) throw new InvalidDataException("Guardian model versions differ");
   foreach(GuardianNodeFrame n in f.Nodes) if(n.Weights != null && (!skins[n.Index] || n.Weights.Length != weights[n.Index].Length)) throw new InvalidDataException("Guardian morph versions differ");
   model.Play(f.Clip,0); model.Seek(f.Phase);
   foreach(GuardianNodeFrame n in f.Nodes) {
    Transform t=model.Nodes[n.Index]; t.localPosition=n.Position; t.localRotation=n.Rotation; t.localScale=n.Scale;
    if(n.Weights != null) for(int j=0;j<n.Weights.Length;j++) skins[n.Index].SetBlendShapeWeight(j,n.Weights[j]);
   }
   for(int i=0;i<positions.Length;i++) if(renderers[i]) renderers[i].enabled=f.Visible[i];
  }
 }
 public static class GuardianHurtboxes {
  /// <summary>
  /// The hurtbox is a child placed in bone-local space, so its center is relative to the bone. The
  /// kinematic, gravity-free body lets the non-trigger sphere follow the bone without being moved
  /// by physics. Collisions between it and the owner's own movement colliders are disabled.
  /// </summary>
  public static Hitbox Create(Transform bone, Character owner, Vector3 center, float radius, int layer) {
   GameObject go = new GameObject("Guardian hurtbox " + bone.name); go.layer = layer;
   go.transform.SetParent(bone, false);
   SphereCollider collider = go.AddComponent<SphereCollider>(); collider.center=center; collider.radius=radius; collider.isTrigger=false;
   Rigidbody body=go.AddComponent<Rigidbody>(); body.isKinematic=true; body.useGravity=false;
   Hitbox hitbox=go.AddComponent<Hitbox>(); hitbox.OwnerChar=owner; hitbox.Melee=true; hitbox.Ranged=true; hitbox.BlockBox=false;
   if(owner) {
    if(owner.CharacterController) Physics.IgnoreCollision(collider,owner.CharacterController,true);
    if(owner.CharMoveBlockCollider) Physics.IgnoreCollision(collider,owner.CharMoveBlockCollider,true);
   }
   return hitbox;
  }
 }
 internal static class GuardianLootRules {
  internal const int Version = 1;
  internal const int CoreID = 9024780;
  internal const string CoreName = "Leyline Core Shard";
  internal const string CoreDescription = "A fractured heart of crystallized mana, torn from the Leyline Guardian's chest. Violet energy still courses through its weathered stone shell, stirring runes that should have fallen silent.";
  /// <summary>
  /// IDs and Quantities are parallel arrays, where Quantities[i] is both the full amount and the
  /// largest accepted count for IDs[i].
  /// </summary>
  internal static readonly int[] IDs = new int[]{ 6400130,6200130,6600040,6400070,CoreID };
  internal static readonly int[] Quantities = new int[]{ 10,3,6,2,2 };
  /// <summary>
  /// Reads a non-public static field of ResourcesPrefabManager by reflection on every access.
  /// </summary>
  internal static Dictionary<string,Item> Prefabs { get { return (Dictionary<string,Item>)HarmonyLib.AccessTools.Field(typeof(ResourcesPrefabManager),"ITEM_PREFABS").GetValue(null); } }
  internal static bool Valid(int version,int[] counts){
   // Version 0 means no snapshot exists, and it is accepted only with null or empty counts. For
   // example, version 1 with counts {10,3,6,2,3} fails because 3 exceeds the limit of 2 for the
   // last id.
   if(version==0) return counts==null || counts.Length==0;
   if(version!=Version || counts==null || counts.Length!=IDs.Length) return false;
   for(int i=0;i<counts.Length;i++) if(counts[i]<0 || counts[i]>Quantities[i]) return false;
   return true;
  }
  /// <summary>
  /// The result is cloned so that callers never share the static Quantities array or the caller's
  /// snapshot.
  /// </summary>
  internal static int[] Initial(int version,int[] counts){ if(!Valid(version,counts)) throw new InvalidDataException("Invalid Guardian loot snapshot"); return (int[])(version==0?Quantities:counts).Clone(); }
  internal static int[] Count(ItemContainer pouch){
   int[] counts=new int[IDs.Length];
   foreach(Item item in pouch.GetContainedItems()) {
    // Items being destroyed, or not parented directly to the pouch, are left out of the count.
    if(!item || item.DestroyWanted || item.IsPendingDestroy || item.transform.parent != pouch.transform) continue;
    // A stackable item adds its RemainingAmount, and any other item adds 1.
    for(int i=0;i<IDs.Length;i++) if(item.ItemID==IDs[i]) counts[i]+= item.IsStackable?item.RemainingAmount:1;
   }
   return counts;
  }
  internal static bool Equal(int[] a,int[] b){ if(a==null || b==null || a.Length!=b.Length) return false; for(int i=0;i<a.Length;i++) if(a[i]!=b[i]) return false; return true; }
 }
 internal sealed class GuardianLootInventory {
  /// <summary>
  /// The counts the pouch must reach, fixed at construction from a snapshot or the full table.
  /// </summary>
  readonly int[] intended;
  readonly List<Item> created=new List<Item>();
  bool generated, settled, failed; float elapsed;
  internal GuardianLootInventory(int version,int[] counts){ intended=GuardianLootRules.Initial(version,counts); }
  internal bool Ready { get { return settled; } }
  /// <summary>
  /// Until settled, this reports the intended counts rather than whatever partial contents the
  /// pouch holds.
  /// </summary>
  internal int[] Snapshot(ItemContainer pouch){ return settled ? GuardianLootRules.Count(pouch) : (int[])intended.Clone(); }
  internal bool Confirm(ItemContainer pouch){
   if(settled) return true;
   if(!GuardianLootRules.Equal(intended,GuardianLootRules.Count(pouch))) return false;
   // Clears the tracked items once the pouch matches and flags the game save as needed.
   settled=true; created.Clear(); if(SaveManager.Instance!=null) SaveManager.Instance.SetSaveRequired(); return true;
  }
  internal bool Tick(ItemContainer pouch,float dt){
   if(settled || failed) return settled;
   // With nothing to generate, this only confirms that the pouch holds none of the listed ids.
   if(!generated && GuardianLootRules.Equal(intended,new int[intended.Length])) return Confirm(pouch);
   if(!generated){
    if(!ItemManager.Instance || ResourcesPrefabManager.Instance==null || !Plugin.Instance.CoreReady) return false;
    foreach(int id in GuardianLootRules.IDs) if(!ResourcesPrefabManager.Instance.GetItemPrefab(id)) return false;
    // Marked generated before creating anything, so an exception partway through never causes a
    // second batch on a later Tick.
    generated=true;
    try {
     for(int type=0;type<intended.Length;type++) {
      int left=intended[type];
      while(left>0) {
       Item item=ItemManager.Instance.GenerateItemNetwork(GuardianLootRules.IDs[type]);
       if(!item) throw new InvalidOperationException("Could not create Guardian loot item "+GuardianLootRules.IDs[type]);
       created.Add(item); item.ForceNonSavable=false; item.InitCachedInfos();
       // Stacks are capped at MaxStackAmount, with a floor of 1 so that a zero cap cannot loop
       // forever. For example, 10 items with a cap of 4 become stacks of 4, 4 and 2.
       int value=item.IsStackable?Math.Min(left,Math.Max(1,item.MaxStackAmount)):1;
       if(item.IsStackable) item.RemainingAmount=value;
       item.ChangeParent(pouch.transform); left-=value;
      }
     }
    } catch(Exception ex) { failed=true; Plugin.Instance.Failure(ex); return false; }
   }
   // The time is counted only after generation. If the pouch still does not match after 20
   // seconds, the inventory fails, and every later Tick returns false without trying again.
   elapsed+=dt; if(Confirm(pouch)) return true; if(elapsed>20f) failed=true; return false;
  }
 }
}
