/*
 * Adds the skeleton and weight commands, weight painting, IK dragging and the print-bed overlay to
 * the viewport. The Rig* commands read the selection (Multi first, then Selected) and report
 * failed preconditions with Say. The editing commands call Start() before they change Scene
 * through RigTools, then re-skin and notify. Painting runs WeightDown, then repeated WeightApply
 * dabs, then WeightEnd, and these share SelBone, the cached normals in wNormals and the drag
 * flags. IkBegin snapshots pose rotations, and each IkMove restores that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public partial class Viewport3D : Control
{
	/// <summary>
	/// Camera basis and scale are set once per frame; Project returns false for points in front of the
	/// near plane.
	/// </summary>
	public sealed class FastProj { public V3 Cam,R,U,F; public double Near,Scale,W2,H2,Dist; public bool Ortho;
		// i numeri si preparano una volta sola, poi si usano per ogni punto
		public bool Project(V3 w,out float x,out float y,out double z)
		{ var ww=w-Cam; z=ww.Dot(F); if(z<Near){ x=y=0; return false; }
			// Perspective divides by depth z, so far points shrink, while orthographic divides by
			// the fixed Dist. Example: Scale 500 at z 10 gives s = 50.
			double s=Scale/(Ortho?Dist:z);
			// Screen Y grows downward, so the up component is subtracted from the centre H2.
			x=(float)(W2+ww.Dot(R)*s); y=(float)(H2-ww.Dot(U)*s); return true; } }
	// ---- rigging (ossa / pesi / pose) -------------------------------------
	private V3 ObjectsCenterBottom(out double height, out V3 center)
	{
		// Measures the multi-selection if there is one, else the selected object, else every scene
		// object.
		var objs = Multi.Count>0 ? Multi.ToList() : (Selected!=null ? new List<SceneObject>{Selected} : Scene.Objects.ToList());
		var mn=new V3(1e18,1e18,1e18); var mx=new V3(-1e18,-1e18,-1e18); bool any=false;
		foreach(var o in objs){ var xf=Meshes.MakeXf(o); var m=Meshes.For(o);
			// Rigged objects' vertices are used as stored, and all others go through the object
			// transform.
			foreach(var rv in m.V){ var v=Rig.IsRigged(o)?rv:xf.Apply(rv); any=true;
				mn=new V3(Math.Min(mn.X,v.X),Math.Min(mn.Y,v.Y),Math.Min(mn.Z,v.Z));
				mx=new V3(Math.Max(mx.X,v.X),Math.Max(mx.Y,v.Y),Math.Max(mx.Z,v.Z));} }
		// With no vertices at all the caller gets height 1 and the zero vector.
		if(!any){ height=1; center=default(V3); return default(V3); }
		// The result is the box's X/Z middle at its lowest Y. Height is clamped so a flat mesh
		// never gives zero. Example: Y from 0.2 to 1.8 gives height 1.6 and centre Y 0.2.
		height=Math.Max(1e-6,mx.Y-mn.Y); center=new V3((mn.X+mx.X)/2,mn.Y,(mn.Z+mx.Z)/2); return center; }
	public void RigAddBone()
	{ if(!NeedRig()) return; Start(); int bi;
		// With a valid selected bone the new bone is extruded from it. Otherwise a root bone
		// (parent -1) goes half the height above the bottom centre, so bottom 0.2 and height 1.6
		// put it at Y 1.0.
		if(SelBone>=0 && SelBone<Scene.Bones.Count) bi=RigTools.Extrude(Scene,SelBone);
		else { double h; V3 c=ObjectsCenterBottom(out h,out _); bi=RigTools.AddBone(Scene,-1,"Osso "+(Scene.Bones.Count+1),c+new V3(0,h*0.5,0)); }
		SelectBone(bi); BonesNotify(); Changed(); Say("Osso aggiunto: «"+Scene.Bones[bi].Name+"». Con «Scheletro» (modalità base) lo sposti dove serve."); }
	public void RigDeleteBone()
	{ if(!NeedRig()||SelBone<0){ Say("Elimina osso: scegline prima uno."); return; } Start(); string nm=Scene.Bones[SelBone].Name; RigTools.DeleteBone(Scene,SelBone); SelBone=-1;
		Rig.Skin(Scene); BonesNotify(); Changed(); Say("Osso «"+nm+"» eliminato (i figli passano al padre, i pesi al padre)"); }
	public void RigRenameBone(string name)
	{ if(!NeedRig()||SelBone<0||string.IsNullOrEmpty(name)) return; Start(); Scene.Bones[SelBone].Name=name; BonesNotify(); Changed(); }
	public void RigMirrorBone()
	{ if(!NeedRig()||SelBone<0){ Say("Specchia: scegli prima un osso (si copia con tutti i suoi figli)."); return; } Start();
		int n=RigTools.MirrorChain(Scene,SelBone); BonesNotify(); Changed(); Say("Specchiate "+n+" ossa rispetto al piano X = 0"); }
	public void RigHumanoid()
	{ if(!NeedRig()) return;
	  // A humanoid skeleton is only built into a scene with no bones.
	  if(Scene.Bones.Count>0){ Say("Scheletro umanoide: la scena ha già uno scheletro (eliminalo o usa un'altra scena)."); return; }
	  if(Scene.Objects.Count==0){ Say("Scheletro umanoide: serve almeno una figura da misurare."); return; }
	  // Sizing follows ObjectsCenterBottom's selection rule, so with a selection only the selected
	  // figures set the skeleton's size.
	  double h; V3 c=ObjectsCenterBottom(out h,out _); Start();
	  RigTools.Humanoid(Scene,new V3(c.X,0,c.Z),c.Y,h);
	  // If no bone is named "Pelvis", FindIndex yields -1 and SelectBone receives that.
	  int p=Scene.Bones.FindIndex(b=>b.Name=="Pelvis"); SelectBone(p); BonesNotify(); Changed();
	  Say("Scheletro umanoide creato su misura ("+Scene.Bones.Count+" ossa, posa a T, la figura deve guardare verso +Z). Sistema le ossa con «Scheletro», poi premi «Pesi automatici»."); }
	public void RigAutoWeights()
	{ if(!NeedRig()) return;
	  if(Scene.Bones.Count==0){ Say("Pesi automatici: crea prima uno scheletro."); return; }
	  // Unlike ObjectsCenterBottom, this never falls back to all scene objects.
	  var sel=Multi.Count>0? Multi.ToList() : (Selected!=null? new List<SceneObject>{Selected} : new List<SceneObject>());
	  if(sel.Count==0){ Say("Pesi automatici: scegli la figura (o le figure) da legare allo scheletro."); return; }
	  // Weights are computed only in the rest pose, and any active pose blocks the command.
	  if(Rig.HasPose(Scene)){ Say("Pesi automatici: azzera prima la posa («Azzera posa»)."); return; }
	  Start(); int pts=0; foreach(var o in sel) pts+=RigTools.AutoWeights(Scene,o,2);
	  Rig.Skin(Scene); Changed(); BonesNotify();
	  Say("Pesi calcolati su "+sel.Count+(sel.Count==1?" oggetto":" oggetti")+" ("+pts+" punti): prova a ruotare le ossa, poi sistema con «Dipingi pesi»"); }
	public void RigWeightsFromBody()
	{ if(!NeedRig()||Selected==null||!Rig.IsRigged(Selected)){ Say("Pesi dal corpo: scegli i vestiti e per ultimo il corpo (con scheletro e pesi)."); return; }
	  // The body is Selected and must be rigged. The clothes are the other multi-selected objects
	  // that are not yet rigged.
	  var clothes=Multi.Where(o=>!ReferenceEquals(o,Selected)&&!Rig.IsRigged(o)).ToList();
	  if(clothes.Count==0){ Say("Pesi dal corpo: scegli anche i vestiti (Maiusc+clic) prima del corpo."); return; }
	  if(Rig.HasPose(Scene)){ Say("Azzera prima la posa."); return; }
	  Start(); int pts=0; foreach(var c in clothes) pts+=RigTools.TransferWeights(Selected,c);
	  Rig.Skin(Scene); Changed(); BonesNotify(); Say(clothes.Count+" oggetti legati al corpo ("+pts+" punti): ora seguono lo scheletro"); }
	public void RigAttachRigid()
	{ if(!NeedRig()||Scene.Bones.Count==0){ Say("Associa: serve uno scheletro."); return; }
	  // tutte le figure senza scheletro selezionate; se nessuna, quella attiva
	  var objs = Multi.Count>0 ? Multi.Where(o=>!Rig.IsRigged(o)).ToList() : new List<SceneObject>();
	  // If the multi-selection holds no unrigged object, the active object is used when it is
	  // unrigged.
	  if(objs.Count==0 && Selected!=null && !Rig.IsRigged(Selected)) objs.Add(Selected);
	  if(objs.Count==0){ Say("Associa: scegli gli oggetti da legare a un osso (senza scheletro)."); return; }
	  if(Rig.HasPose(Scene)){ Say("Azzera prima la posa."); return; }
	  Start(); var done=new List<string>();
	  // A negative index from AttachRigid means nothing was bound, and that object is left out of
	  // the report.
	  foreach(var o in objs){ int bi=RigTools.AttachRigid(Scene,o); if(bi>=0) done.Add(o.Name+" → "+Scene.Bones[bi].Name); }
	  Rig.Skin(Scene); Changed(); BonesNotify();
	  // At most four bindings are listed, followed by an ellipsis when there are more.
	  Say("Legati rigidamente: "+string.Join(", ",done.Take(4).ToArray())+(done.Count>4?"…":"")); }
	public void RigSmoothWeights()
	{ if(!NeedRig()||Selected==null||!Rig.IsRigged(Selected)){ Say("Liscia pesi: scegli una figura con scheletro."); return; }
	  // The guard checks only Selected, so each looped object is checked again and unrigged ones
	  // are skipped.
	  Start(); foreach(var o in (Multi.Count>0?Multi.ToList():new List<SceneObject>{Selected})) if(Rig.IsRigged(o)) RigTools.SmoothWeights(o,null,2,0.5);
	  Rig.Skin(Scene); Changed(); Say("Pesi lisciati"); }
	/// <summary>
	/// Unlike the other commands, this one returns without a message when its guard fails.
	/// </summary>
	public void RigNormalizeWeights()
	{ if(!NeedRig()||Selected==null||!Rig.IsRigged(Selected)) return; Start(); foreach(var o in (Multi.Count>0?Multi.ToList():new List<SceneObject>{Selected})) if(Rig.IsRigged(o)) RigTools.Normalize(o); Rig.Skin(Scene); Changed(); Say("Pesi normalizzati (somma uno, massimo quattro ossa per punto)"); }
	public void SetWeightMode(bool on)
	{ WeightMode=on; Invalidate(); ToolsNotify(); if(on) Say(Selected!=null&&Rig.IsRigged(Selected)?"Pesi: scegli un osso (clic sul pallino) e dipingi sulla figura; Ctrl toglie peso. Rosso = peso pieno.":"Pesi: scegli prima una figura con scheletro e legala con «Pesi automatici»."); }
	public void SetIK(bool on)
	{ RigIK=on; ToolsNotify(); Say(on?"IK attiva: trascina il pallino di una mano o di un piede con «Sposta»: le "+IKLen+" ossa sopra lo seguono":"IK spenta"); }
	// pennello dei pesi, con l'osso attivo
	private void WeightDown(MouseEventArgs ev)
	{ int hit=PickBone(ev.Location); if(hit>=0){ SelectBone(hit); return; }
	  // A press on a bone handle has already selected it and returned. Painting needs a bone, a
	  // rigged object and the rest pose.
	  if(SelBone<0||Selected==null||!Rig.IsRigged(Selected)){ Say("Scegli un osso (pallino) e una figura con scheletro."); return; }
	  if(Rig.HasPose(Scene)){ Say("Per dipingere i pesi azzera prima la posa."); return; }
	  // Normals are computed once per stroke and reused by every dab. Capture keeps mouse events
	  // coming, and the first dab lands at the press point.
	  Start(); wNormals=EMesh.From(Selected).VertexNormals(); wPaint=true; rigDrag=true; rigMoved=true; Capture=true; WeightApply(ev.Location); }
	private void WeightApply(Point p)
	{ var o=Selected; if(o==null||!Rig.IsRigged(o)||SelBone<0||SelBone>=Scene.Bones.Count) return;
	  // MV packs x,y,z triples, so the vertex count is its length over three.
	  int n=o.MV.Length/3; var proj=MakeProj(); var xf=Meshes.MakeXf(o); var cam=CamPos();
	  V3 rt,u,f; Basis(out rt,out u,out f);
	  // The brush radius is in screen pixels and is squared to skip square roots. Holding Ctrl
	  // makes the dab subtract weight.
	  double r2=BrushRadius*BrushRadius; bool erase=CtrlDown(); bool any=false;
	  int parent = Scene.Bones[SelBone].Parent;
	  for(int v=0;v<n;v++)
	  { var w=xf.Apply(new V3(o.MV[v*3],o.MV[v*3+1],o.MV[v*3+2]));
	    float sx,sy; double z; if(!proj.Project(w,out sx,out sy,out z)) continue;
	    // Example: with BrushRadius 20, a vertex 10 px away gives d2 100 < 400 and is painted with
	    // Falloff(0.5). At 20 px or more it is skipped.
	    double d2=(sx-p.X)*(sx-p.X)+(sy-p.Y)*(sy-p.Y); if(d2>=r2) continue;
	    // Unless BrushBack is on, vertices whose normal faces away are skipped. The view direction
	    // is -f in orthographic mode and the vector to the camera in perspective.
	    if(!BrushBack && wNormals!=null && v<wNormals.Length)
	    { V3 toV = Ortho? f*-1 : (cam-w); if(wNormals[v].Dot(toV)<0) continue; }
	    double fall=Falloff(Math.Sqrt(d2)/BrushRadius);
	    // Each dab changes the weight by BrushStrength × falloff × 0.35, negated with Ctrl. The
	    // bone's parent index is passed along.
	    RigTools.AddWeight(o,v,SelBone,(erase?-1:1)*BrushStrength*fall*0.35,parent);
	    any=true; }
	  // Skinning and a synchronous repaint run only when a vertex changed, so the stroke shows
	  // while dragging.
	  if(any){ Rig.Skin(Scene); Invalidate(); Update(); } }
	private void WeightEnd()
	{ wPaint=false; rigDrag=false; Capture=false;
	  if(SceneChanged!=null) SceneChanged(this,EventArgs.Empty); Invalidate(); }
	public void SimWeight(int x1,int y1,int x2,int y2)
	{ if(Selected==null) return; wNormals=EMesh.From(Selected).VertexNormals(); Start();
	  // Seven dabs at i/6 of the segment with integer division: from x 0 to 100 they land at 0,
	  // 16, 33, 50, 66, 83 and 100.
	  int steps=6; for(int i=0;i<=steps;i++) WeightApply(new Point(x1+(x2-x1)*i/steps,y1+(y2-y1)*i/steps));
	  if(SceneChanged!=null) SceneChanged(this,EventArgs.Empty); }
	private void DrawWeights(Graphics g)
	{ var o=Selected; if(!WeightMode||SelBone<0||o==null||!Rig.IsRigged(o)) return;
	  int n=o.MV.Length/3; var proj=MakeProj(); var xf=Meshes.MakeXf(o);
	  for(int v=0;v<n;v++)
	  { double w=RigTools.WeightOf(o,v,SelBone); if(w<0.02) continue;
	    var q=xf.Apply(new V3(o.MV[v*3],o.MV[v*3+1],o.MV[v*3+2]));
	    float sx,sy; double z; if(!proj.Project(q,out sx,out sy,out z)) continue;
	    // Ramp: w 0 is blue (0,0,255), 0.25 grey (127,127,127), 0.5 yellow (255,255,0) and 1 red
	    // (255,0,0).
	    int red=(int)(255*Math.Min(1,w*2)), grn=(int)(255*(w<0.5? w*2 : (1-w)*2)), blu=(int)(255*Math.Max(0,1-w*2));
	    using(var b=new SolidBrush(Color.FromArgb(200,red,grn,blu))) g.FillRectangle(b,sx-2,sy-2,4,4); } }
	public double? WeightAt(int vertex)
	{ if(Selected==null||!Rig.IsRigged(Selected)||SelBone<0||vertex<0||vertex>=Selected.MV.Length/3) return null;
	  return RigTools.WeightOf(Selected,vertex,SelBone); }
	private void IkBegin()
	{ ikSnap = Scene.Bones.Select(b=>(double[])b.PoseR.Clone()).ToList(); }
	private void IkMove(V3 dw)
	{ if(ikSnap==null) return;
	  // Each move restores the drag-start pose and solves with the total offset dw, so steps never
	  // build on earlier results.
	  for(int i=0;i<Scene.Bones.Count && i<ikSnap.Count;i++) Scene.Bones[i].PoseR=(double[])ikSnap[i].Clone();
	  // The chain is at least one bone long even if IKLen is zero or negative.
	  RigTools.SolveIk(Scene,rigBone,Math.Max(1,IKLen),rigHeadW+dw); }
	// ---- piano di stampa: base della stampante + bordi di taglio ----------
	private void DrawPrintBed(Graphics g)
	{ if(Scene==null||Scene.Print==null||!Scene.Print.Show) return; PrintSettings ps=Scene.Print;
		// UnitMm converts millimetres to scene units and is floored to avoid dividing by zero.
		// Example: BedX 220 with UnitMm 10 gives hx 11. Bed depth maps to scene Z and bed height
		// to scene Y.
		double k=Math.Max(0.001,ps.UnitMm), hx=ps.BedX/k/2, hy=ps.BedY/k/2, hz=ps.BedZ/k;
		// base al livello del pavimento (Y=0): rettangolo, griglia, margine, fronte, bacino in 3D
		PointF p1,p2,p3,p4; double z;
		var w1=new V3(-hx,0,-hy);var w2=new V3(hx,0,-hy);var w3=new V3(hx,0,hy);var w4=new V3(-hx,0,hy);
		// If any bed corner fails to project, none of the bed is drawn.
		if(!Project(w1,out p1,out z)||!Project(w2,out p2,out z)||!Project(w3,out p3,out z)||!Project(w4,out p4,out z)) return;
		var bedC=Color.FromArgb(120,215,255);
		using(var fill=new SolidBrush(Color.FromArgb(34,bedC))) g.FillPolygon(fill,new[]{p1,p2,p3,p4});
		// Grid spacing in millimetres is 50 when either side exceeds 400 mm, otherwise 10.
		double step = (ps.BedX/10>40||ps.BedY/10>40)? 50 : 10;
		// Lines stop short of the far edge so they do not double the outline. gx/k turns
		// millimetres into scene units.
		using(var grid=new Pen(Color.FromArgb(26,bedC),1))
		{ for(double gx=step;gx<ps.BedX-0.01;gx+=step) { if(Project(new V3(-hx+gx/k,0,-hy),out var a,out z)&&Project(new V3(-hx+gx/k,0,hy),out var b,out z)) g.DrawLine(grid,a,b); }
		  for(double gy=step;gy<ps.BedY-0.01;gy+=step) { if(Project(new V3(-hx,0,-hy+gy/k),out var a,out z)&&Project(new V3(hx,0,-hy+gy/k),out var b,out z)) g.DrawLine(grid,a,b); } }
		using(var line=new Pen(Color.FromArgb(220,bedC),2)) g.DrawPolygon(line,new[]{p1,p2,p3,p4});
		double mg=ps.Margin/k;
		if(ps.Margin>0.01 && Project(new V3(-hx+mg,0,-hy+mg),out var q1,out z)&&Project(new V3(hx-mg,0,-hy+mg),out var q2,out z)&&Project(new V3(hx-mg,0,hy-mg),out var q3,out z)&&Project(new V3(-hx+mg,0,hy-mg),out var q4,out z))
		  using(var dash=new Pen(Color.FromArgb(110,bedC),1){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash}) g.DrawPolygon(dash,new[]{q1,q2,q3,q4});
		// bacino: il volume di stampa
		if(Project(new V3(-hx,hz,-hy),out var t1,out z)&&Project(new V3(hx,hz,-hy),out var t2,out z)&&Project(new V3(hx,hz,hy),out var t3,out z)&&Project(new V3(-hx,hz,hy),out var t4,out z))
		{ using(var top=new Pen(Color.FromArgb(95,bedC),1){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash})
		  { g.DrawPolygon(top,new[]{t1,t2,t3,t4}); g.DrawLine(top,p1,t1);g.DrawLine(top,p2,t2);g.DrawLine(top,p3,t3);g.DrawLine(top,p4,t4); } }
		// lato anteriore (Z positivo): più marcato
		using(var fwd=new Pen(Color.FromArgb(255,255,190,90),4)) g.DrawLine(fwd,p3,p4);
		using(var font=new Font("Segoe UI",9,FontStyle.Bold))
		{ using(var b=new SolidBrush(Color.FromArgb(235,bedC))) g.DrawString(ps.Printer+"  "+ps.BedX.ToString("0")+" x "+ps.BedY.ToString("0")+" x "+ps.BedZ.ToString("0")+" mm",font,b,Math.Min(p1.X,p4.X)+4,Math.Max(p3.Y,p4.Y)+6);
		  using(var fb=new SolidBrush(Color.FromArgb(255,255,190,90))) g.DrawString("DAVANTI",font,fb,(p3.X+p4.X)/2-22,Math.Max(p3.Y,p4.Y)-1+18);
		}
		// tranci di stampa: quelli in rosso sbordano, la stampante non li abbraccia
		if(PrintPieces!=null)
		{ using(var labf=new Font("Segoe UI",8.5f,FontStyle.Bold))
		  foreach(var pc in PrintPieces)
		  { var col = pc.Outside? Color.FromArgb(255,90,90) : Color.FromArgb(110,230,140);
		    // Each piece is drawn as its X–Z footprint on the floor, and it is skipped if any
		    // corner fails to project.
		    if(!Project(new V3(pc.Min.X,0,pc.Min.Z),out var a,out z)||!Project(new V3(pc.Max.X,0,pc.Min.Z),out var b,out z)
		      ||!Project(new V3(pc.Max.X,0,pc.Max.Z),out var c,out z)||!Project(new V3(pc.Min.X,0,pc.Max.Z),out var d,out z)) continue;
		    var poly=new[]{a,b,c,d};
		    using(var f=new SolidBrush(Color.FromArgb(40,col))) g.FillPolygon(f,poly);
		    using(var p=new Pen(Color.FromArgb(230,col),1.6f)) g.DrawPolygon(p,poly);
		    // Sizes are converted back to millimetres with k, in the order X width, Z depth, Y
		    // height.
		    string lab=pc.Name+"  "+((pc.Max.X-pc.Min.X)*k).ToString("0")+" x "+((pc.Max.Z-pc.Min.Z)*k).ToString("0")+" x "+((pc.Max.Y-pc.Min.Y)*k).ToString("0")+" mm";
		    using(var b2=new SolidBrush(col)) g.DrawString(lab,labf,b2,Math.Min(Math.Min(a.X,b.X),Math.Min(c.X,d.X)),Math.Max(Math.Max(a.Y,b.Y),Math.Max(c.Y,d.Y))+2);
		  }
		} }
	/// <summary>
	/// Passing null hides the pieces, since DrawPrintBed checks for null.
	/// </summary>
	public void SetPrintPieces(List<PrintPiece> pieces) { PrintPieces=pieces; Invalidate(); }
}
