/*
 * Flattens a worn arm or leg mesh into a 2D stamp layout and keeps stamps on limb gear up to date.
 * Build finds the limb's upper and lower bones in the neutral bind pose and builds a frame from
 * the limb axis, an outward direction and a forward direction. It projects every vertex into that
 * frame and keeps only triangles facing the outer side. LimbMarks wraps the stamp surfaces for one
 * equipment part and records itself in a static set, so a preview can hide other marks on that
 * part. LimbMonitor polls four limb parts every 0.25 s, reads mark data from the item or the
 * networked object, and rebuilds marks when their signature changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear
{
    internal static class LimbGeometry
    {
        // Projects an arm or leg to a bone-aligned plane using
        // skeleton-relative directions.
        internal static void Build(Renderer renderer,Mesh mesh,Vector3[] vertices,ref int[] triangles,VisEquipment eq,Placement part,
                                    out Vector2[] projected,out float width,out float height)
        {
            if(!ChestGeometry.TryNeutral(renderer,eq,out Matrix4x4 inverse,out Transform[] bones,out Vector3[] bind))throw new Exception("This armor has no compatible neutral skeleton.");
            // armIndex collects the upper bone and handIndex the lower bone. otherIndex is the
            // upper bone on the opposite side.
            bool isLeft=part==Placement.LeftArm||part==Placement.LeftLeg,isLeg=Placements.Leg(part);int armIndex=-1,handIndex=-1,otherIndex=-1;
            for(int i=0;i<bones.Length;i++){
                // Normalises names, so "Left_Upper Arm" becomes "leftupperarm". Null bones become
                // empty and match nothing.
                string bone=bones[i]?bones[i].name.ToLowerInvariant().Replace("_","").Replace(" ",""):"";
                bool side=isLeft?bone.Contains("left")||bone.EndsWith(".l"):bone.Contains("right")||bone.EndsWith(".r");
                bool otherSide=isLeft?bone.Contains("right")||bone.EndsWith(".r"):bone.Contains("left")||bone.EndsWith(".l");
                bool upper=isLeg?(bone.Contains("upleg")||bone.Contains("upperleg")||bone.Contains("thigh")):(bone.Contains("upperarm")||bone.EndsWith("leftarm")||bone.EndsWith("rightarm"));
                if(side){
                    bool lower=isLeg?(bone.Contains("calf")||bone.Contains("lowerleg")||bone.EndsWith("leftleg")||bone.EndsWith("rightleg")):(bone.Contains("forearm")||bone.Contains("lowerarm"));
                    // Upper is tested first, so a name matching both patterns counts as upper. A
                    // later match replaces an earlier one.
                    if(upper)armIndex=i;else if(lower)handIndex=i;
                } else if(otherSide&&upper)otherIndex=i;
            }
            if(armIndex<0||handIndex<0)throw new Exception("Cannot locate bones for "+Placements.Label(part)+" on this model.");
            // The axis points from the lower joint to the upper joint, and height is the bone
            // length in bind-pose units.
            Vector3 root=bind[handIndex],axis=(bind[armIndex]-root).normalized;height=Vector3.Distance(bind[armIndex],root);if(height<.02f)throw new Exception("Invalid limb proportions.");
            // Orient the projection around the limb's outer surface. For a
            // symmetric pair, subtracting the paired bone points away from the
            // body centre. The outer component is kept while removing its
            // component along the limb.
            if(otherIndex<0)throw new Exception("Cannot locate paired limb bone.");
            Vector3 outwardGuide=bind[armIndex]-bind[otherIndex];
            // Subtracts the part of the guide that lies along the limb, leaving a direction
            // perpendicular to the axis.
            Vector3 sideways=outwardGuide-axis*Vector3.Dot(outwardGuide,axis);
            // The fallback applies when the remainder is under 1% of the guide's length.
            if(sideways.sqrMagnitude<outwardGuide.sqrMagnitude*.0001f){
                // Aligned bones leave no usable sideways direction; fall back to world-up.
                Vector3 side=new Vector3(0,1,0);
                sideways=side-axis*Vector3.Dot(side,axis);
            }
            if(sideways.sqrMagnitude<1e-8f)throw new Exception("Cannot resolve outer limb surface.");
            sideways=sideways.normalized;
            // Setting width to height makes the layout square in limb units.
            Vector3 forward=Vector3.Cross(sideways,axis).normalized;width=height;
            projected=new Vector2[vertices.Length];Vector3[] body=new Vector3[vertices.Length];float[] sideDistance=new float[vertices.Length];
            // The lower joint lands at y 0.15 and the upper joint at 1.15, and the limb centre
            // sits at x 0.5. With height 0.4, a vertex 0.1 forward gets x 0.75.
            for(int i=0;i<vertices.Length;i++){body[i]=inverse.MultiplyPoint3x4(vertices[i]);Vector3 rel=body[i]-root;projected[i]=new Vector2(Vector3.Dot(rel,forward)/width+.5f,Vector3.Dot(rel,axis)/height+.15f);sideDistance[i]=Vector3.Dot(rel,sideways);}
            // Normals are moved into body space with the inverse-transpose of that matrix, the
            // correct transform for normals.
            List<int> front=new List<int>();Vector3[] normals=mesh.normals;Matrix4x4 inverseTransform=inverse.inverse.transpose;
            // Uses the summed mesh normals when there is one per vertex. Otherwise it takes the
            // face normal from the winding order.
            for(int i=0;i+2<triangles.Length;i+=3){int a=triangles[i],b=triangles[i+1],c=triangles[i+2];Vector3 n=(normals.Length==vertices.Length?inverseTransform.MultiplyVector(normals[a]+normals[b]+normals[c]):Vector3.Cross(body[b]-body[a],body[c]-body[a])).normalized;
                // Keeps faces whose normal lies within about 69.5° of the outward direction, since
                // cos⁻¹ 0.35 ≈ 69.5°.
                if(Vector3.Dot(n,sideways)<.35f)continue;
                // Keep triangles whose average outward distance lies near the
                // outer surface, rejecting the inner side of the limb.
                float sideAverage=(sideDistance[a]+sideDistance[b]+sideDistance[c])/3;
                // Keeps faces from 0.03 inside to 0.45 of the width outside the bone line.
                if(sideAverage<-.03f||sideAverage>width*.45f)continue;
                // Drops triangles for which ChestRegion.ClippedArea reports under 1e-6.
                if(ChestRegion.ClippedArea(projected[a].x,projected[a].y,projected[b].x,projected[b].y,projected[c].x,projected[c].y)<1e-6f)continue;
                front.Add(a);front.Add(b);front.Add(c);}
            // The caller's triangle array is replaced by the kept triangles only.
            if(front.Count==0)throw new Exception("No printable "+Placements.Label(part)+" surface on this armor.");triangles=front.ToArray();
        }
    }
    internal sealed class LimbMarks : IDisposable
    {
        /// <summary>
        /// Shared by all instances, so Capture can find other marks on the same equipment and part.
        /// Dispose is what removes an entry.
        /// </summary>
        private static readonly HashSet<LimbMarks> active=new HashSet<LimbMarks>();
        private readonly Dictionary<ChestStampSurface,bool> saved=new Dictionary<ChestStampSurface,bool>();
        private readonly List<ChestStampSurface> surfaces; private readonly VisEquipment equipment; private readonly Placement part; private readonly bool preview;
        /// <summary>
        /// An empty surface list counts as invalid.
        /// </summary>
        internal bool Valid{get{foreach(var s in surfaces)if(!s.Valid)return false;return surfaces.Count>0;}}
        internal LimbMarks(VisEquipment eq,Placement part,bool preview=false){equipment=eq;this.part=part;this.preview=preview;surfaces=ChestStampSurface.FindAll(eq,true,part);active.Add(this);}
        // A preview hides other marks on the same equipment part until restored.
        internal void Capture(){
            // Captures only for previews and only once, until Restore empties saved.
            if(!preview||saved.Count>0)return;
            foreach(var other in active)if(!ReferenceEquals(other,this)&&other.equipment==equipment&&other.part==part)foreach(var surface in other.surfaces){saved[surface]=surface.Visible;surface.Visible=false;}
        }
        /// <summary>
        /// A null mark hides every surface and reports success. Otherwise success needs at least
        /// one surface to paint.
        /// </summary>
        internal bool Apply(MarkData data){ bool painted=false;foreach(var s in surfaces){ if(data==null)s.Visible=false;else if(s.Apply(data))painted=true; } return data==null||painted; }
        internal void Restore()
        {
            if(!preview)return;
            // Own surfaces are hidden first, so the restored visibilities of the others are what
            // remains shown.
            foreach(var s in surfaces)s.Visible=false;
            foreach(var pair in saved)pair.Key.Visible=pair.Value;
            saved.Clear();
        }
        public void Dispose(){Restore();active.Remove(this);foreach(var s in surfaces)s.Dispose();surfaces.Clear();}
    }
    internal sealed class LimbMonitor:MonoBehaviour
    {
        private VisEquipment eq; private Player player; private ZNetView view;
        private readonly Dictionary<Placement,LimbMarks> marks=new Dictionary<Placement,LimbMarks>();
        private readonly Dictionary<Placement,string> signatures=new Dictionary<Placement,string>();
        private float next; private string lastError;
        private void Awake(){eq=GetComponent<VisEquipment>();player=GetComponent<Player>();view=GetComponent<ZNetView>();}
        private void LateUpdate()
        {
            // Polls on unscaled time every 0.25 s. An error pushes the next poll out to 3 s for
            // all parts.
            if(Time.unscaledTime<next)return;next=Time.unscaledTime+.25f;if(!eq)return;
            foreach(Placement part in new[]{Placement.LeftArm,Placement.RightArm,Placement.LeftLeg,Placement.RightLeg})
            {
                // An empty data string fails parsing below, which clears the part.
                try{int slot=Gear.PartHash(eq,part);string data="";
                    // On the owner or offline path, data is read only if the equipped item's
                    // prefab hash matches the worn slot, so stale item data isn't drawn.
                    if((!view||!view.IsValid()||view.IsOwner())&&player){ItemDrop.ItemData equipped=Gear.EquippedPart(player,part);if(equipped!=null&&equipped.m_dropPrefab&&equipped.m_dropPrefab.name.GetStableHashCode()==slot)data=Gear.ReadPart(equipped,part);}
                    else if(view&&view.IsValid()){ZDO z=view.GetZDO();string key="MYG."+part;if(z.GetInt(key+"Item",0)==slot&&slot!=0)data=z.GetString(key,"");}
                    if(!MarkData.TryParse(data,out MarkData mark)){Clear(part);continue;}
                    var body=Gear.Body.GetValue(eq) as SkinnedMeshRenderer;
                    // Joins the slot, the attachment signature and the body mesh id; a change in
                    // any of them forces a rebuild.
                    string signature=slot+":"+Gear.AttachmentSignature(Gear.PartAttachments(eq,part))+":"+(body&&body.sharedMesh?body.sharedMesh.GetInstanceID():0);
                    if(!marks.TryGetValue(part,out LimbMarks held)||!held.Valid||signatures[part]!=signature){Clear(part);held=new LimbMarks(eq,part);marks[part]=held;signatures[part]=signature;}
                    if(!held.Apply(mark))throw new Exception("No printable "+Placements.Label(part)+" area for this stamp.");
                }catch(Exception error){Clear(part);if(lastError!=error.Message){lastError=error.Message;Plugin.Warn("Limb stamp: "+error.Message);}next=Time.unscaledTime+3;}
            }
        }
        private void Clear(Placement part){if(marks.TryGetValue(part,out LimbMarks held))held.Dispose();marks.Remove(part);signatures.Remove(part);}
        private void Clear(){foreach(LimbMarks held in marks.Values)held.Dispose();marks.Clear();signatures.Clear();}private void OnDisable(){Clear();}private void OnDestroy(){Clear();}
    }
}
