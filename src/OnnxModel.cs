/*
 * Loads onnxruntime through its C function table instead of a managed wrapper, and runs
 * single-input float models. Process-wide state (the API table, environment, memory info and
 * default allocator) is created once, under a lock, by the first constructor call. Each instance
 * then owns one session and the name strings of its inputs and outputs. Every native call returns
 * a status pointer that Check turns into an exception. Run may be called any number of times
 * before Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

// onnxruntime tramite la sua C API (onnxruntime.dll). Nessun pacchetto nuget.
public sealed class OnnxModel : IDisposable {
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] delegate IntPtr GetApiD(uint v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateEnvD(int level, [MarshalAs(UnmanagedType.LPStr)] string id, out IntPtr env);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateSessionD(IntPtr env, byte[] path, IntPtr opts, out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr RunD(IntPtr s, IntPtr ro, IntPtr[] inNames, IntPtr[] ins, nuint nIn, IntPtr[] outNames, nuint nOut, IntPtr[] outs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetCountD(IntPtr s, out nuint n);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetNameD(IntPtr s, nuint i, IntPtr alloc, out IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateMemD(int a, int m, out IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateTensorD(IntPtr mi, IntPtr data, nuint bytes, long[] shape, nuint n, int type, out IntPtr val);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetDataD(IntPtr v, out IntPtr d);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void ReleaseD(IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateOptsD(out IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr SetIntD(IntPtr o, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetAllocD(out IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetMsgD(IntPtr st);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr FreeD(IntPtr alloc, IntPtr p);

    /// <summary>
    /// GetApi is asked for this interface version. If the DLL does not support it, InitApi raises
    /// an error rather than calling into a mismatched table.
    /// </summary>
    const int ApiVersion = 17;
    static readonly object sync = new object();
    static IntPtr api, env, memInfo, alloc;

    [DllImport("onnxruntime.dll", EntryPoint = "OrtGetApiBase", CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr OrtGetApiBase();

    /// <summary>
    /// The API is a table of function pointers. Slot idx sits idx pointer-widths from its start,
    /// and the pointer there is wrapped as delegate T.
    /// </summary>
    static T Fn<T>(int idx) where T : class {
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(api, idx * IntPtr.Size), typeof(T)) as T;
    }
    /// <summary>
    /// A zero status means success. Otherwise the message is copied out before the status is
    /// released, because the string belongs to it.
    /// </summary>
    static void Check(IntPtr status) {
        if (status == IntPtr.Zero) return;
        string msg = Marshal.PtrToStringAnsi(Fn<GetMsgD>(2)(status));
        Fn<ReleaseD>(93)(status);
        throw new Exception("onnxruntime: " + msg);
    }

    public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    public static bool RuntimeAvailable { get { return File.Exists(Path.Combine(BaseDir, "onnxruntime.dll")); } }

    static void InitApi() {
        lock (sync) {
            // This check runs inside the lock, so concurrent first constructions set up the shared
            // state only once.
            if (api != IntPtr.Zero) return;
            if (!RuntimeAvailable)
                throw new Exception("Manca onnxruntime.dll accanto al programma.");
            IntPtr apiBase = OrtGetApiBase();
            // The first field of the API base structure is the GetApi function pointer.
            IntPtr getter = Marshal.ReadIntPtr(apiBase, 0);
            IntPtr a = ((GetApiD)Marshal.GetDelegateForFunctionPointer(getter, typeof(GetApiD)))(ApiVersion);
            if (a == IntPtr.Zero) throw new Exception("onnxruntime.dll non supporta la versione richiesta dell'interfaccia.");
            api = a;
            Check(Fn<CreateEnvD>(3)(3 /* ERROR */, "nice3d", out env));
            Check(Fn<CreateMemD>(69)(1 /* OrtArenaAllocator */, 0 /* OrtMemTypeDefault */, out memInfo));
            Check(Fn<GetAllocD>(78)(out alloc));
        }
    }

    IntPtr session;
    IntPtr[] inNames, outNames;
    public int OutputCount { get { return outNames.Length; } }

    /// <summary>
    /// Requires that the runtime DLL and the model file both exist; otherwise it throws before any
    /// session is made.
    /// </summary>
    public OnnxModel(string path, int threads) {
        InitApi();
        if (!File.Exists(path)) throw new Exception("Manca il modello " + Path.GetFileName(path));
        IntPtr opts;
        Check(Fn<CreateOptsD>(10)(out opts));
        try {
            // The requested thread count is clamped to the range 1..8, so 0 becomes 1 and 16
            // becomes 8.
            Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(8, threads)))); // intra-op threads
            Check(Fn<SetIntD>(23)(opts, 99));                               // ORT_ENABLE_ALL
            // Il percorso e' wchar_t (UTF-16) su Windows, char (UTF-8) altrove.
            Check(Fn<CreateSessionD>(7)(env, (Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8).GetBytes(path + "\0"), opts, out session));
        } finally {
            // The options are only needed while the session is created, so they are released even
            // when creation fails.
            Fn<ReleaseD>(100)(opts);
        }
        nuint ni, no;
        Check(Fn<GetCountD>(30)(session, out ni));
        Check(Fn<GetCountD>(31)(session, out no));
        inNames = new IntPtr[(int)ni];
        outNames = new IntPtr[(int)no];
        // Input and output names are allocated by the default allocator and kept for the object's
        // lifetime. Run passes them back as raw pointers.
        for (int i = 0; i < (int)ni; i++) Check(Fn<GetNameD>(36)(session, (nuint)i, alloc, out inNames[i]));
        for (int i = 0; i < (int)no; i++) Check(Fn<GetNameD>(37)(session, (nuint)i, alloc, out outNames[i]));
    }

    /// <summary>
    /// Feeds input to the model's first input, with the given shape. want lists output indices to
    /// fetch, and counts gives how many floats to copy from each; both must have the same length.
    /// </summary>
    public float[][] Run(float[] input, long[] shape, int[] want, int[] counts) {
        // The array is pinned so its address stays fixed while native code reads it during the
        // run.
        GCHandle pin = GCHandle.Alloc(input, GCHandleType.Pinned);
        IntPtr tensor = IntPtr.Zero;
        IntPtr[] results = new IntPtr[want.Length];
        IntPtr[] wantNames = new IntPtr[want.Length];
        for (int i = 0; i < want.Length; i++) wantNames[i] = outNames[want[i]];
        try {
            // The byte size is the element count times 4, the size of a float. A 1x3x128x128 input
            // is 49152 floats, or 196608 bytes.
            Check(Fn<CreateTensorD>(49)(memInfo, pin.AddrOfPinnedObject(), (nuint)(input.Length * 4), shape, (nuint)shape.Length, 1 /* FLOAT */, out tensor));
            // Passing a null run-options pointer uses the defaults. The runtime fills results with
            // one new value per requested name.
            Check(Fn<RunD>(9)(session, IntPtr.Zero, new IntPtr[] { inNames[0] }, new IntPtr[] { tensor }, 1, wantNames, (nuint)want.Length, results));
            var result = new float[want.Length][];
            for (int i = 0; i < want.Length; i++) {
                IntPtr p;
                Check(Fn<GetDataD>(51)(results[i], out p));
                result[i] = new float[counts[i]];
                Marshal.Copy(p, result[i], 0, counts[i]);
            }
            return result;
        } finally {
            pin.Free();
            // The input tensor and every returned value are released here, whether the run
            // succeeded or threw.
            if (tensor != IntPtr.Zero) Fn<ReleaseD>(96)(tensor);
            for (int i = 0; i < results.Length; i++) {
                IntPtr r2 = results[i];
                if (r2 != IntPtr.Zero) Fn<ReleaseD>(96)(r2);
            }
        }
    }

    public void Dispose() {
        // Zeroing session makes a second Dispose call do nothing. The shared environment and
        // allocator stay alive for other instances.
        if (session != IntPtr.Zero) {
            Fn<ReleaseD>(95)(session); session = IntPtr.Zero;
            // The name strings came from the default allocator and go back to it.
            foreach (IntPtr p in inNames) Fn<FreeD>(76)(alloc, p);
            foreach (IntPtr p in outNames) Fn<FreeD>(76)(alloc, p);
        }
    }
}
