/*
 * Shows an object's per-face UV coordinates as points and edges inside a square on a canvas, over
 * the object's texture when one decodes, and lets the user pick, drag, rotate, scale, mirror and
 * fit them. Reload takes the target object from the Viewport3D and builds an EMesh copy. Mouse
 * handlers and toolbar actions edit em.FUV in place, and Commit writes it back through view.SetUv
 * and then rebuilds em from the object. The selection is a set of face/corner keys that drawing,
 * dragging and transforms all read, and each Reload clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

public class UvForm : Form {
  static readonly bool Quiet=Environment.GetEnvironmentVariable("NICE_OFFSCREEN")=="1";
  protected override bool ShowWithoutActivation{get{return Quiet;}}
  /// <summary>
  /// In quiet mode the window is shown without activation and gets two extra extended window style
  /// bits.
  /// </summary>
  protected override CreateParams CreateParams{get{var p=base.CreateParams;if(Quiet)p.ExStyle|=0x08000000|0x80;return p;}}
  readonly Viewport3D view; readonly Func<SceneData> sceneF;
  SceneObject obj; EMesh em; Image tex;
  double zoom=1.0; double panX,panY;
  /// <summary>
  /// Keys are decoded with /1024 and %1024, so corner indices must stay below 1024 for a key to map
  /// back to the same face and corner.
  /// </summary>
  readonly HashSet<long> sel=new HashSet<long>(); // key = face*1024+corner
  bool dragging,marquee,panning;
  Point down,last,now;
  /// <summary>
  /// Snapshot taken when a drag starts: each mouse move sets positions as snapshot plus offset, so
  /// offsets never accumulate.
  /// </summary>
  double[][] startUv;
  readonly Panel canvas; readonly Label info;
  // 0-1 dello spazio UV nello spazio dello schermo
  float Side{get{return (float)(Math.Min(canvas.Width,canvas.Height)*0.86*zoom);}}
  /// <summary>
  /// Centres the square and then adds the pan offset; on a 500x400 canvas at zoom 1, Side is 344
  /// and Origin is (78,28).
  /// </summary>
  PointF Origin{get{float s=Side;return new PointF((canvas.Width-s)/2f+(float)panX,(canvas.Height-s)/2f+(float)panY);}}
  PointF ToScreen(double u,double v){var o=Origin;float s=Side;return new PointF(o.X+(float)u*s,o.Y+(float)v*s);}
  /// <summary>
  /// Exact inverse of ToScreen, so v grows downward like screen Y.
  /// </summary>
  void FromScreen(Point p,out double u,out double v){var o=Origin;float s=Side;u=(p.X-o.X)/s;v=(p.Y-o.Y)/s;}
  static long Key(int f,int c){return f*1024L+c;}

  public UvForm(Viewport3D v,Func<SceneData> sc){
    view=v; sceneF=sc;
    Text="Editor UV"; BackColor=Theme.Bg1;ForeColor=Theme.Text;Font=Theme.Font;StartPosition=FormStartPosition.Manual;Width=760;Height=640;MinimumSize=new Size(520,420);KeyPreview=true;
    var bar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,BackColor=Theme.Bg1,Padding=new Padding(4,3,4,0)};
    Func<string,string,int,Action,Button> addButton=(t,tip,w,a)=>{var b=new IconButton(t,tip,new ToolTip()){Width=w,Height=28,Margin=new Padding(2)};b.Font=Theme.Font;b.Click+=(s,e)=>a();bar.Controls.Add(b);return b;};
    addButton("Ruota 90°","Ruota i punti scelti di 90° attorno al loro centro",74,()=>Transform(0,90,1,1));
    addButton("Ruota -15°","Ruota di -15°",72,()=>Transform(0,-15,1,1));
    addButton("Ruota +15°","Ruota di +15°",72,()=>Transform(0,15,1,1));
    addButton("Ingrandisci","Ingrandisce del 10%",80,()=>Transform(0,0,1.10,1.10));
    addButton("Riduci","Riduce del 10%",56,()=>Transform(0,0,0.90,0.90));
    addButton("Specchia U","Specchia orizzontalmente",78,()=>Transform(0,0,-1,1));
    addButton("Specchia V","Specchia verticalmente",78,()=>Transform(0,0,1,-1));
    addButton("In 0-1","Porta i punti scelti (tutti se non c'e' scelta) dentro lo spazio 0-1 mantenendo le proporzioni",58,()=>FitToUnit());
    addButton("Tutto","Sceglie tutti i punti",50,()=>SelectAll());
    addButton("Ricarica","Rilegge le UV dell'oggetto",70,()=>Reload());
    info=new Label{AutoSize=true,ForeColor=Theme.Dim,Margin=new Padding(10,9,0,0),Text=""};bar.Controls.Add(info);
    canvas=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Bg0};
    // DoubleBuffered is protected on Panel, so it is set through reflection to keep repaints
    // during drags from flickering.
    typeof(Panel).GetProperty("DoubleBuffered",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(canvas,true,null);
    canvas.Paint+=(s,e)=>Draw(e.Graphics);
    canvas.MouseDown+=OnDown;canvas.MouseMove+=OnMove;canvas.MouseUp+=OnUp;
    // Each wheel notch multiplies or divides zoom by 1.15, clamped to the 0.2 to 40 range.
    canvas.MouseWheel+=(s,e)=>{zoom=Math.Max(0.2,Math.Min(40,zoom*(e.Delta>0?1.15:1/1.15)));canvas.Invalidate();};
    canvas.Resize+=(s,e)=>canvas.Invalidate();
    Controls.Add(canvas);Controls.Add(bar);
    view.UvChanged+=OnViewChanged;
    // Unsubscribing on close stops the viewport from reloading a closed form.
    FormClosed+=(s,e)=>view.UvChanged-=OnViewChanged;
    Reload();
  }
  /// <summary>
  /// Skipped during a drag, because a reload would replace em and clear the selection while the
  /// drag is still writing into them.
  /// </summary>
  void OnViewChanged(object s,EventArgs e){ if(!dragging) Reload(); }
  public void Reload(){
    obj=view.UvTarget; sel.Clear();
    // The previous texture is released before every reload, including when no object is chosen.
    if(tex!=null){tex.Dispose();tex=null;}
    if(obj==null){ em=null; info.Text="Scegli un oggetto"; canvas.Invalidate(); return; }
    em=EMesh.From(obj);
    if(em.FUV==null){ info.Text="L'oggetto non ha UV: usa uno srotolamento nella scheda UV."; canvas.Invalidate(); return; }
    // la trama mostrata e' quella dell'oggetto
    TexImg t=obj.TexId==null?null:sceneF().Textures.FirstOrDefault(q=>q.Id==obj.TexId);
    // Texture data is base64 image bytes; if decoding fails, the square is drawn plain instead.
    if(t!=null && t.Data!=null) try{ tex=Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(t.Data))); }catch{ tex=null; }
    info.Text=obj.Name+": "+em.F.Count+" facce";
    canvas.Invalidate();
  }
  void Draw(Graphics g){
    g.Clear(Theme.Bg0);
    if(em==null || em.FUV==null) return;
    g.SmoothingMode=SmoothingMode.AntiAlias;
    var o=Origin;float s=Side;
    // texture (velata, cosi' i punti si leggono)
    if(tex!=null){g.DrawImage(tex,o.X,o.Y,s,s);using(var sh=new SolidBrush(Color.FromArgb(70,0,0,0)))g.FillRectangle(sh,o.X,o.Y,s,s);}
    else { using(var b=new SolidBrush(Theme.Bg2))g.FillRectangle(b,o.X,o.Y,s,s); }
    using(var p=new Pen(Theme.Line,1.2f))g.DrawRectangle(p,o.X,o.Y,s,s);
    // Faces selected in the viewport get the selection pen, but a seam edge always uses the red
    // pen instead.
    var sf=view.UvSelectedFaces();
    var seams=view.SeamSet(obj);
    using(var edge=new Pen(Color.FromArgb(150,170,190,220),1))
    using(var se=new Pen(Theme.Sel,1.6f))
    using(var sm=new Pen(Color.FromArgb(220,235,70,70),2f)){
      for(int fi=0;fi<em.F.Count;fi++){
        int[] f=em.F[fi];double[] u=em.FUV[fi]; bool fs=sf.Contains(fi);
        for(int ci=0;ci<f.Length;ci++){
          // Wraps the last corner back to the first so each face outline closes.
          int cn=(ci+1)%f.Length;
          var pa=ToScreen(u[ci*2],u[ci*2+1]);var pb=ToScreen(u[cn*2],u[cn*2+1]);
          bool sem=seams.Contains(EMesh.EK(f[ci],f[cn]));
          g.DrawLine(sem?sm:(fs?se:edge),pa,pb);
        }
      }
    }
    // punti
    using(var bs=new SolidBrush(Theme.Sel)){
      using(var bd=new SolidBrush(Color.FromArgb(200,230,235,245))){
        for(int fi=0;fi<em.F.Count;fi++){ double[] u=em.FUV[fi]; int nc=u.Length/2;
          for(int ci=0;ci<nc;ci++){ var pt=ToScreen(u[ci*2],u[ci*2+1]); bool s2=sel.Contains(Key(fi,ci));
            // At 20000 faces or more this break skips every marker; it only leaves the inner loop,
            // so the outer loop still visits each face without drawing.
            if(em.F.Count>=20000) break;
            g.FillRectangle(s2?bs:bd,pt.X-(s2?3:1.5f),pt.Y-(s2?3:1.5f),s2?6:3,s2?6:3);
          }}}}
    // marquee
    if(marquee){using(var p=new Pen(Theme.Accent,1.4f){DashStyle=DashStyle.Dash})g.DrawRectangle(p,Math.Min(down.X,now.X),Math.Min(down.Y,now.Y),Math.Abs(now.X-down.X),Math.Abs(now.Y-down.Y));}
  }
  // un punto coincide se stesso vertice e stesse coordinate UV (bordo tagliato)
  void AddLinked(int fi,int ci){
    // Collects every corner, this one included, that uses the same vertex and lies within 1e-6 in
    // both U and V.
    int v=em.F[fi][ci];double x=em.FUV[fi][ci*2],y=em.FUV[fi][ci*2+1];
    for(int f2=0;f2<em.F.Count;f2++){var fc=em.F[f2];for(int c2=0;c2<fc.Length;c2++) if(fc[c2]==v && Math.Abs(em.FUV[f2][c2*2]-x)<1e-6 && Math.Abs(em.FUV[f2][c2*2+1]-y)<1e-6) sel.Add(Key(f2,c2));}
  }
  /// <summary>
  /// Hit test radius is 8 pixels, compared as a squared distance below 64.
  /// </summary>
  bool OverSelected(Point p){foreach(long k in sel){int f=(int)(k/1024),c=(int)(k%1024);var pt=ToScreen(em.FUV[f][c*2],em.FUV[f][c*2+1]);if((pt.X-p.X)*(pt.X-p.X)+(pt.Y-p.Y)*(pt.Y-p.Y)<64)return true;}return false;}

  void OnDown(object s,MouseEventArgs e){ if(em==null||em.FUV==null)return; canvas.Focus();
    down=now=last=e.Location;
    if(e.Button==MouseButtons.Right || e.Button==MouseButtons.Middle){ panning=true; return; }
    // Right or middle button pans; pressing near a selected point starts a drag from a full copy
    // of the UVs; anything else starts a marquee.
    if(OverSelected(e.Location)&&sel.Count>0){ dragging=true; startUv=em.FUV.Select(u=>(double[])u.Clone()).ToArray(); FromScreen(e.Location,out uvDown0,out uvDown1); }
    else marquee=true;
  }
  double uvDown0,uvDown1;
  void OnMove(object s,MouseEventArgs e){ now=e.Location;
    if(panning){panX+=e.X-last.X;panY+=e.Y-last.Y;last=e.Location;canvas.Invalidate();return;}
    // The offset is measured in UV units from the press point, so it stays correct at any zoom or
    // pan.
    if(dragging){double u,v;FromScreen(e.Location,out u,out v);double du=u-uvDown0,dv=v-uvDown1;
      foreach(long k in sel){int f=(int)(k/1024),c=(int)(k%1024);em.FUV[f][c*2]=startUv[f][c*2]+du;em.FUV[f][c*2+1]=startUv[f][c*2+1]+dv;}
      canvas.Invalidate();return;}
    if(marquee)canvas.Invalidate();
  }
  void OnUp(object s,MouseEventArgs e){
    if(panning){panning=false;return;}
    // Ending a drag writes the moved UVs back to the object.
    if(dragging){dragging=false;Commit();return;}
    if(marquee){ marquee=false;
      var rect=Rectangle.FromLTRB(Math.Min(down.X,now.X),Math.Min(down.Y,now.Y),Math.Max(down.X,now.X),Math.Max(down.Y,now.Y));
      // Holding Shift adds to the current selection instead of replacing it.
      if((ModifierKeys&Keys.Shift)!=Keys.Shift)sel.Clear();
      // A box smaller than 4 pixels each way counts as a click: the nearest point within 10 pixels
      // (best starts at 100 squared) is picked along with its linked corners.
      bool click = rect.Width<4&&rect.Height<4;
      double best=100;int bf=-1,bc=-1;
      for(int f=0;f<em.F.Count;f++){ double[]u=em.FUV[f]; for(int c=0;c<u.Length/2;c++){ var pt=ToScreen(u[c*2],u[c*2+1]);
        if(click){ double d=(pt.X-e.X)*(pt.X-e.X)+(pt.Y-e.Y)*(pt.Y-e.Y);if(d<best){best=d;bf=f;bc=c;}}
        else if(rect.Contains((int)pt.X,(int)pt.Y)) AddLinked(f,c);
      }}
      if(click&&bf>=0)AddLinked(bf,bc);
      info.Text=sel.Count+" punti scelti";canvas.Invalidate();
    }
  }
  /// <summary>
  /// After SetUv, em is rebuilt from the object, so later edits start from what the object actually
  /// holds.
  /// </summary>
  void Commit(){ view.SetUv(obj,em); em=EMesh.From(obj); canvas.Invalidate(); }
  void SelectAll(){ if(em==null)return; sel.Clear(); for(int f=0;f<em.F.Count;f++)for(int c=0;c<em.F[f].Length;c++) sel.Add(Key(f,c)); info.Text=sel.Count+" punti scelti"; canvas.Invalidate(); }
  /// <summary>
  /// An empty selection means every corner of every face.
  /// </summary>
  IEnumerable<long> Targets(){ if(sel.Count>0) return sel; var all=new List<long>(); for(int f=0;f<em.F.Count;f++)for(int c=0;c<em.F[f].Length;c++) all.Add(Key(f,c)); return all; }
  /// <summary>
  /// Scales around the mean of the target points and then rotates; for example, (1,0.5) around
  /// centre (0.5,0.5) turned 90° gives du=0.5, dv=0 and ends at (0.5,1). The first argument is not
  /// read.
  /// </summary>
  void Transform(int dummy,double deg,double sx,double sy){
    if(em==null||em.FUV==null)return;
    var keys=Targets().ToList();if(keys.Count==0)return;
    double cx=0,cy=0;foreach(long k in keys){int f=(int)(k/1024),c=(int)(k%1024);cx+=em.FUV[f][c*2];cy+=em.FUV[f][c*2+1];}cx/=keys.Count;cy/=keys.Count;
    double a=deg*Math.PI/180,cs=Math.Cos(a),sn=Math.Sin(a);
    foreach(long k in keys){int f=(int)(k/1024),c=(int)(k%1024);
      double du=(em.FUV[f][c*2]-cx)*sx, dv=(em.FUV[f][c*2+1]-cy)*sy;
      em.FUV[f][c*2]=cx+du*cs-dv*sn; em.FUV[f][c*2+1]=cy+du*sn+dv*cs;
    }
    Commit();
  }
  void FitToUnit(){
    if(em==null||em.FUV==null)return;
    var keys=Targets().ToList();
    double minU=1e18,minV=1e18,maxU=-1e18,maxV=-1e18;
    foreach(long k in keys){int f=(int)(k/1024),c=(int)(k%1024);minU=Math.Min(minU,em.FUV[f][c*2]);maxU=Math.Max(maxU,em.FUV[f][c*2]);minV=Math.Min(minV,em.FUV[f][c*2+1]);maxV=Math.Max(maxV,em.FUV[f][c*2+1]);}
    // Uses the larger extent so proportions are kept: U from 2 to 4 and V from 1 to 2 give sc=0.5,
    // so U maps to 0..1 and V to 0..0.5. The 1e-12 floor prevents division by zero when all points
    // coincide.
    double sc=1.0/Math.Max(1e-12,Math.Max(maxU-minU,maxV-minV));
    foreach(long k in keys){int f=(int)(k/1024),c=(int)(k%1024);em.FUV[f][c*2]=(em.FUV[f][c*2]-minU)*sc;em.FUV[f][c*2+1]=(em.FUV[f][c*2+1]-minV)*sc;}
    Commit();
  }
}
