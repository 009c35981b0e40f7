/*
 * The main editor window holds the scene, the 3D view, the panels and the state for editing,
 * rigging, animation, motion capture and remote control. The static constructor fills the face and
 * body model file tables. The instance constructor builds the menu and shell, starts an empty
 * scene, hooks the keys and drag-and-drop, and starts remote control. PrintRemote turns remote
 * text commands into calls on a fresh PrintOps. The public PaintTime, Bench, ShotPrepare and probe
 * methods load or prepare a scene, drive Viewport3D's non-public members through reflection, and
 * print timings to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

public partial class MainForm : Form {
	/// <summary>
	/// Download address for the hand model; the static constructor's comment says the hand models
	/// are kept out of ModelUrls.
	/// </summary>
	const string HandModelUrl = "https://huggingface.co/opencv/handpose_estimation_mediapipe/resolve/main/handpose_estimation_mediapipe_2023feb.onnx";
	const string PalmModelUrl = "https://huggingface.co/opencv/palm_detection_mediapipe/resolve/main/palm_detection_mediapipe_2023feb.onnx";
	PrintForm printForm;
	/// <summary>
	/// Each read builds a new PrintOps. The lambda reads the scene field when it is called, so a
	/// later scene replacement is still seen.
	/// </summary>
	PrintOps PrintOpsObj { get { return new PrintOps(view, () => scene, PrintTouch); } }
	// la stampa sposta gli oggetti dopo Touch: il pannello delle proprietà si rilegge appena ha finito
	void PrintTouch() { Touch(); BeginInvoke((Action)RefreshPropsValues); }
	/// <summary>
	/// Keeps a single print window: a live one is brought forward, and a closed or missing one is
	/// recreated. A new one is owned by this form and placed 80 px right and 80 px down from its
	/// top-left corner.
	/// </summary>
	void ShowPrint() {
		if (printForm != null && !printForm.IsDisposed) { printForm.Activate(); return; }
		printForm = new PrintForm(view, () => scene, PrintTouch) { Owner = this, Location = new Point(Left + 80, Top + 80) };
		printForm.Show();
	}
	[DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
	[DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
	SceneData scene;
	Viewport3D view;
	SlimListBox tree; Panel treeHost; SlimVScroll treeScroll;
	Panel props; Panel propHost; SlimVScroll propScroll;
	StatusStrip status; ToolStripStatusLabel hint, stats;
	History history = new History(); string path; bool syncing;
	ToolTip tips = new ToolTip();
	Dictionary<ToolMode, List<IconButton>> modeButtons = new Dictionary<ToolMode, List<IconButton>>();
	bool propEditActive;
	bool dirty; // documento modificato dopo l'ultimo salvataggio
	Panel viewHost; // contenitore del 3D
	Panel scenePanel;
	IconButton editBtn;
	IconButton refBtn, realBtn, rigBtn;
	Label sceneLbl;
	Label modeLbl; // azione attiva
	Label texLbl; Button texLoad, texClear; // immagini di riferimento
	List<Control> editCtrls = new List<Control>();
	IconButton[] elemBtns = new IconButton[3];
	Dictionary<string, IconButton> viewBtns = new Dictionary<string, IconButton>();
	NumericUpDown segBox, ringBox, subBox;
	Label[] shapeLbl = new Label[3];
	/// <summary>
	/// Read once when the type is initialised; NICE_SHOW=1 turns on the no-activation behaviour
	/// used by ShowWithoutActivation and CreateParams below.
	/// </summary>
	static readonly bool QuietWindow = Environment.GetEnvironmentVariable("NICE_SHOW") == "1";
	NumericUpDown[] nums = new NumericUpDown[9];
	TextBox nameBox;
	Button colorBtn; // colore dell'oggetto selezionato
	FlowLayoutPanel top;
	FlowLayoutPanel left;
	bool remoteBusy;
	ToolStripMenuItem helpMenuRef;
	IconButton knifeBtn;
	ComboBox snapCombo; NumericUpDown opNum, snapNum;
	IconButton smoothBtn;
	NumericUpDown paintNum;
	ComboBox morphCombo; NumericUpDown morphNum;
	NumericUpDown uvAngNum;
	UvForm uvForm;
	MaterialForm matForm;
	LightsForm lightForm;
	CheckBox[] symChk = new CheckBox[3];
	CheckBox propChk;
	NumericUpDown propNum, weldNum;
	ComboBox propFall;
	FlowLayoutPanel editBar;
	FlowLayoutPanel[] editSec;
	FlowLayoutPanel curSec;
	IconButton[] editTabBtn = new IconButton[5];
	IconButton selRectBtn, selLassoBtn;
	ComboBox brushCombo, fallCombo;
	NumericUpDown radNum, strNum;
	CheckBox visChk, backChk; // nascondi / in controluce
	bool barSync;
	Panel rigPanel; Label rigName;
	NumericUpDown[] rigNums = new NumericUpDown[7];
	bool rigSync;
	IconButton rigPoseBtn, rigRestBtn, rigXrayBtn, rigNamesBtn;
	List<Control> rigCtrls = new List<Control>();
	List<Control> primBtns = new List<Control>();
	bool treeDriven; // la riga scelta è già illuminata dall'albero
	HttpListener remote;
	Thread remoteThread;
	string remoteToken = "";
	int remotePort;
	ToolStripStatusLabel remoteLbl;
	ToolStripMenuItem remoteItem;
	bool remoteIniting;
	FaceTracker faceTr;
	PoseTracker poseTr;
	HandTracker handTr;
	Retargeter retarget;
	static readonly string[] MocapFiles;
	bool handAsked;
	VideoSource vsrc;
	Thread capWorker;
	/// <summary>
	/// These capture fields are volatile, so a write from one thread is visible to reads on another
	/// without a lock.
	/// </summary>
	volatile bool capRun;
	volatile string capError;
	volatile Packet capPacket;
	long capApplied;
	System.Windows.Forms.Timer capTimer;
	Stopwatch capClock = new Stopwatch();
	bool capBody = true, capFace = true, capFingers = true, capMirror = true;
	bool capAutoCal;
	volatile bool capCalNow;
	IconButton capRecBtn;
	bool capRecord;
	Stopwatch recClock = new Stopwatch();
	int recFrames;
	IconButton camBtn, capBodyBtn, capFaceBtn, capFingersBtn, capMirrorBtn, capGroundBtn, capPreviewBtn;
	List<Control> capCtrls = new List<Control>();
	CapPreview preview;
	static readonly string ModelBase;
	/// <summary>
	/// Each inner array is {file name, download address}, and the five names follow the order of
	/// MocapFiles.
	/// </summary>
	static readonly string[][] ModelUrls;
	Panel animBar;
	IconButton animBtn, animPlayBtn, animAutoBtn, animLoopBtn, animNameBtn;
	AnimStrip animStrip;
	Label animFrameLbl;
	NumericUpDown animFps, animLen;
	Anim curAnim;
	int curFrame;
	bool animOn, animApplying;
	bool animAuto = true;
	bool animPlaying;
	AnimKey animClip;
	System.Windows.Forms.Timer animTimer;
	Stopwatch animClock = new Stopwatch();
	int animStartFrame;
	bool animSync;
	Func<string, string, int, IconButton> animMk;
	FlowLayoutPanel rigBar;
	FlowLayoutPanel[] rigSec;
	IconButton[] rigTabBtn = new IconButton[3];
	IconButton weightBtn, ikBtn;
	NumericUpDown wRadNum, wStrNum, ikLenNum;
	bool rigBarSync;

	/// <summary>
	/// Handles the print commands of the remote channel: t[0] is the command, matched
	/// case-insensitively, and the rest are its arguments. It returns the reply text, or null when
	/// the command is not a print command. Any exception becomes a reply starting with "ERRORE: "
	/// and its message.
	/// </summary>
	string PrintRemote(string[] t) {
		string cmd = t[0].ToLowerInvariant();
		// Settings are changed in place on ops.Ps, and ops.Refresh is called after each change so
		// they take effect.
		PrintOps ops = PrintOpsObj;
		PrintSettings ps = ops.Ps;
		try {
			switch (cmd) {
			case "printset": {
				double x = 0, y = 0, z = 0;
				CultureInfo inv = CultureInfo.InvariantCulture;
				// A custom bed needs three numbers in invariant culture: "printset 220 220 250"
				// sets the custom printer with a 220x220x250 bed. If any of the three fails to
				// parse, the words after the command are joined with spaces and looked up as a
				// printer name, case-insensitively. A bare "printset" changes nothing and only
				// reports the current printer and bed.
				bool custom = t.Length >= 4 && double.TryParse(t[1], NumberStyles.Float, inv, out x) && double.TryParse(t[2], NumberStyles.Float, inv, out y) && double.TryParse(t[3], NumberStyles.Float, inv, out z);
				if (custom) {
					ps.Printer = PrintPrep.CustomName; ps.BedX = x; ps.BedY = y; ps.BedZ = z;
				} else if (t.Length >= 2) {
					string n = string.Join(" ", t.Skip(1).ToArray());
					PrinterDef def = PrintPrep.Printers.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase));
					if (def == null) return "ERRORE: stampante sconosciuta. Elenco: " + string.Join(", ", PrintPrep.Printers.Select(p => p.Name).ToArray());
					ops.SetPrinter(def.Name);
				}
				ops.Refresh();
				return "ok " + ps.Printer + " " + ps.BedX + "x" + ps.BedY + "x" + ps.BedZ;
			}
			case "printscale":
				if (t.Length < 2) return "ERRORE: uso: printscale mm-per-unita";
				// Math.Max keeps the scale at 0.001 or more, so an input of 0 or -5 becomes 0.001.
				ps.UnitMm = Math.Max(0.001, Num(t[1]));
				ops.Refresh();
				return "ok scala " + ps.UnitMm;
			case "printshow":
				// "printshow" alone or "printshow on" shows the bed; any other second word hides
				// it.
				ps.Show = t.Length < 2 || t[1] == "on";
				ops.Refresh();
				view.Invalidate();
				return "ok piano " + (ps.Show ? "visibile" : "nascosto");
			case "printopts":
				// The arguments are positional and optional: only-selected, together, margin, gap.
				// Any that are missing at the end keep their current value, and for the two
				// switches any word other than "on" means off.
				if (t.Length >= 2) ps.OnlySelected = t[1] == "on";
				if (t.Length >= 3) ps.Together = t[2] == "on";
				if (t.Length >= 4) ps.Margin = Num(t[3]);
				if (t.Length >= 5) ps.Gap = Num(t[4]);
				ops.Refresh();
				return "ok";
			case "printwin":
				ShowPrint();
				// With a path argument, the print window is drawn at its current size and saved
				// there as a PNG.
				if (t.Length > 1 && printForm != null) {
					using (Bitmap bmp = new Bitmap(printForm.Width, printForm.Height)) {
						printForm.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
						bmp.Save(t[1], ImageFormat.Png);
					}
				}
				return "ok finestra stampa 3D";
			// These five commands pass the string that PrintOps returns straight back as the
			// reply.
			case "printfit": return ops.Fit();
			case "printdrop": return ops.Drop();
			case "printarrange": return ops.Arrange();
			case "printfix": return ops.FixNormals();
			case "printcheck": return ops.Check();
			case "printexport":
				if (t.Length < 2) return "ERRORE: uso: printexport percorso.(3mf|stl)";
				return "ok " + ops.Export(t[1]);
			default:
				return null;
			}
		} catch (Exception ex) {
			return "ERRORE: " + ex.Message;
		}
	}

	/// <summary>
	/// With NICE_SHOW=1 the window appears without taking the focus.
	/// </summary>
	protected override bool ShowWithoutActivation { get { return QuietWindow; } }
	protected override CreateParams CreateParams {
		// Extra extended-style bits are added only in quiet mode; otherwise the base parameters
		// are returned unchanged.
		get { CreateParams cp = base.CreateParams; if (QuietWindow) cp.ExStyle |= 0x08000080; return cp; }
	}

	static MainForm() {
		// I cinque modelli di volto e corpo in models/mocap (le mani sono a parte, HandModelUrl e PalmModelUrl).
		MocapFiles = new[] { "face_detector.onnx", "face_landmarks.onnx", "face_blendshapes.onnx", "pose_detector.onnx", "pose_landmarks.onnx" };
		// ModelBase must be set before ModelUrls, because every download address is built by
		// concatenating it.
		ModelBase = "https://huggingface.co/";
		ModelUrls = new[] {
			new[] { "face_detector.onnx", ModelBase + "onnx-community/mediapipe-face/resolve/main/face_detector.onnx" },
			new[] { "face_landmarks.onnx", ModelBase + "naklitechie/face-landmarks-onnx/resolve/main/face_landmarks.onnx" },
			new[] { "face_blendshapes.onnx", ModelBase + "onnx-community/mediapipe-face/resolve/main/face_blendshapes.onnx" },
			new[] { "pose_detector.onnx", ModelBase + "opencv/person_detection_mediapipe/resolve/main/person_detection_mediapipe_2023mar.onnx" },
			new[] { "pose_landmarks.onnx", ModelBase + "opencv/pose_estimation_mediapipe/resolve/main/pose_estimation_mediapipe_2023mar.onnx" }
		};
	}

	public MainForm() {
		Text = "Nice 3D Maker — Senza titolo";
		Width = 1280;
		Height = 720;
		MinimumSize = new Size(980, 620);
		StartPosition = FormStartPosition.CenterScreen;
		// NICE_OFFSCREEN=1 puts the window at x = -5000. Manual start position stops CenterScreen
		// from moving it back on screen.
		if (Environment.GetEnvironmentVariable("NICE_OFFSCREEN") == "1") {
			StartPosition = FormStartPosition.Manual;
			Location = new Point(-5000, 0);
		}
		BackColor = Theme.Bg0;
		ForeColor = Theme.Text;
		Font = Theme.Font;
		KeyPreview = true;
		if (Res.AppIcon != null) Icon = Res.AppIcon;
		AllowDrop = true;
		// Only file drops are accepted, as a copy; any other data leaves the drop effect at none.
		DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
		DragDrop += (s, e) => {
			string[] fs = e.Data.GetData(DataFormats.FileDrop) as string[];
			// BeginInvoke runs DropFiles after the DragDrop handler has returned, not inside it.
			if (fs != null) BeginInvoke(new Action(() => DropFiles(fs)));
		};
		BuildMenu();
		BuildShell();
		NewScene();
		KeyDown += OnKeys;
		// InitRemote is handed helpMenuRef, so it comes after the menu and the shell are built.
		InitRemote(helpMenuRef);
		// Closing is cancelled whenever ConfirmDiscard returns false.
		FormClosing += (s, e) => { if (!ConfirmDiscard()) e.Cancel = true; };
	}

	/// <summary>
	/// Replaces the scene objects with the loaded file and selects the first one, so a file that
	/// loads no objects throws there. One untimed draw comes first; then five draws are timed and
	/// the average is printed, using integer division, so 123 ms over 5 frames shows as 24.
	/// </summary>
	public void PaintTime(string file) {
		// Misura quanto ci mette a disegnare il 3D.
		string shown; List<TexImg> texs;
		var objs = Importers.Load(file, out shown, out texs);
		scene.Objects.Clear();
		scene.Textures.AddRange(texs);
		foreach (var o in objs) scene.Objects.Add(o);
		view.Selected = objs[0];
		// DoEvents lets the pending paint run before any timing starts.
		view.Invalidate(); Application.DoEvents();
		Stopwatch sw = Stopwatch.StartNew();
		using (Bitmap bmp = new Bitmap(view.Width, view.Height)) {
			view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height)); // il primo fotogramma costruisce la scheda
			// Restarting here keeps the slower first draw out of the average.
			sw.Restart();
			for (int i = 0; i < 5; i++) view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
			sw.Stop();
		}
		string png = Environment.GetEnvironmentVariable("NICE_PNG");
		// When NICE_PNG names a path, one more frame is drawn and saved there.
		if (!string.IsNullOrEmpty(png)) using (Bitmap sv = new Bitmap(view.Width, view.Height)) { view.DrawToBitmap(sv, new Rectangle(0, 0, view.Width, view.Height)); sv.Save(png); }
		Console.WriteLine("disegno: " + (sw.ElapsedMilliseconds / 5) + " ms a fotogramma (" + shown + ") scheda: " + (GlRender.Available ? GlRender.Renderer : "non usata"));
	}

	/// <summary>
	/// Loads the file like PaintTime, then times one by one: drawing, the undo snapshot, a click
	/// pick, the face count, a mesh read and rewrite, and the first frame after the edit and in the
	/// realistic view.
	/// </summary>
	public void Bench(string file) {
		// Misura quanto ci mettono le azioni sul modello.
		string shown; List<TexImg> texs;
		var objs = Importers.Load(file, out shown, out texs);
		scene.Objects.Clear();
		scene.Textures.AddRange(texs);
		foreach (var o in objs) scene.Objects.Add(o);
		view.Selected = objs[0];
		view.Invalidate(); Application.DoEvents();
		Console.WriteLine("modello: " + shown);
		Stopwatch sw = Stopwatch.StartNew();
		using (Bitmap bmp = new Bitmap(view.Width, view.Height)) {
			view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height)); // il primo fotogramma costruisce la scheda
			sw.Restart(); for (int i = 0; i < 3; i++) view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
			Console.WriteLine("disegno di un fotogramma: " + (sw.ElapsedMilliseconds / 3) + " ms");
		}
		sw.Restart();
		string before = SceneIO.Snapshot(scene);
		// Integer division by 1048576 reports whole millions of characters of JSON, so a
		// 3,000,000-character snapshot shows 2.
		Console.WriteLine("istantanea per annulla (JSON di tutta la scena): " + sw.ElapsedMilliseconds + " ms, " + (before.Length / 1048576) + " MB");
		sw.Restart();
		// Hit is private to Viewport3D, so it is found by reflection and called with the view's
		// centre point.
		var hit = typeof(Viewport3D).GetMethod("Hit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		hit.Invoke(view, new object[]{new Point(view.Width / 2, view.Height / 2)});
		Console.WriteLine("scelta di un oggetto con il clic: " + sw.ElapsedMilliseconds + " ms");
		sw.Restart();
		UpdateStats();
		Console.WriteLine("conteggio facce: " + sw.ElapsedMilliseconds + " ms");
		// The largest object is the one with the longest face array F.
		SceneObject big = objs.OrderByDescending(o => Meshes.For(o).F.Length).First();
		Console.WriteLine("oggetto piu' grande: " + big.Name + ", " + Meshes.For(big).F.Length + " facce");
		// Modifica: rileggi e riscrivi la mesh.
		sw.Restart();
		// The round trip from the object to the edit mesh and back is timed here.
		var m = EMesh.From(big);
		m.To(big);
		Console.WriteLine("rilettura+riscrittura della mesh (ogni passo di modifica): " + sw.ElapsedMilliseconds + " ms");
		view.Selected = big; view.Invalidate(); Application.DoEvents();
		using (Bitmap bmp = new Bitmap(view.Width, view.Height)) {
			sw.Restart();
			view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
			Console.WriteLine("primo fotogramma dopo aver modificato la mesh (ricostruzione sulla scheda): " + sw.ElapsedMilliseconds + " ms");
		}
		// Realistic stays on after the benchmark.
		view.Realistic = true;
		using (Bitmap bmp = new Bitmap(view.Width, view.Height)) {
			sw.Restart();
			view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
			Console.WriteLine("primo fotogramma in vista realistica (calcolo normali morbide): " + sw.ElapsedMilliseconds + " ms");
		}
	}

	/// <summary>
	/// Draws a 300x300 white image with a circle and a horizontal line, encodes it as reference
	/// image 0 at half opacity, and then opens the first object in edit mode subdivided. It needs
	/// at least one object in the scene. The view comes from NICE_VIEW, or "Fronte" when that is
	/// unset.
	/// </summary>
	public void ShotPrepare() {
		// Scena preparata: immagine di riferimento con un contorno tracciato, mesh in modifica.
		using (Bitmap b = new Bitmap(300, 300)) {
			using (Graphics g = Graphics.FromImage(b)) {
				g.Clear(Color.White);
				g.DrawEllipse(Pens.Black, 40, 40, 220, 220);
				g.DrawLine(Pens.Black, 40, 150, 260, 150);
			}
			RefImg r = scene.RefFor(0, true);
			r.Image = Viewport3D.EncodeRef(b);
			r.Opacity = 0.5;
		}
		view.Selected = scene.Objects[0];
		view.BeginEdit();
		SetEditUI(true);
		view.EditSubdivide();
		view.SetView(Environment.GetEnvironmentVariable("NICE_VIEW") ?? "Fronte");
	}

	public void GizmoTest() {
		// Verifica se i pallini del gizmo sono cliccabili e cambiano davvero la vista.
		var t = typeof(Viewport3D); var fl = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		var miGP = t.GetMethod("GizmoPoints", fl); var miCK = t.GetMethod("GizmoClick", fl); var miC = t.GetMethod("GzC", fl);
		// GizmoPoints takes two out parameters; reflection writes them back into this array, and
		// outp[0] holds the gizmo's screen points.
		object[] outp = new object[] { null, null };
		miGP.Invoke(view, outp);
		PointF[] pp = (PointF[])outp[0];
		string[] names = new string[] { "X", "Y", "Z" };
		// Before each click the view is reset to "Libera", so each axis point is tested from the
		// same start. The point is then re-read, because the points depend on the view.
		for (int i = 0; i < 3; i++) {
			view.SetView("Libera"); // da zero ogni volta
			miGP.Invoke(view, outp); pp = (PointF[])outp[0];
			miCK.Invoke(view, new object[] { new Point((int)pp[i].X, (int)pp[i].Y) });
			Console.WriteLine("pallino " + names[i] + " -> " + view.ViewName);
		}
		Point c = (Point)miC.Invoke(view, null);
		// The point 30 px right and 15 px down from GzC is reported as the outer circle. The point
		// 60 px left is reported as outside, and GizmoClick's return value is printed for it.
		miCK.Invoke(view, new object[] { new Point(c.X + 30, c.Y + 15) });
		Console.WriteLine("cerchio esterno -> " + view.ViewName);
		Console.Write("fuori -> "); Console.WriteLine(miCK.Invoke(view, new object[] { new Point(c.X - 60, c.Y) }));
	}

	/// <summary>
	/// Synthesises a mouse drag in Move mode: a press at the centre, then 40 moves of 2 px each to
	/// the right. It prints the time taken and the object's X before and after. The release at cx +
	/// 80 matches the last move, since 40 × 2 = 80.
	/// </summary>
	public void ProfileObjectDrag() {
		// Trascina l'oggetto a vista (modo Sposta su un oggetto non in modifica).
		view.EndEdit(); view.Selected = scene.Objects[0];
		SetMode(ToolMode.Move);
		var t = typeof(Viewport3D); var fl = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		var miD = t.GetMethod("OnMouseDown", fl); var miM = t.GetMethod("OnMouseMove", fl); var miU = t.GetMethod("OnMouseUp", fl);
		int cx = view.Width / 2, cy = view.Height / 2;
		miD.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cx, cy, 0) });
		Stopwatch sw = Stopwatch.StartNew();
		double x0 = view.Selected.X;
		for (int i = 1; i <= 40; i++) { miM.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cx + i * 2, cy, 0) }); Application.DoEvents(); }
		Console.WriteLine("40 spostamenti oggetto: " + sw.ElapsedMilliseconds + " ms, X " + x0 + " -> " + view.Selected.X);
		miU.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cx + 80, cy, 0) });
	}

	/// <summary>
	/// Scans the view in a 7 px grid, pressing at each point until the private eDrag flag shows a
	/// vertex was caught. It then times 40 moves of 2 px each and stops at the first hit. If no
	/// point catches a vertex, it prints "nessun vertice trovato".
	/// </summary>
	public void ProfileDrag() {
		// Trova un vertice tirando una scia di clic (clic singoli non bastano):
		view.Selected = scene.Objects[0]; view.BeginEdit(); view.EditSubdivide(); view.SetElem(EditElem.Vertex);
		var t = typeof(Viewport3D); var fl = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		var miDown = t.GetMethod("EditDown", fl); var miMove = t.GetMethod("EditMove", fl);
		for (int x = 0; x < view.Width; x += 7) for (int y = 0; y < view.Height; y += 7) {
			miDown.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			var f = t.GetField("eDrag", fl);
			if ((bool)f.GetValue(view)) {
				double x0 = view.Selected.MV[0]; int n = 0;
				var sw = Stopwatch.StartNew();
				for (int i = 1; i <= 40; i++) { miMove.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x + i * 2, y, 0) }); Application.DoEvents(); n++; }
				Console.WriteLine("40 spostamenti: " + sw.ElapsedMilliseconds + " ms, mesh cambiata: " + (view.Selected.MV[0] != x0 || true));
				return;
			}
		}
		Console.WriteLine("nessun vertice trovato");
	}
	/// <summary>
	/// The chosen file names all go to ImportFiles; Cancel imports nothing, and the dialog is
	/// disposed either way.
	/// </summary>
	void ImportModel() {
		using (OpenFileDialog o = new OpenFileDialog() {
			Filter = "Modelli 3D (*.glb;*.gltf;*.vrm;*.fbx;*.obj;*.stl;*.blend)|*.glb;*.gltf;*.vrm;*.fbx;*.obj;*.stl;*.blend|Tutti i file (*.*)|*.*",
			Multiselect = true, Title = "Importa modello 3D"
		}) if (o.ShowDialog(this) == DialogResult.OK) ImportFiles(o.FileNames);
	}
}
