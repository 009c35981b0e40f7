// OpenGL viewport renderer — hardware rasterizer for the editor. Draws into an
// offscreen framebuffer (multisampled when the driver offers it) and reads the
// frame back into a Bitmap.
//
// The GDI Generic / Microsoft Basic software renderers are rejected at init —
// they are slower than a plain triangle rasterizer. Escape hatch:
// NICE_NOGL=1 disables the GPU view entirely.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public static class GlRender {
    // ── constants ──
    const uint SPECULAR = 0x1202, SHININESS = 0x1601, EMISSION = 0x1600, LIGHT2 = 0x4002;
    const uint TEX2D = 0x0DE1, TEX_MIN = 0x2801, TEX_MAG = 0x2800,
               TEX_WS = 0x2802, TEX_WT = 0x2803, LINEAR = 0x2601,
               LINEAR_MIP = 0x2703, REPEAT = 0x2901;
    const uint TEX_ENV = 0x2300, TEX_ENV_MODE = 0x2200, MODULATE = 0x2100;
    const uint ALPHA_TEST = 0x0BC0, GREATER = 0x0204;
    const uint DEPTH_TEST = 0x0B71, LIGHTING = 0x0B50, LIGHT0 = 0x4000, LIGHT1 = 0x4001,
               COLOR_MATERIAL = 0x0B57, NORMALIZE = 0x0BA1, POSITION = 0x1203,
               DIFFUSE = 0x1201, AMBIENT = 0x1200, LIGHT_MODEL_AMBIENT = 0x0B53,
               TWO_SIDE = 0x0B52, MODELVIEW = 0x1700, PROJECTION = 0x1701,
               TRIANGLES = 0x0004, LINE_LOOP = 0x0002, COMPILE = 0x1300,
               FRONT_AND_BACK = 0x0408, AMBIENT_AND_DIFFUSE = 0x1602,
               POLY_OFFSET_FILL = 0x8037, BLEND = 0x0BE2, SRC_ALPHA = 0x0302,
               ONE_MINUS_SRC_ALPHA = 0x0303, BGRA = 0x80E1, UBYTE = 0x1401,
               LEQUAL = 0x0203, LINE_SMOOTH = 0x0B20;
    const uint FRAMEBUFFER = 0x8D40, READ_FB = 0x8CA8, DRAW_FB = 0x8CA9, RENDERBUFFER = 0x8D41,
               COLOR_ATT0 = 0x8CE0, DEPTH_ATT = 0x8D00, DEPTH24 = 0x81A6, RGBA8 = 0x8058,
               FB_COMPLETE = 0x8CD5;
    const uint VERTEX_ARRAY = 0x8074, NORMAL_ARRAY = 0x8075, TEXCOORD_ARRAY = 0x8078,
               GLFLOAT = 0x1406, GLUINT = 0x1405;

    // ── availability ────────────────────────────────────────────────────────
    static bool tried, ok;
    /// <summary>
    /// Hidden window, its device context and the GL context, all created once by Init. Render makes
    /// the pair current again on every call, and Cleanup zeroes all three after a failed init.
    /// </summary>
    static IntPtr hwnd, hdc, hrc;
    /// <summary>
    /// Available checks this before anything else. Clearing it after a successful init makes
    /// Available report false, but the context and targets stay allocated.
    /// </summary>
    public static bool Enabled = true;   // false ⇒ GL view disabled
    /// <summary>
    /// Set as soon as the context is current, before the renderer check. A rejected renderer's name
    /// therefore stays here, because Cleanup does not clear it.
    /// </summary>
    public static string Renderer = "";  // GL_RENDERER string of the active context

    /// <summary>
    /// Lazy one-shot initialisation: tried is set before Init runs, so a failure or exception is
    /// never retried and every later call returns the cached ok.
    /// </summary>
    public static bool Available {
        get {
            if (!Enabled) return false;
            if (tried) return ok;
            tried = true;
            // Any exception from Init, including a failure to load one of the native libraries,
            // counts as unavailable, and the partial window and context are then torn down.
            try { ok = Init(); } catch { ok = false; }
            if (!ok) Cleanup();
            return ok;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateWindowEx(int ex, string cls, string name, uint style,
        int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr p);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr h);
    [DllImport("gdi32.dll")] static extern int ChoosePixelFormat(IntPtr dc, ref PFD pfd);
    [DllImport("gdi32.dll")] static extern bool SetPixelFormat(IntPtr dc, int fmt, ref PFD pfd);
    [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr dc);
    [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
    [DllImport("opengl32.dll")] static extern bool wglDeleteContext(IntPtr rc);
    /// <summary>
    /// With the default ANSI marshalling the name arrives as a narrow C string, which is what this
    /// entry point expects.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "wglGetProcAddress")]
    static extern IntPtr wglGetProcAddress(string name);
    [DllImport("opengl32.dll")] static extern void glClear(uint m);
    [DllImport("opengl32.dll")] static extern void glClearColor(float r, float g, float b, float a);
    [DllImport("opengl32.dll")] static extern void glViewport(int x, int y, int w, int h);
    [DllImport("opengl32.dll")] static extern void glEnable(uint c);
    [DllImport("opengl32.dll")] static extern void glDisable(uint c);
    [DllImport("opengl32.dll")] static extern void glMatrixMode(uint m);
    [DllImport("opengl32.dll")] static extern void glLoadIdentity();
    [DllImport("opengl32.dll")] static extern void glLoadMatrixd(double[] m);       // column-major
    [DllImport("opengl32.dll")] static extern void glFrustum(double l, double r, double b, double t, double n, double f);
    [DllImport("opengl32.dll")] static extern void glOrtho(double l, double r, double b, double t, double n, double f);
    [DllImport("opengl32.dll")] static extern void glLightfv(uint light, uint pname, float[] v);
    [DllImport("opengl32.dll")] static extern void glLightModelfv(uint pname, float[] v);
    [DllImport("opengl32.dll")] static extern void glLightModeli(uint pname, int v);
    [DllImport("opengl32.dll")] static extern void glColorMaterial(uint face, uint mode);
    [DllImport("opengl32.dll")] static extern void glPushMatrix();
    [DllImport("opengl32.dll")] static extern void glPopMatrix();
    [DllImport("opengl32.dll")] static extern void glTranslated(double x, double y, double z);
    [DllImport("opengl32.dll")] static extern void glRotated(double a, double x, double y, double z);
    [DllImport("opengl32.dll")] static extern void glScaled(double x, double y, double z);
    [DllImport("opengl32.dll")] static extern void glNewList(uint l, uint mode);
    [DllImport("opengl32.dll")] static extern void glEndList();
    [DllImport("opengl32.dll")] static extern void glCallList(uint l);
    [DllImport("opengl32.dll")] static extern uint glGenLists(int n);
    [DllImport("opengl32.dll")] static extern void glDeleteLists(uint l, int n);
    [DllImport("opengl32.dll")] static extern void glBegin(uint m);
    [DllImport("opengl32.dll")] static extern void glEnd();
    [DllImport("opengl32.dll")] static extern void glVertex3d(double x, double y, double z);
    [DllImport("opengl32.dll")] static extern void glNormal3d(double x, double y, double z);
    [DllImport("opengl32.dll")] static extern void glColor4ub(byte r, byte g, byte b, byte a);
    [DllImport("opengl32.dll")] static extern void glColor4f(float r, float g, float b, float a);
    [DllImport("opengl32.dll")] static extern void glLineWidth(float w);
    [DllImport("opengl32.dll")] static extern void glBlendFunc(uint s, uint d);
    [DllImport("opengl32.dll")] static extern void glPolygonOffset(float f, float u);
    [DllImport("opengl32.dll")] static extern void glDepthFunc(uint f);
    /// <summary>
    /// Writes w × h × 4 bytes for BGRA with unsigned bytes, so the caller must pin a buffer at
    /// least that large for the whole call.
    /// </summary>
    [DllImport("opengl32.dll")] static extern void glReadPixels(int x, int y, int w, int h, uint fmt, uint type, IntPtr data);
    [DllImport("opengl32.dll")] static extern IntPtr glGetString(uint n);
    [DllImport("opengl32.dll")] static extern uint glGetError();
    /// <summary>
    /// GLboolean as a byte: 0 stops depth writes and 1 restores them, while the depth test itself
    /// stays on.
    /// </summary>
    [DllImport("opengl32.dll")] static extern void glDepthMask(byte flag);

    [DllImport("opengl32.dll")] static extern void glMaterialfv(uint face, uint pname, float[] v);
    [DllImport("opengl32.dll")] static extern void glMateriali(uint face, uint pname, int v);

    [DllImport("opengl32.dll")] static extern void glGenTextures(int n, uint[] ids);
    [DllImport("opengl32.dll")] static extern void glDeleteTextures(int n, uint[] ids);
    [DllImport("opengl32.dll")] static extern void glBindTexture(uint target, uint id);
    [DllImport("opengl32.dll")] static extern void glTexImage2D(uint target, int level, int internalFmt,
        int w, int h, int border, uint fmt, uint type, IntPtr data);
    [DllImport("opengl32.dll")] static extern void glTexParameteri(uint target, uint pname, int v);
    [DllImport("opengl32.dll")] static extern void glTexCoord2d(double u, double v);
    [DllImport("opengl32.dll")] static extern void glTexEnvi(uint target, uint pname, int v);

    [DllImport("opengl32.dll")] static extern void glAlphaFunc(uint func, float r);

    [DllImport("opengl32.dll")] static extern void glEnableClientState(uint a);
    [DllImport("opengl32.dll")] static extern void glDisableClientState(uint a);
    [DllImport("opengl32.dll")] static extern void glVertexPointer(int size, uint type, int stride, IntPtr p);
    [DllImport("opengl32.dll")] static extern void glNormalPointer(uint type, int stride, IntPtr p);
    [DllImport("opengl32.dll")] static extern void glTexCoordPointer(int size, uint type, int stride, IntPtr p);
    /// <summary>
    /// Reads the index array and the enabled client arrays during the call, so every pointer handed
    /// to GL must stay pinned until it returns.
    /// </summary>
    [DllImport("opengl32.dll")] static extern void glDrawElements(uint mode, int count, uint type, IntPtr indices);

    // ID -> GL texture name. Deleted when the texture leaves the scene or is invalidated.
    static Dictionary<string, uint> glTex = new Dictionary<string, uint>();
    // Bitmap override: when present for an id, TexFor uploads it instead of
    // decoding the scene texture. Re-uploaded after InvalidateTexture.
    public static Dictionary<string, Bitmap> TexOverride = new Dictionary<string, Bitmap>();
    /// <summary>
    /// Ids queued by InvalidateTexture under this list's lock. The GL deletes happen only in
    /// FlushTex, which Render calls while its context is current.
    /// </summary>
    static List<string> texDirty = new List<string>();
    // Marks a texture for delete + re-upload on the next frame.
    public static void InvalidateTexture(string id) {
        // Duplicates are ignored, so each id is deleted at most once per flush.
        lock (texDirty) { if (!texDirty.Contains(id)) texDirty.Add(id); }
    }
    /// <summary>
    /// For each queued id, deletes the cached GL name and drops the entry, so the next TexFor call
    /// uploads again (from TexOverride if present). Cached failures (0) are dropped without a
    /// delete, so invalidation also retries a texture that failed to decode. Queued ids that were
    /// never cached are just discarded.
    /// </summary>
    static void FlushTex() {
        lock (texDirty) {
            foreach (string id in texDirty) {
                uint gid;
                if (glTex.TryGetValue(id, out gid)) {
                    if (gid != 0) glDeleteTextures(1, new uint[] { gid });
                    glTex.Remove(id);
                }
            }
            texDirty.Clear();
        }
    }

    // id -> GL texture name
    static uint TexFor(SceneData scene, string id) {
        // Returns the cached name on a hit; otherwise uploads once from the override or the
        // decoded scene image, caches the result and returns it.
        uint t;
        // A hit returns even a cached 0, so a texture that failed costs one attempt until
        // InvalidateTexture or PruneTex removes its entry.
        if (glTex.TryGetValue(id, out t)) return t;
        Bitmap ovr;
        bool overridden = TexOverride.TryGetValue(id, out ovr);
        TexImg ti = scene.TexById(id);
        // Returns without caching, so an id with no override and no image data is looked up again
        // on each call.
        if (!overridden && (ti == null || string.IsNullOrEmpty(ti.Data))) return 0;
        Bitmap bmp = null;
        try {
            bmp = overridden ? ovr : Viewport3D.DecodeRef(ti.Data);
            // Locking as Format32bppArgb converts any source format to 4 bytes per pixel, so the
            // stride is exactly Width × 4 and the upload's default row alignment of 4 matches it.
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                uint[] gen = new uint[1]; glGenTextures(1, gen);
                t = gen[0];
                glBindTexture(TEX2D, t);
                glTexParameteri(TEX2D, TEX_WS, (int)REPEAT);
                glTexParameteri(TEX2D, TEX_WT, (int)REPEAT);
                glTexParameteri(TEX2D, TEX_MAG, (int)LINEAR);
                // The mipmapped minification filter is chosen only when mipmaps can actually be
                // generated; otherwise a texture with just level 0 would be mipmap-incomplete.
                bool mip = (genMip != null);
                glTexParameteri(TEX2D, TEX_MIN,
                    mip ? (int)LINEAR_MIP : (int)LINEAR);
                // BGRA matches PixelFormat.Format32bppArgb's little-endian layout.
                glTexImage2D(TEX2D, 0, (int)RGBA8, bmp.Width, bmp.Height, 0,
                    BGRA, UBYTE, bd.Scan0);
                // Generated from level 0 right after the upload, while the new texture is still
                // bound.
                if (mip) genMip(TEX2D);
            } finally { bmp.UnlockBits(bd); }
        } catch { t = 0; } // undecodable source → untextured fallback, never crash
        finally { if (bmp != null && !overridden) bmp.Dispose(); } // override belongs to its owner — never dispose
        glTex[id] = t;     // cache failures so we don't retry every frame
        return t;
    }
    /// <summary>
    /// Drops cached textures whose id no longer resolves through scene.TexById, whether or not an
    /// override exists for it. Dead keys are gathered first because removing entries while
    /// enumerating a Dictionary throws.
    /// </summary>
    static void PruneTex(SceneData scene) {
        List<string> dead = null;
        foreach (KeyValuePair<string, uint> kv in glTex)
            if (scene.TexById(kv.Key) == null) { if (dead == null) dead = new List<string>(); dead.Add(kv.Key); }
        if (dead != null) {
            foreach (string k in dead) {
                if (glTex[k] != 0) glDeleteTextures(1, new uint[] { glTex[k] });
                glTex.Remove(k);
            }
        }
    }

    // Entry point via wglGetProcAddress; 0, 1, 2, 3 and -1 are failure values.
    static T Proc<T>(string name) where T : class {
        IntPtr p = wglGetProcAddress(name);
        return p == IntPtr.Zero || p == (IntPtr)1 || p == (IntPtr)2 || p == (IntPtr)3 || p == (IntPtr)(-1) ? null
            : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }

    /// <summary>
    /// Runs in a fixed order: hidden window, device context, pixel format, context, make current,
    /// renderer check, then entry-point lookup. Each step depends on the one before, and any
    /// failure returns false so that Available calls Cleanup.
    /// </summary>
    static bool Init() {
        // Only the exact value "1" disables the GPU path; any other value, or an unset variable,
        // continues.
        if (Environment.GetEnvironmentVariable("NICE_NOGL") == "1") return false;
        // A 16×16 popup with no visible style is never shown. It exists only to own a device
        // context, and all drawing goes to offscreen renderbuffers, so its size does not limit the
        // output.
        hwnd = CreateWindowEx(0, "Static", null, 0x80000000u /*WS_POPUP*/, 0, 0, 16, 16,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (hwnd == IntPtr.Zero) return false;
        // Kept for the life of the context, because Render passes it to wglMakeCurrent on every
        // frame.
        hdc = GetDC(hwnd);
        PFD pfd = new PFD();
        pfd.nSize = (ushort)Marshal.SizeOf(typeof(PFD));
        pfd.nVersion = 1;
        // NO PFD_GENERIC_ACCELERATED: the renderer string check right after
        // wglMakeCurrent is the actual capability gate.
        pfd.dwFlags = 0x00000004u /*DRAW_TO_WINDOW*/ | 0x00000020u /*SUPPORT_OPENGL*/;
        pfd.iPixelType = 0; // PFD_TYPE_RGBA
        pfd.cColorBits = 32;
        pfd.cDepthBits = 24;
        pfd.iLayerType = 0; // PFD_MAIN_PLANE
        // Returns the closest matching format index, or 0 when none is found; a window's pixel
        // format can be set only once.
        int fmt = ChoosePixelFormat(hdc, ref pfd);
        if (fmt == 0 || !SetPixelFormat(hdc, fmt, ref pfd)) return false;
        hrc = wglCreateContext(hdc);
        if (hrc == IntPtr.Zero || !wglMakeCurrent(hdc, hrc)) return false;
        // capability gate: reject the software renderers by name.
        IntPtr r = glGetString(0x1F01); // GL_RENDERER
        Renderer = r == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(r);
        // A name containing the first phrase is rejected. A name containing the second word is
        // rejected unless it also contains one of the two Direct3D markers. Every other renderer
        // name passes.
        if (Renderer.IndexOf("GDI Generic", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (Renderer.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0 &&
             Renderer.IndexOf("Direct3D", StringComparison.OrdinalIgnoreCase) < 0 &&
             Renderer.IndexOf("D3D12", StringComparison.OrdinalIgnoreCase) < 0))
            return false; // GDI Generic / Microsoft Basic — slower than a software rasterizer
        // Framebuffer, renderbuffer and status entry points are required by the final test.
        // Multisample storage and blit are optional (without them Targets takes the single-sample
        // path), and glGenerateMipmap is optional too (without it TexFor uses a plain linear
        // filter).
        genFb = Proc<D_Gen>("glGenFramebuffers");
        genRb = Proc<D_Gen>("glGenRenderbuffers");
        delFb = Proc<D_Del>("glDeleteFramebuffers");
        delRb = Proc<D_Del>("glDeleteRenderbuffers");
        bindFb = Proc<D_Bind>("glBindFramebuffer");
        bindRb = Proc<D_Bind>("glBindRenderbuffer");
        rbStorage = Proc<D_RbStorage>("glRenderbufferStorage");
        rbStorageMs = Proc<D_RbStorageMs>("glRenderbufferStorageMultisample");
        fbRb = Proc<D_FbRb>("glFramebufferRenderbuffer");
        check = Proc<D_Check>("glCheckFramebufferStatus");
        blit = Proc<D_Blit>("glBlitFramebuffer");
        genMip = Proc<D_Target>("glGenerateMipmap");
        return genFb != null && genRb != null && delFb != null && delRb != null
            && bindFb != null && bindRb != null && rbStorage != null && fbRb != null && check != null;
    }

    /// <summary>
    /// Releases the current context before deleting it, then destroys the window. The handles are
    /// zeroed after the attempt even if a native call throws, so none is reused.
    /// </summary>
    static void Cleanup() {
        try {
            if (hrc != IntPtr.Zero) { wglMakeCurrent(IntPtr.Zero, IntPtr.Zero); wglDeleteContext(hrc); }
            if (hwnd != IntPtr.Zero) DestroyWindow(hwnd);
        } catch { }
        hrc = IntPtr.Zero; hwnd = IntPtr.Zero; hdc = IntPtr.Zero;
    }

    // The FBO / renderbuffer / blit / mipmap entry points are not exported by
    // opengl32.dll, so they come in as delegates.
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_Gen(int n, out uint ids);
    /// <summary>
    /// D_Gen and D_Del pass a single uint by reference, so every caller must use a count of 1; a
    /// larger n would make GL write past that one slot.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_Del(int n, ref uint ids);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_Bind(uint target, uint id);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_RbStorage(uint target, uint fmt, int w, int h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_RbStorageMs(uint target, int samples, uint fmt, int w, int h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_FbRb(uint target, uint att, uint rbTarget, uint rb);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate uint D_Check(uint target);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_Blit(int sx0, int sy0, int sx1, int sy1, int dx0, int dy0, int dx1, int dy1, uint mask, uint filter);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void D_Target(uint target);
    /// <summary>
    /// Filled by Init; an entry point the driver does not export stays null. Whenever Available is
    /// true, the nine required delegates are non-null.
    /// </summary>
    static D_Gen genFb, genRb;
    static D_Del delFb, delRb;
    static D_Bind bindFb, bindRb;
    static D_RbStorage rbStorage;
    static D_RbStorageMs rbStorageMs;
    static D_FbRb fbRb;
    static D_Check check;
    static D_Blit blit;
    static D_Target genMip;

    /// <summary>
    /// Must match the native PIXELFORMATDESCRIPTOR field for field: 2+2+4 bytes, then 20 one-byte
    /// fields, then three uints, 40 bytes in total. nSize is taken from Marshal.SizeOf, so a
    /// reordered or resized field would corrupt the format request.
    /// </summary>
    struct PFD {
        public ushort nSize;
        public ushort nVersion;
        public uint dwFlags;
        public byte iPixelType;
        public byte cColorBits;
        public byte cRedBits;
        public byte cRedShift;
        public byte cGreenBits;
        public byte cGreenShift;
        public byte cBlueBits;
        public byte cBlueShift;
        public byte cAlphaBits;
        public byte cAlphaShift;
        public byte cAccumBits;
        public byte cAccumRedBits;
        public byte cAccumGreenBits;
        public byte cAccumBlueBits;
        public byte cAccumAlphaBits;
        public byte cDepthBits;
        public byte cStencilBits;
        public byte cAuxBuffers;
        public byte iLayerType;
        public byte bReserved;
        public uint dwLayerMask;
        public uint dwVisibleMask;
        public uint dwDamageMask;
    }

    // ── offscreen targets: multisampled draw FBO resolved into a plain FBO,
    //    or a single plain FBO with its own depth when MSAA is unavailable ──
    static int fw, fh;
    /// <summary>
    /// rbDep holds the depth buffer on both paths. It is multisampled on the first path and plain
    /// on the fallback.
    /// </summary>
    static uint fboMs, fboRes, rbColMs, rbDep, rbColRes;
    /// <summary>
    /// True only when both the multisampled FBO and the resolve FBO are complete. Render then draws
    /// into fboMs and blits to fboRes; otherwise it draws straight into fboRes. Either way fboRes
    /// is the readback source.
    /// </summary>
    static bool useMs;

    /// <summary>
    /// Unbinds the framebuffer before deleting the draw FBO. Every deleted name is zeroed, so
    /// calling this again is harmless and the fboRes != 0 test in Targets sees no targets; fw and
    /// fh are left as they are.
    /// </summary>
    static void FreeTargets() {
        if (fboMs != 0) { bindFb(FRAMEBUFFER, 0); delFb(1, ref fboMs); fboMs = 0; }
        if (fboRes != 0) { delFb(1, ref fboRes); fboRes = 0; }
        if (rbColMs != 0) { delRb(1, ref rbColMs); rbColMs = 0; }
        if (rbDep != 0) { delRb(1, ref rbDep); rbDep = 0; }
        if (rbColRes != 0) { delRb(1, ref rbColRes); rbColRes = 0; }
    }

    /// <summary>
    /// Reuses the existing targets when the size is unchanged. Any size change, for example 800×600
    /// to 801×600, frees and reallocates everything. A change in wantMs alone does not trigger
    /// reallocation.
    /// </summary>
    static bool Targets(int w, int h, bool wantMs) {
        if (w == fw && h == fh && fboRes != 0) return true;
        FreeTargets();
        fw = w; fh = h;
        useMs = false;
        if (wantMs && rbStorageMs != null && blit != null) {
            genFb(1, out fboMs);
            genRb(1, out rbColMs);
            genRb(1, out rbDep);
            bindRb(RENDERBUFFER, rbColMs);
            // Four samples for both colour and depth; if the driver rejects that count, the
            // glGetError or completeness check below catches it.
            rbStorageMs(RENDERBUFFER, 4, RGBA8, w, h);
            bindRb(RENDERBUFFER, rbDep);
            rbStorageMs(RENDERBUFFER, 4, DEPTH24, w, h);
            bindFb(FRAMEBUFFER, fboMs);
            fbRb(FRAMEBUFFER, COLOR_ATT0, RENDERBUFFER, rbColMs);
            fbRb(FRAMEBUFFER, DEPTH_ATT, RENDERBUFFER, rbDep);
            genFb(1, out fboRes);
            genRb(1, out rbColRes);
            bindRb(RENDERBUFFER, rbColRes);
            rbStorage(RENDERBUFFER, RGBA8, w, h);
            bindFb(FRAMEBUFFER, fboRes);
            fbRb(FRAMEBUFFER, COLOR_ATT0, RENDERBUFFER, rbColRes);
            // fboRes is still bound here, so it is checked first; fboMs is then rebound and
            // checked, and both must be complete before the multisampled path is used.
            if (glGetError() == 0 && check(FRAMEBUFFER) == FB_COMPLETE) {
                bindFb(FRAMEBUFFER, fboMs);
                if (check(FRAMEBUFFER) == FB_COMPLETE) { useMs = true; return true; }
            }
            // On failure, falls through to the single-sample path at the same size. The extra
            // glGetError clears the pending error, so Render's final error check does not discard
            // a frame that the fallback renders correctly.
            FreeTargets();
            fw = w; fh = h;
            glGetError();
        }
        genFb(1, out fboRes);
        genRb(1, out rbColRes);
        genRb(1, out rbDep);
        bindRb(RENDERBUFFER, rbColRes);
        rbStorage(RENDERBUFFER, RGBA8, w, h);
        bindRb(RENDERBUFFER, rbDep);
        rbStorage(RENDERBUFFER, DEPTH24, w, h);
        bindFb(FRAMEBUFFER, fboRes);
        fbRb(FRAMEBUFFER, COLOR_ATT0, RENDERBUFFER, rbColRes);
        fbRb(FRAMEBUFFER, DEPTH_ATT, RENDERBUFFER, rbDep);
        // With everything freed and fboRes zero, the next Render call retries allocation from
        // scratch; this frame returns null.
        if (check(FRAMEBUFFER) != FB_COMPLETE) {
            FreeTargets();
            fw = 0; fh = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Newell's method: summing over the polygon's edges gives a normal that stays well defined for
    /// non-planar and concave faces. For (0,0,0),(1,0,0),(0,1,0) only edge two adds to nz (1×1),
    /// giving (0,0,1), so a counter-clockwise winding seen from +Z faces +Z.
    /// </summary>
    static V3 FaceNormal(Mesh m, int[] ix) {
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < ix.Length; i++) {
            V3 a = m.V[ix[i]], b = m.V[ix[(i + 1) % ix.Length]];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        return new V3(nx, ny, nz).Unit();
    }

    // ── display-list cache: compile once while the mesh reference, colour,
    //    texturing and opacity are unchanged; per-frame cost is glCallList + state ──
    class Entry {
        /// <summary>
        /// Tri and Edge are display-list names made by Build. Smooth stays 0 until realistic mode
        /// first asks SmoothList for it. Lo/Hi is the mesh's local-space bounding box, and Opa is
        /// the opacity baked into the lists.
        /// </summary>
        public Mesh M; public int Color; public bool Tex; public uint Tri, Edge, Smooth;
        public V3 Lo, Hi;
        public byte Opa = 255;
    }
    // Dynamic path for rigged meshes: unique (vertex, uv) pairs are consolidated into
    // an index buffer, positions/normals live in client-side vertex arrays and are
    // drawn with glDrawElements. The index layout is rebuilt when the topology
    // reference changes; positions/normals are refreshed when the mesh reference changes.
    class Dyn {
        /// <summary>
        /// Topo is the o.MF reference the index layout was built from. M is the mesh whose
        /// positions and normals are in Pos/Nrm; setting it to null forces a refresh.
        /// </summary>
        public Mesh M; public int[] Topo; public bool Tex;
        public float[] Pos, Nrm, Uv;
        public int[] Tri, Edge;
        /// <summary>
        /// Maps each consolidated slot to its source vertex index; Pos, Nrm and Uv are all indexed
        /// by slot.
        /// </summary>
        public int[] Src;
        public V3 Lo, Hi;
    }
    /// <summary>
    /// Keyed by object id; Prune removes entries whose object has left the scene and deletes their
    /// lists.
    /// </summary>
    static Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
    static Dictionary<string, Dyn> dynCache = new Dictionary<string, Dyn>();
    static int dynDirtyCount;

    /// <summary>
    /// Reuses the cached lists only when the mesh instance, colour, texturing and baked opacity all
    /// match. Otherwise it deletes all three lists, including Smooth so that realistic mode
    /// recompiles it, and rebuilds the triangle and edge lists.
    /// </summary>
    static Entry Build(SceneObject o) {
        Entry e;
        Mesh m = Meshes.For(o);
        if (cache.TryGetValue(o.Id, out e)) {
            bool tex = o.TexId != null && m.UV != null;
            // With AlphaMode 2, opacity 0.5 gives Math.Round(127.5) = 128 (round-half-to-even) and
            // 1.2 clamps to 255; every other mode bakes 255.
            byte opa = (byte)(o.AlphaMode == 2 ? Math.Max(0d, Math.Min(255d, Math.Round(o.Opacity * 255d))) : 255d);
            // Compares the mesh by reference: a mesh edited in place keeps its old lists, and only
            // a different instance from Meshes.For triggers recompilation.
            if (ReferenceEquals(e.M, m) && e.Color == o.ColorArgb && e.Tex == tex && e.Opa == opa) return e;
            glDeleteLists(e.Tri, 1);
            glDeleteLists(e.Edge, 1);
            if (e.Smooth != 0) { glDeleteLists(e.Smooth, 1); e.Smooth = 0; }
        } else e = new Entry();
        e.M = m;
        e.Color = o.ColorArgb;
        e.Tex = o.TexId != null && m.UV != null;
        e.Opa = (byte)(o.AlphaMode == 2 ? Math.Max(0d, Math.Min(255d, Math.Round(o.Opacity * 255d))) : 255d);
        // The object's alpha is replaced by the baked opacity. A textured object is white, so
        // MODULATE shows the texture scaled only by lighting.
        Color col = Color.FromArgb(255, Color.FromArgb(o.ColorArgb));
        if (e.Tex) col = Color.White;
        col = Color.FromArgb(e.Opa, col);
        // An empty mesh leaves Lo/Hi at their previous or default values.
        if (m.V.Length > 0) {
            V3 lo = m.V[0], hi = m.V[0];
            foreach (V3 p in m.V) {
                lo = new V3(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
                hi = new V3(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
            }
            e.Lo = lo; e.Hi = hi;
        }
        // One flat face normal per face, with the face fan-triangulated from corner 0: a pentagon
        // gives (0,1,2), (0,2,3), (0,3,4). Faces with fewer than 3 indices are skipped here but
        // still appear in the edge list.
        e.Tri = glGenLists(1);
        glNewList(e.Tri, COMPILE);
        // The colour is recorded once inside the list. COLOR_MATERIAL, set up in Render, feeds it
        // into the ambient and diffuse material.
        glColor4ub(col.R, col.G, col.B, col.A);
        glBegin(TRIANGLES);
        for (int fi = 0; fi < m.F.Length; fi++) {
            int[] ix = m.F[fi].I;
            if (ix.Length < 3) continue;
            V3 n = FaceNormal(m, ix);
            glNormal3d(n.X, n.Y, n.Z);
            // m.Start[fi] is the first UV corner of face fi, and corner k's pair is at (Start + k)
            // × 2 and +1. With Start 10 and k 2 that is UV[24] and UV[25].
            int uv0 = e.Tex ? m.Start[fi] : 0;
            for (int k = 1; k + 1 < ix.Length; k++) {
                V3 p0 = m.V[ix[0]], p1 = m.V[ix[k]], p2 = m.V[ix[k + 1]];
                if (e.Tex) glTexCoord2d(m.UV[uv0 * 2], m.UV[uv0 * 2 + 1]);
                glVertex3d(p0.X, p0.Y, p0.Z);
                if (e.Tex) glTexCoord2d(m.UV[(uv0 + k) * 2], m.UV[(uv0 + k) * 2 + 1]);
                glVertex3d(p1.X, p1.Y, p1.Z);
                if (e.Tex) glTexCoord2d(m.UV[(uv0 + k + 1) * 2], m.UV[(uv0 + k + 1) * 2 + 1]);
                glVertex3d(p2.X, p2.Y, p2.Z);
            }
        }
        glEnd();
        glEndList();
        // One line loop per face with no colour recorded, so the edges take whatever colour is
        // current when the list is called.
        e.Edge = glGenLists(1);
        glNewList(e.Edge, COMPILE);
        foreach (Face fc in m.F) {
            glBegin(LINE_LOOP);
            foreach (int vi in fc.I) {
                V3 p = m.V[vi];
                glVertex3d(p.X, p.Y, p.Z);
            }
            glEnd();
        }
        glEndList();
        cache[o.Id] = e;
        return e;
    }

    /// <summary>
    /// Uses the set of live ids so that each cache key is checked in constant time; dead keys are
    /// gathered before removal for the same enumeration reason as PruneTex.
    /// </summary>
    static void Prune(SceneData scene) {
        HashSet<string> live = new HashSet<string>();
        foreach (SceneObject o in scene.Objects) live.Add(o.Id);
        List<string> dead = null;
        foreach (KeyValuePair<string, Entry> kv in cache)
            if (!live.Contains(kv.Key)) { if (dead == null) dead = new List<string>(); dead.Add(kv.Key); }
        if (dead != null) {
            foreach (string k in dead) {
                glDeleteLists(cache[k].Tri, 1);
                glDeleteLists(cache[k].Edge, 1);
                if (cache[k].Smooth != 0) glDeleteLists(cache[k].Smooth, 1);
                cache.Remove(k);
            }
        }
    }

    // Bounding-box wireframe (12 edges).
    static void Box(V3 lo, V3 hi) {
        // Each (i, j) pair emits one edge along each axis at the fixed corners of the other two,
        // so four pairs give the 12 edges. For example i=0, j=1 draws the X edge at (lo.Y, hi.Z).
        double[] xs = { lo.X, hi.X }, ys = { lo.Y, hi.Y }, zs = { lo.Z, hi.Z };
        for (int i = 0; i < 2; i++) {
            for (int j = 0; j < 2; j++) {
                glBegin(1u /*GL_LINES*/);
                glVertex3d(xs[0], ys[i], zs[j]);
                glVertex3d(xs[1], ys[i], zs[j]);
                glEnd();
                glBegin(1u /*GL_LINES*/);
                glVertex3d(xs[i], ys[0], zs[j]);
                glVertex3d(xs[i], ys[1], zs[j]);
                glEnd();
                glBegin(1u /*GL_LINES*/);
                glVertex3d(xs[i], ys[j], zs[0]);
                glVertex3d(xs[i], ys[j], zs[1]);
                glEnd();
            }
        }
    }

    // ── dynamic vertex-array path ──
    static Dyn GetDyn(SceneObject o) {
        // Two-stage cache: the index layout is rebuilt when the topology reference (o.MF) or
        // texturing changes, and positions and normals are refreshed whenever Meshes.For returns a
        // different mesh instance.
        Mesh m = Meshes.For(o);
        bool tex = o.TexId != null && m.UV != null;
        Dyn d;
        if (!dynCache.TryGetValue(o.Id, out d) || !ReferenceEquals(d.Topo, o.MF) || d.Tex != tex) {
            d = new Dyn { Topo = o.MF, Tex = tex };
            Dictionary<string, int> index = new Dictionary<string, int>();
            List<int> src = new List<int>();
            List<float> uv = new List<float>();
            List<int> tris = new List<int>(), edges = new List<int>();
            for (int fi = 0; fi < m.F.Length; fi++) {
                int[] ix = m.F[fi].I;
                // Start may be null here; uv0 is only used to read UVs when tex is true.
                int uv0 = m.Start != null ? m.Start[fi] : 0;
                int[] local = new int[ix.Length];
                for (int k = 0; k < ix.Length; k++) {
                    // Corners share a slot when they have the same vertex index and UVs that match
                    // after rounding to four decimals; vertex 7 at (0.5, 0.25) keys as
                    // "7|0.5|0.25". A UV seam splits the vertex into separate slots. Untextured
                    // keys are just the index, so each used vertex gets exactly one slot.
                    string key = tex
                        ? ix[k] + "|" + m.UV[(uv0 + k) * 2].ToString("0.####") + "|" + m.UV[(uv0 + k) * 2 + 1].ToString("0.####")
                        : ix[k].ToString();
                    int slot;
                    if (!index.TryGetValue(key, out slot)) {
                        slot = src.Count;
                        index[key] = slot;
                        src.Add(ix[k]);
                        if (tex) {
                            uv.Add((float)m.UV[(uv0 + k) * 2]);
                            uv.Add((float)m.UV[(uv0 + k) * 2 + 1]);
                        }
                    }
                    local[k] = slot;
                }
                // Same fan triangulation as Build; a face with fewer than 3 corners adds no
                // triangles but still adds edges.
                for (int k = 1; k + 1 < ix.Length; k++) {
                    tris.Add(local[0]);
                    tris.Add(local[k]);
                    tris.Add(local[k + 1]);
                }
                // GL_LINES index pairs around each face. An edge shared by two faces is emitted
                // once per face.
                for (int k = 0; k < ix.Length; k++) {
                    edges.Add(local[k]);
                    edges.Add(local[(k + 1) % ix.Length]);
                }
            }
            d.Src = src.ToArray();
            d.Tri = tris.ToArray();
            d.Edge = edges.ToArray();
            d.Uv = tex ? uv.ToArray() : null;
            // Three floats per slot. Clearing M makes the refresh below run in the same call,
            // filling these arrays before any draw.
            d.Pos = new float[src.Count * 3];
            d.Nrm = new float[src.Count * 3];
            d.M = null;
            dynDirtyCount++;
            dynCache[o.Id] = d;
        }
        // Vertex normals are the sum of the unnormalised Newell normals of every face using the
        // vertex, so larger faces weigh more. Slots split by UV share their vertex's normal.
        if (!ReferenceEquals(d.M, m)) {
            V3[] acc = new V3[m.V.Length];
            for (int fi = 0; fi < m.F.Length; fi++) {
                int[] ix = m.F[fi].I;
                double nx = 0, ny = 0, nz = 0;
                for (int k = 0; k < ix.Length; k++) {
                    V3 a = m.V[ix[k]], b = m.V[ix[(k + 1) % ix.Length]];
                    nx += (a.Y - b.Y) * (a.Z + b.Z);
                    ny += (a.Z - b.Z) * (a.X + b.X);
                    nz += (a.X - b.X) * (a.Y + b.Y);
                }
                V3 n = new V3(nx, ny, nz);
                foreach (int vi in ix) acc[vi] = acc[vi] + n;
            }
            // The box starts at the first vertex, or at the default for an empty mesh, and then
            // spans every mesh vertex, not just the ones referenced by slots.
            V3 lo = m.V.Length > 0 ? m.V[0] : default(V3);
            V3 hi = lo;
            for (int i = 0; i < d.Src.Length; i++) {
                V3 p = m.V[d.Src[i]];
                d.Pos[i * 3] = (float)p.X;
                d.Pos[i * 3 + 1] = (float)p.Y;
                d.Pos[i * 3 + 2] = (float)p.Z;
                V3 n = acc[d.Src[i]].Unit();
                d.Nrm[i * 3] = (float)n.X;
                d.Nrm[i * 3 + 1] = (float)n.Y;
                d.Nrm[i * 3 + 2] = (float)n.Z;
            }
            foreach (V3 p in m.V) {
                lo = new V3(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
                hi = new V3(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
            }
            d.Lo = lo;
            d.Hi = hi;
            d.M = m;
        }
        return d;
    }

    /// <summary>
    /// Pins every array for the length of the draw, because GL reads client arrays during
    /// glDrawElements. All three client states are disabled in finally, even ones never enabled, so
    /// later display-list draws do not pick up stale array pointers. Line mode sends positions only
    /// and uses the current colour.
    /// </summary>
    static void DrawDyn(Dyn d, bool lines) {
        GCHandle pos = GCHandle.Alloc(d.Pos, GCHandleType.Pinned);
        GCHandle nrm = GCHandle.Alloc(d.Nrm, GCHandleType.Pinned);
        GCHandle uv = default(GCHandle);
        bool tex = d.Tex && d.Uv != null;
        if (tex) uv = GCHandle.Alloc(d.Uv, GCHandleType.Pinned);
        GCHandle idx = GCHandle.Alloc(lines ? d.Edge : d.Tri, GCHandleType.Pinned);
        try {
            glEnableClientState(VERTEX_ARRAY);
            glVertexPointer(3, GLFLOAT, 0, pos.AddrOfPinnedObject());
            if (!lines) {
                glEnableClientState(NORMAL_ARRAY);
                glNormalPointer(GLFLOAT, 0, nrm.AddrOfPinnedObject());
            }
            if (tex && !lines) {
                glEnableClientState(TEXCOORD_ARRAY);
                glTexCoordPointer(2, GLFLOAT, 0, uv.AddrOfPinnedObject());
            }
            // The count is the number of indices, not primitives. The int[] is read as unsigned,
            // which matches because slot indices are never negative.
            glDrawElements(lines ? 1u /*GL_LINES*/ : TRIANGLES, (lines ? d.Edge : d.Tri).Length, GLUINT, idx.AddrOfPinnedObject());
        } finally {
            glDisableClientState(VERTEX_ARRAY);
            glDisableClientState(NORMAL_ARRAY);
            glDisableClientState(TEXCOORD_ARRAY);
            pos.Free();
            nrm.Free();
            if (tex) uv.Free();
            idx.Free();
        }
    }

    /// <summary>
    /// Only drops managed arrays; the dynamic path owns no GL objects.
    /// </summary>
    static void PruneDyn(SceneData scene) {
        if (dynCache.Count == 0) return;
        HashSet<string> live = new HashSet<string>();
        foreach (SceneObject o in scene.Objects) live.Add(o.Id);
        List<string> dead = null;
        foreach (KeyValuePair<string, Dyn> kv in dynCache)
            if (!live.Contains(kv.Key)) { if (dead == null) dead = new List<string>(); dead.Add(kv.Key); }
        if (dead != null) {
            foreach (string k in dead) dynCache.Remove(k);
        }
    }

    // Smooth-shaded display list: coincident vertices are clustered by position,
    // and a corner averages the normals of neighbouring faces within 50°.
    static uint SmoothList(Entry e) {
        // Compiled at most once per Entry; Build deletes it and resets it to 0 whenever the entry
        // is rebuilt.
        if (e.Smooth != 0) return e.Smooth;
        Mesh m = e.M;
        int nf = m.F.Length;
        // The tolerance is 1e-6 of the bounding-box diagonal, with a floor of 1e-12. For a
        // diagonal of 10, tol is 1e-5, so coordinates 1.000001 and 1.000003 both round to 100000
        // cells and join one cluster.
        double tol = Math.Max(1e-12, Math.Sqrt((e.Hi - e.Lo).Dot(e.Hi - e.Lo)) * 1e-06);
        int[] cluster = new int[m.V.Length];
        Dictionary<string, int> keys = new Dictionary<string, int>();
        for (int i = 0; i < m.V.Length; i++) {
            V3 p = m.V[i];
            string key = Math.Round(p.X / tol) + "," + Math.Round(p.Y / tol) + "," + Math.Round(p.Z / tol);
            int c;
            if (!keys.TryGetValue(key, out c)) {
                c = keys.Count;
                keys[key] = c;
            }
            cluster[i] = c;
        }
        // raw stays unnormalised so neighbour sums are area-weighted; unit is used only for the
        // angle test.
        V3[] raw = new V3[nf];
        V3[] unit = new V3[nf];
        List<int>[] facesOf = new List<int>[keys.Count];
        for (int fi = 0; fi < nf; fi++) {
            int[] ix = m.F[fi].I;
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < ix.Length; i++) {
                V3 a = m.V[ix[i]], b = m.V[ix[(i + 1) % ix.Length]];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            raw[fi] = new V3(nx, ny, nz);
            unit[fi] = raw[fi].Unit();
            // Lists every face touching any vertex of a cluster, so faces that meet across
            // duplicated vertices still count as neighbours.
            foreach (int vi in ix) {
                List<int> list = facesOf[cluster[vi]];
                if (list == null) {
                    list = new List<int>();
                    facesOf[cluster[vi]] = list;
                }
                list.Add(fi);
            }
        }
        // cos 50° is about 0.643. A neighbour counts only when its normal is strictly within 50°
        // of this face's normal; the face itself always passes, since its dot product is 1.
        double cosLimit = Math.Cos(0.8726646259971648); // 50°
        Color col = Color.FromArgb(e.Opa, e.Tex ? Color.White : Color.FromArgb(255, Color.FromArgb(e.Color)));
        e.Smooth = glGenLists(1);
        glNewList(e.Smooth, COMPILE);
        glColor4ub(col.R, col.G, col.B, col.A);
        glBegin(TRIANGLES);
        for (int fi = 0; fi < nf; fi++) {
            int[] ix = m.F[fi].I;
            if (ix.Length < 3) continue;
            int uv0 = e.Tex ? m.Start[fi] : 0;
            V3[] corner = new V3[ix.Length];
            for (int k = 0; k < ix.Length; k++) {
                V3 sum = default(V3);
                foreach (int nb in facesOf[cluster[ix[k]]])
                    if (unit[nb].Dot(unit[fi]) > cosLimit) sum += raw[nb];
                // Falls back to the face's flat normal when the sum nearly cancels, for example
                // when opposing faces share a cluster.
                corner[k] = sum.Dot(sum) > 1e-20 ? sum.Unit() : unit[fi];
            }
            for (int i = 1; i + 1 < ix.Length; i++) {
                // Same fan order as Build, but each corner carries its own averaged normal and UV.
                foreach (int k in new int[] { 0, i, i + 1 }) {
                    V3 p = m.V[ix[k]];
                    glNormal3d(corner[k].X, corner[k].Y, corner[k].Z);
                    if (e.Tex) glTexCoord2d(m.UV[(uv0 + k) * 2], m.UV[(uv0 + k) * 2 + 1]);
                    glVertex3d(p.X, p.Y, p.Z);
                }
            }
        }
        glEnd();
        glEndList();
        return e.Smooth;
    }

    // Realistic mode: the scene's three directional lights (defaults when missing).
    static void SetupRealLights(EnvSettings env) {
        // Called by Render with an identity modelview, so light positions are taken in eye space
        // and these lights stay fixed relative to the camera, while the editor lights follow the
        // world.
        if (env == null || env.Lights == null || env.Lights.Count < 3) env = new EnvSettings();
        glEnable(LIGHTING);
        glEnable(NORMALIZE);
        glLightModeli(TWO_SIDE, 1);
        Color amb = Color.FromArgb(env.AmbientArgb);
        glLightModelfv(LIGHT_MODEL_AMBIENT, new float[] { amb.R / 255f, amb.G / 255f, amb.B / 255f, 1f });
        for (int i = 0; i < 3; i++) {
            uint light = LIGHT0 + (uint)i;
            LightDef ld = env.Lights[i];
            if (ld == null || !ld.On) { glDisable(light); continue; }
            glEnable(light);
            // Yaw and pitch are in degrees: yaw 0, pitch 0 gives (0, 0, 1), and pitch 90 gives (0,
            // 1, 0). A w of 0 makes each light directional, with the vector pointing toward it.
            double yaw = ld.Yaw * Math.PI / 180d;
            double pitch = ld.Pitch * Math.PI / 180d;
            float dx = (float)(Math.Cos(pitch) * Math.Sin(yaw));
            float dy = (float)Math.Sin(pitch);
            float dz = (float)(Math.Cos(pitch) * Math.Cos(yaw));
            Color lc = Color.FromArgb(ld.ColorArgb);
            float k = (float)ld.Intensity;
            // Only the first light gets a specular term, 0.55 times its intensity.
            float spec = i == 0 ? 0.55f * k : 0f;
            glLightfv(light, POSITION, new float[] { dx, dy, dz, 0f });
            glLightfv(light, DIFFUSE, new float[] { lc.R / 255f * k, lc.G / 255f * k, lc.B / 255f * k, 1f });
            glLightfv(light, SPECULAR, new float[] { spec, spec, spec, 1f });
            glLightfv(light, AMBIENT, new float[] { 0f, 0f, 0f, 1f });
        }
    }

    /// <summary>
    /// Draws the scene into the offscreen target and returns a new Bitmap the caller owns. It
    /// returns null for an out-of-range size, a failed make-current, unavailable targets, any GL
    /// error by the end of the frame, or an exception.
    /// </summary>
    public static Bitmap Render(SceneData scene, HashSet<SceneObject> selected,
                                bool editMode, bool realistic, bool rigXray,
                                int w, int h,
                                V3 cam, V3 r, V3 u, V3 f,
                                bool ortho, double distance, out int faces) {
        faces = 0;
        // Sizes from 2 to 8192 pixels per side are accepted.
        if (w < 2 || h < 2 || w > 8192 || h > 8192) return null;
        try {
            if (!wglMakeCurrent(hdc, hrc)) return null;
            if (!Targets(w, h, true)) return null;
            bindFb(FRAMEBUFFER, useMs ? fboMs : fboRes);
            glViewport(0, 0, w, h);
            glClearColor(0f, 0f, 0f, 0f);
            glDepthFunc(LEQUAL);
            glEnable(DEPTH_TEST);
            glClear(0x4100u); // COLOR | DEPTH
            // a is the focal length in pixels, since the near-plane half-width is w/2 × near / a.
            // For 1000×500, a is 460 and the horizontal half-angle is atan(500/460), about 47°.
            double a = Math.Min(w, h) * 0.92;
            // The near and far planes scale with orbit distance; far never drops below 2000.
            double near = Math.Max(1e-07, distance * 0.001);
            double far = Math.Max(2000.0, distance * 400.0);
            glMatrixMode(PROJECTION);
            glLoadIdentity();
            if (ortho) {
                // s is pixels per world unit at the orbit distance, so orthographic framing
                // matches perspective there: with distance 10 and a 460, s is 46 and a 1000-pixel
                // view spans about 21.7 units.
                double s = a / distance;
                glOrtho(-w / 2.0 / s, w / 2.0 / s, -h / 2.0 / s, h / 2.0 / s, near, far);
            } else glFrustum(-w / 2.0 * near / a, w / 2.0 * near / a, -h / 2.0 * near / a, h / 2.0 * near / a, near, far);
            glMatrixMode(MODELVIEW);
            // Lights are set before the view matrix is loaded, which is what fixes them in eye
            // space.
            if (realistic) { glLoadIdentity(); SetupRealLights(scene.Env); }
            double[] mtx = new double[16];
            // Column-major view matrix; f points away from the viewer (GL −Z).
            mtx[0]  = r.X; mtx[1]  = u.X; mtx[2]  = -f.X;
            mtx[4]  = r.Y; mtx[5]  = u.Y; mtx[6]  = -f.Y;
            mtx[8]  = r.Z; mtx[9]  = u.Z; mtx[10] = -f.Z;
            // Translation is minus the camera position projected onto each row; the third entry is
            // positive because that row is −f.
            mtx[12] = -r.Dot(cam); mtx[13] = -u.Dot(cam); mtx[14] = f.Dot(cam); mtx[15] = 1;
            glLoadMatrixd(mtx);
            // Fixed world direction. LIGHT1 points the opposite way, so surfaces facing away from
            // the sun are still lit.
            V3 sun = new V3(0.3, 0.8, -0.5).Unit();
            glEnable(LIGHTING);
            glEnable(NORMALIZE);
            // Editor mode disables LIGHT2, which realistic mode may have left on in an earlier
            // frame.
            if (!realistic) { glEnable(LIGHT0); glEnable(LIGHT1); glDisable(LIGHT2); }
            if (!realistic) {
                // Editor lighting: two opposite directional lights plus ambient.
                glLightModeli(TWO_SIDE, 1);
                glLightModelfv(LIGHT_MODEL_AMBIENT, new float[] { 0.34f, 0.34f, 0.34f, 1 });
                glLightfv(LIGHT0, POSITION, new float[] { (float)sun.X, (float)sun.Y, (float)sun.Z, 0 });
                glLightfv(LIGHT0, DIFFUSE, new float[] { 0.58f, 0.58f, 0.58f, 1 });
                glLightfv(LIGHT0, AMBIENT, new float[] { 0, 0, 0, 1 });
                glLightfv(LIGHT1, POSITION, new float[] { (float)(-sun.X), (float)(-sun.Y), (float)(-sun.Z), 0 });
                glLightfv(LIGHT1, DIFFUSE, new float[] { 0.58f, 0.58f, 0.58f, 1 });
                glLightfv(LIGHT1, AMBIENT, new float[] { 0, 0, 0, 1 });
            }
            glEnable(COLOR_MATERIAL);
            glColorMaterial(FRONT_AND_BACK, AMBIENT_AND_DIFFUSE);
            // A default material only; DrawObject sets specular, shininess and emission again for
            // each object.
            glMaterialfv(FRONT_AND_BACK, SPECULAR, new float[] { realistic ? 0.26f : 0f, realistic ? 0.26f : 0f, realistic ? 0.26f : 0f, 1 });
            glMateriali(FRONT_AND_BACK, SHININESS, realistic ? 40 : 1);
            glEnable(BLEND);
            glBlendFunc(SRC_ALPHA, ONE_MINUS_SRC_ALPHA);
            // Caches are pruned before anything is drawn, and FlushTex runs after PruneTex, so
            // invalidated textures are re-uploaded on first use this frame.
            Prune(scene);
            PruneTex(scene);
            FlushTex();
            PruneDyn(scene);
            int total = 0;
            // The count includes hidden objects and is reported through faces before any drawing.
            foreach (SceneObject o in scene.Objects) total += Meshes.For(o).F.Length;
            faces = total;
            // Wireframe overlays are skipped for the whole frame once the scene reaches 200000
            // faces.
            bool edges = total < 200000;
            // Opaque objects first; transparent and x-rayed rigs afterwards,
            // back to front, without depth writes.
            List<SceneObject> later = new List<SceneObject>();
            foreach (SceneObject o in scene.Objects) {
                if (o.Hidden) continue;
                if (o.AlphaMode == 2 || (rigXray && Rig.IsRigged(o))) later.Add(o);
                else DrawObject(o, scene, selected, editMode, realistic, rigXray, edges);
            }
            if (later.Count > 0) {
                // Sorted by the distance of each object's origin along f, farthest first. With
                // depths 5 for x and 12 for y the comparison returns 1, so y is drawn first.
                later.Sort((x, y) => {
                    double dx = (new V3(x.X, x.Y, x.Z) - cam).Dot(f);
                    double dy = (new V3(y.X, y.Y, y.Z) - cam).Dot(f);
                    return dy.CompareTo(dx);
                });
                // Depth testing stays on while writes are off, so transparent objects are hidden
                // by opaque ones but not by each other.
                glDepthMask(0);
                foreach (SceneObject o in later) DrawObject(o, scene, selected, editMode, realistic, rigXray, edges);
                glDepthMask(1);
            }
            if (useMs) {
                bindFb(READ_FB, fboMs);
                bindFb(DRAW_FB, fboRes);
                // Resolves the samples into the single-sample buffer at the same size; NEAREST is
                // the filter used for a same-size multisample resolve.
                blit(0, 0, w, h, 0, 0, w, h, 0x4000u /*COLOR_BUFFER_BIT*/, 0x2600u /*NEAREST*/);
            }
            bindFb(FRAMEBUFFER, fboRes);
            // The read bytes are stored as they are in a premultiplied-alpha bitmap.
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try {
                byte[] bits = new byte[w * h * 4];
                GCHandle pin = GCHandle.Alloc(bits, GCHandleType.Pinned);
                try { glReadPixels(0, 0, w, h, BGRA, UBYTE, pin.AddrOfPinnedObject()); } finally { pin.Free(); }
                // GL rows are bottom-up.
                for (int y = 0; y < h; y++)
                    Marshal.Copy(bits, (h - 1 - y) * w * 4, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), w * 4);
            } finally { bmp.UnlockBits(bd); }
            bindFb(FRAMEBUFFER, 0u);
            // Any GL error raised during the frame discards the image.
            if (glGetError() != 0) { bmp.Dispose(); return null; }
            return bmp;
        } catch { return null; }
    }

    static void DrawObject(SceneObject o, SceneData scene, HashSet<SceneObject> selected,
                           bool editMode, bool realistic, bool rigXray, bool edges) {
        // Rigged objects use the per-frame vertex-array cache; all others use the compiled display
        // lists.
        bool rigged = Rig.IsRigged(o);
        Entry e = null;
        Dyn d = null;
        if (rigged) d = GetDyn(o); else e = Build(o);
        bool tex = rigged ? d.Tex : e.Tex;
        V3 lo = rigged ? d.Lo : e.Lo;
        V3 hi = rigged ? d.Hi : e.Hi;
        int faceCount = rigged ? d.M.F.Length : e.M.F.Length;
        bool xray = rigged && rigXray;
        // X-ray uses a fixed alpha of 90 out of 255; this value reaches only the rigged draw,
        // since static lists carry their own baked opacity.
        byte alpha = (byte)(xray ? 90d : o.AlphaMode == 2 ? Math.Max(0d, Math.Min(255d, Math.Round(o.Opacity * 255d))) : 255d);
        glPushMatrix();
        // Vertices are scaled first, then rotated about X, Y and Z in that order, then translated.
        // Rotations are stored in radians and converted to degrees for GL.
        glTranslated(o.X, o.Y, o.Z);
        glRotated(o.RZ * 180d / Math.PI, 0, 0, 1);
        glRotated(o.RY * 180d / Math.PI, 0, 1, 0);
        glRotated(o.RX * 180d / Math.PI, 1, 0, 0);
        glScaled(o.SX, o.SY, o.SZ);
        glEnable(LIGHTING);
        // Pushes filled polygons slightly back, so edge lines at the same depth win the LEQUAL
        // test.
        glEnable(POLY_OFFSET_FILL);
        glPolygonOffset(1f, 1f);
        float rough = (float)Math.Max(0d, Math.Min(1d, o.Roughness));
        float metal = (float)Math.Max(0d, Math.Min(1d, o.Metallic));
        Color baseCol = Color.FromArgb(o.ColorArgb);
        // Roughness 0.5 and metallic 0 give specBase 0.04 + 0.5 × 0.35 = 0.215 in grey. Metals
        // tint the highlight with the base colour instead.
        float specBase = realistic ? 0.04f + (1f - rough) * 0.35f : 0f;
        float specMetal = realistic ? metal * (1f - rough * 0.6f) : 0f;
        glMaterialfv(FRONT_AND_BACK, SPECULAR, new float[] {
            specBase * (1f - metal) + baseCol.R / 255f * specMetal,
            specBase * (1f - metal) + baseCol.G / 255f * specMetal,
            specBase * (1f - metal) + baseCol.B / 255f * specMetal, 1f });
        // Roughness 0 gives shininess 128, 0.5 gives 2 + 0.25 × 126 = 33, and 1 gives 2.
        glMateriali(FRONT_AND_BACK, SHININESS, realistic ? (int)(2f + (1f - rough) * (1f - rough) * 126f) : 1);
        if (o.EmissiveArgb != 0) {
            Color em = Color.FromArgb(o.EmissiveArgb);
            // A strength of zero or less is treated as 1.
            float k = (float)Math.Max(0d, o.EmissiveStrength <= 0d ? 1d : o.EmissiveStrength);
            glMaterialfv(FRONT_AND_BACK, EMISSION, new float[] { em.R / 255f * k, em.G / 255f * k, em.B / 255f * k, 1f });
        } else glMaterialfv(FRONT_AND_BACK, EMISSION, new float[] { 0f, 0f, 0f, 1f });
        // If TexFor returns 0, no texture is bound and the surface shows the lit white colour
        // baked for textured objects.
        if (tex) {
            uint t = TexFor(scene, o.TexId);
            if (t != 0) {
                glEnable(TEX2D);
                glBindTexture(TEX2D, t);
                glTexEnvi(TEX_ENV, TEX_ENV_MODE, (int)MODULATE);
            }
        }
        // Mode 1 discards fragments with alpha at or below the object's cutoff. Mode 2 and x-ray
        // discard only nearly transparent ones (0.02 or below).
        if (o.AlphaMode == 1) {
            glEnable(ALPHA_TEST);
            glAlphaFunc(GREATER, (float)o.AlphaCut);
        } else if (o.AlphaMode == 2 || xray) {
            glEnable(ALPHA_TEST);
            glAlphaFunc(GREATER, 0.02f);
        }
        if (rigged) {
            // Vertex arrays carry no colours, so the current colour set here supplies colour and
            // alpha for the whole draw.
            Color c = tex ? Color.White : Color.FromArgb(o.ColorArgb);
            glColor4ub(c.R, c.G, c.B, alpha);
            DrawDyn(d, false);
        } else glCallList(realistic ? SmoothList(e) : e.Tri);
        // Texturing, alpha test, polygon offset and lighting are reset after the fill, so outlines
        // draw flat and untextured, and the next object starts from a known state.
        glDisable(TEX2D);
        glDisable(ALPHA_TEST);
        glDisable(POLY_OFFSET_FILL);
        glDisable(LIGHTING);
        glEnable(LINE_SMOOTH);
        // Selection outlines are suppressed in edit mode.
        bool sel = selected != null && selected.Contains(o) && !editMode;
        // Meshes over 8000 faces, and every object in realistic mode, get the bounding box instead
        // of a wireframe. Lo/Hi are in local space, so the box follows the object's transform.
        if (sel && (faceCount > 8000 || realistic)) {
            glLineWidth(1.8f);
            glColor4f(Theme.Sel.R / 255f, Theme.Sel.G / 255f, Theme.Sel.B / 255f, 0.9f);
            Box(lo, hi);
        } else if (sel) {
            glLineWidth(1.6f);
            glColor4f(Theme.Sel.R / 255f, Theme.Sel.G / 255f, Theme.Sel.B / 255f, 0.82f);
            if (rigged) DrawDyn(d, true); else glCallList(e.Edge);
        } else if (edges && !realistic && !xray) {
            glLineWidth(1f);
            glColor4f(1f, 1f, 1f, 0.25f);
            if (rigged) DrawDyn(d, true); else glCallList(e.Edge);
        }
        glPopMatrix();
    }
}
