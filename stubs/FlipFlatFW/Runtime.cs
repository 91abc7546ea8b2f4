// Stand-in for the C runtime's mixed-mode startup support that the module links with (the host's side
// of Module1): its records and states in namespace b, and the rest of Module1's load and unload stages,
// exit lists and flags, written from how Module1 uses them.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using b;

namespace b
{
    internal class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    internal enum __enative_startup_state
    {
        __uninitialized,
        __initializing,
        __initialized
    }

    // Blocks holding a 32-bit GC handle, as ConstructStringRoot and GetRootHandle read them
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct c { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct g { }

    // AfxIsModuleDll's result at offset 0, the instance handle at offset 4
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PostDllMain { }

    internal struct PostRawDllMain { }

    internal class ThisModule { }
}

internal partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    internal static bool bo;        // Per-process initialization done
    internal static bool bq;        // Native initialization done
    internal static bool bu;        // Native startup ran here, so _cexit is owed
    internal static int br;         // Live initializations

    // Per-process exit list: capacity, and its start and end, stored encoded
    internal static uint cb;
    internal unsafe static void* cc;
    internal unsafe static void* cd;

    private static object globalLock;
    private static int newHandler;

    // The module has per-process and native startup work
    internal static bool ff() => true;
    internal static bool fg() => true;

    internal static bool gl() => globalLock != null;

    internal static void gk()
    {
        Interlocked.CompareExchange(ref globalLock, new object(), null);
    }

    // Runs module code in the default app domain, which this process's only domain is
    internal unsafe static void fi()
    {
        DoNothing(null);
    }

    // Load stages; the stage message in t tells which one failed
    internal unsafe static void fw(LanguageSupport* t)
    {
        InitInitialized();
        InitUninitialized();
        InitIsDefaultDomain();
        InitInitializedVtables();
        InitInitializedPerAppDomain();
        if (!IsSafeForManagedCode())
        {
            throw new InvalidOperationException("Managed code cannot run during native DLL attach or detach.");
        }
        IsDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        InitializedVtables = Progress.State.Finished;
        if (NeedsInitialization())
        {
            InitInitializedPerProcess();
            InitInitializedNative();
            if (ff() && !bo)
            {
                InitializedPerProcess = Progress.State.Started;
                _initatexit_m();
                InitializeDefaultAppDomain(t);
                bo = true;
                InitializedPerProcess = Progress.State.Finished;
            }
            if (fg() && !bq && __native_startup_state == __enative_startup_state.__uninitialized)
            {
                InitializedNative = Progress.State.Started;
                __native_startup_state = __enative_startup_state.__initializing;
                InitializeRawDllMain();
                __native_startup_state = __enative_startup_state.__initialized;
                bu = true;
                bq = true;
                InitializedNative = Progress.State.Finished;
            }
        }
        InitializedPerAppDomain = Progress.State.Started;
        _initatexit_app_domain();
        RegisterAppDomainCleanup();
        InitializeUninitializer(t);
        InitializedPerAppDomain = Progress.State.Finished;
        Initialized = 1;
    }

    // Last unload: process-wide teardown
    internal unsafe static void fz()
    {
        UninitializeDefaultDomain(null);
    }

    // App-domain cleanup queued at load
    internal static void gn()
    {
        InitializedPerAppDomain = Progress.State.NotStarted;
    }

    internal unsafe static int _atexit_m(delegate*<void> function)
    {
        return AppendExit(function, ref cc, ref cd, cb);
    }

    internal unsafe static int _atexit_m_appdomain(delegate*<void> function)
    {
        return AppendExit(function, ref __onexitbegin_app_domain, ref __onexitend_app_domain, __exit_list_size_app_domain);
    }

    internal unsafe static void _exit_callback()
    {
        RunExits(ref cc, ref cd, ref cb);
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExits(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    // Returns the previous handler
    internal static int AfxSetNewHandler(int handler)
    {
        return Interlocked.Exchange(ref newHandler, handler);
    }

    // Appends to an encoded list of size entries; -1 when it is missing (null) or full
    private unsafe static int AppendExit(delegate*<void> function, ref void* begin, ref void* end, uint size)
    {
        if (!gl())
        {
            return -1;
        }
        lock (globalLock)
        {
            IntPtr* first = (IntPtr*)_decode_pointer(begin);
            IntPtr* last = (IntPtr*)_decode_pointer(end);
            if (begin == null || last - first >= size)
            {
                return -1;
            }
            *last = (IntPtr)function;
            end = _encode_pointer(last + 1);
            return 0;
        }
    }

    // Runs the list newest first, then frees it so that it runs only once
    private unsafe static void RunExits(ref void* begin, ref void* end, ref uint size)
    {
        if (!gl())
        {
            return;
        }
        IntPtr* first;
        IntPtr* last;
        lock (globalLock)
        {
            if (begin == null)
            {
                return;
            }
            first = (IntPtr*)_decode_pointer(begin);
            last = (IntPtr*)_decode_pointer(end);
            begin = end = null;
            size = 0;
        }
        while (last > first)
        {
            ((delegate*<void>)*--last)();
        }
        Marshal.FreeHGlobal((IntPtr)first);
    }
}
