/*
 * Connects a mixed managed and native module to a native library across startup, shutdown and
 * app-domain unload. Most members are imports from that library: runtime helpers, string and
 * application-framework calls, and persistence calls. Many of them take the native object pointer
 * explicitly as their first argument. Static fields with fixed addresses record how far
 * initialization has gone, per process and per app domain. Initialize raises the shared counter br
 * before calling fw, and Cleanup or DomainUnload lower it again and call fz once it reaches zero.
 * The first int of a LanguageSupport block holds a GCHandle to the current failure message, so a
 * failing step is reported by the last message assigned.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using b;

internal partial class Module1
{
    /// <summary>
    /// DomainUnload sets this to 1 with Interlocked.Exchange, so only the caller that sees the old
    /// value 0 runs the unload work. InitUninitialized puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int Uninitialized;

    /// <summary>
    /// Progress.State of vtable setup; InitInitializedVtables returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedVtables;

    [FixedAddressValueType]
    internal static bool IsDefaultDomain;

    /// <summary>
    /// Progress.State of native initialization; InitInitializedNative returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedNative;

    /// <summary>
    /// DomainUnload does nothing while this is 0, so an unload event that arrives before this value
    /// becomes nonzero is ignored.
    /// </summary>
    [FixedAddressValueType]
    internal static int Initialized;

    /// <summary>
    /// Progress.State kept for the whole process, as opposed to InitializedPerAppDomain below; both
    /// start at NotStarted through their Init methods.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedPerProcess;

    [FixedAddressValueType]
    internal static Progress.State InitializedPerAppDomain;

    /// <summary>
    /// Number of entries the per-app-domain exit list can hold; _initatexit_app_domain sets it to
    /// 32 together with the begin and end pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// A g-typed block. GetRootHandle shows how such a block is read: its first int is taken as a
    /// GCHandle value, and 0 means no handle.
    /// </summary>
    [FixedAddressValueType]
    internal static g ModuleRoot;

    // The exit list pointers are void*: Mono cannot load a field typed as a pointer to function pointers.
    [FixedAddressValueType]
    internal unsafe static void* __onexitbegin_app_domain;

    /// <summary>
    /// Set to the same encoded value as __onexitbegin_app_domain when the list is created, so begin
    /// equal to end means no entries yet.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitend_app_domain;

    /// <summary>
    /// ConstructPostDllMain calls this with reason 1 and DestroyPostDllMain with reason 0. Both
    /// pass the instance handle saved in the PostDllMain block and a null reserved pointer.
    /// </summary>
    [DllImport("FlipFlatFW")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int InternalDllMain(HINSTANCE__* instance, uint reason, void* reserved);

    /// <summary>
    /// ConstructPostDllMain stores the result at offset 0 of its block. A nonzero value turns on
    /// the attach and detach calls to InternalDllMain.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int AfxIsModuleDll();

    /// <summary>
    /// The handle returned here is saved at offset 4 of a PostDllMain block for the later detach
    /// call.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern HINSTANCE__* AfxGetInstanceHandleHelper();

    /// <summary>
    /// Every call in this class passes a null instance and a null reserved pointer. Reason 1 comes
    /// from ConstructPostRawDllMain and InitializeRawDllMain, and reason 0 from DetachRawDllMain.
    /// </summary>
    [DllImport("FlipFlatFW")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int RawDllMain(HINSTANCE__* instance, uint reason, void* reserved);

    /// <summary>
    /// Unlike the imports around it, this declaration has no DllImport attribute.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _getFiberPtrId();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int errorCode);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    /// <summary>
    /// Initialize passes the message held in its LanguageSupport handle together with the caught
    /// exception, or null when the thrown object was not an Exception.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string errorMessage, Exception innerException);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string errorMessage);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AbortModuleInitialization();

    /// <summary>
    /// Cleanup calls this when its own rollback throws. It passes the original load failure
    /// together with the new failure.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException);

    /// <summary>
    /// InitializeUninitializer registers DomainUnload through this import.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RegisterModuleUninitializer(EventHandler handler);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    /// <summary>
    /// Both exit-list initializers store their list pointers only in the form returned here, never
    /// as the raw AllocHGlobal address.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _encode_pointer(void* pointer);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _decode_pointer(void* pointer);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _encoded_null();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

    /// <summary>
    /// With CallingConvention.ThisCall, the first argument of these imports is passed as the this
    /// pointer of a native member call. The remaining arguments follow as ordinary parameters.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static extern bool StringIsEmpty(ATL.y* str);

    /// <summary>
    /// Constructs a string object in storage supplied by the caller at str; DestroyString is the
    /// matching teardown import declared below.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* ConstructString(ATL.u* str, ATL.y* source);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* ConstructString(ATL.u* str, sbyte* source);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int StringInsert(ATL.u* str, int index, sbyte* text);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int StringFind(ATL.u* str, sbyte* text, int start);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int StringCompare(ATL.u* str, sbyte* text);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* ConstructEmptyString(ATL.u* str);

    /// <summary>
    /// The left part is written into the object the caller passes as result, rather than into new
    /// storage.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* StringLeft(ATL.u* str, ATL.u* result, int count);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* StringRight(ATL.u* str, ATL.u* result, int count);

    /// <summary>
    /// This and the CWinApp imports that follow take the application object as their this pointer.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int LoadSysPolicies(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern HINSTANCE__* LoadAppLangResourceDLL(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void WinHelpInternal(CWinApp* app, uint data, uint command);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void HtmlHelp(CWinApp* app, uint data, uint command);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void WinHelp(CWinApp* app, uint data, uint command);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int OnDDECommand(CWinApp* app, sbyte* command);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void DoWaitCursor(CWinApp* app, int code);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int DoMessageBox(CWinApp* app, sbyte* prompt, uint type, uint promptId);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int SaveAllModified(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int InitApplication(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void AddToRecentFileList(CWinApp* app, sbyte* pathName);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern CDocument* OpenDocumentFile(CWinApp* app, sbyte* fileName);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int ReopenPreviousFilesAtRestart(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int RestoreAutosavedFilesAtRestart(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void ShutdownRestartSupport(CWinApp* app);

    /// <summary>
    /// The thread-level imports take a CWinThread pointer as their this pointer, not a CWinApp
    /// pointer.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void Delete(CWinThread* thread);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern CWnd* GetMainWnd(CWinThread* thread);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int ProcessMessageFilter(CWinThread* thread, int code, tagMSG* message);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int ProcessWndProcException(CWinApp* app, CException* exception, tagMSG* message);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int ExitInstance(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int IsIdleMessage(CWinThread* thread, tagMSG* message);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int OnIdle(CWinApp* app, int count);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int PumpMessage(CWinThread* thread);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int PreTranslateMessage(CWinThread* thread, tagMSG* message);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int Run(CWinApp* app);

    /// <summary>
    /// The CCmdTarget imports that follow take the command target as their this pointer. Map
    /// lookups come back as raw pointers to native map structures.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern IConnectionPoint* GetConnectionHook(CCmdTarget* target, _GUID* iid);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int GetExtraConnectionPoints(CCmdTarget* target, CPtrArray* connections);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern IUnknown* GetInterfaceHook(CCmdTarget* target, void* iid);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int OnCreateAggregates(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_EVENTSINKMAP* GetEventSinkMap(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_INTERFACEMAP* GetInterfaceMap(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_CONNECTIONMAP* GetConnectionMap(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_DISPMAP* GetDispatchMap(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_OLECMDMAP* GetCommandMap(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int GetTypeLib(CCmdTarget* target, uint localeId, ITypeLib** typeLib);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern CTypeLibCache* GetTypeLibCache(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern uint GetTypeInfoCount(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int GetDispatchIID(CCmdTarget* target, _GUID* iid);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int IsInvokeAllowed(CCmdTarget* target, int dispatchId);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void OnFinalRelease(CCmdTarget* target);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int OnCmdMsg(CCmdTarget* target, uint id, int code, void* extra, AFX_CMDHANDLERINFO* handlerInfo);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern CRuntimeClass* GetRuntimeClass(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int StringGetLength(ATL.y* str);

    /// <summary>
    /// Returns a one-byte boolean, as marked by MarshalAs U1, so only the low byte of the native
    /// result is read.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static extern bool PersistorWriteString(CPersistor* persistor, sbyte* key, sbyte* value);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* CopyString(ATL.u* str, ATL.u* source);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* AssignString(ATL.u* str, sbyte* text);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static extern bool PersistorReadString(CPersistor* persistor, sbyte* key, ATL.u* value, sbyte* defaultValue);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static extern bool PersistorSave(CPersistor* persistor);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void DestroyPersistor(CPersistor* persistor);

    /// <summary>
    /// Builds a persistor in storage supplied by the caller; DestroyPersistor is its teardown
    /// counterpart.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern CPersistor* ConstructPersistor(CPersistor* persistor, sbyte* name, HINSTANCE__* instance, sbyte* section);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetTickCount();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int AfxMessageBox(sbyte* text, uint type, uint helpId);

    /// <summary>
    /// These exception-object helpers pass exception pointers and storage as untyped void pointers.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void __CxxUnregisterExceptionObject(void* exceptionObject, int rethrow);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int __CxxDetectRethrow(void* exceptionPointers);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buildCatchObject);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int AfxDeactivateActCtx(uint flags, uint cookie);

    /// <summary>
    /// Like _getFiberPtrId and __security_init_cookie, this declaration has no DllImport attribute.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_MODULE_STATE* AfxGetStaticModuleState();

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_MAINTAIN_STATE2* ConstructMaintainState(AFX_MAINTAIN_STATE2* state, AFX_MODULE_STATE* moduleState);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern sbyte* StringGetText(ATL.y* str);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void DestroyString(ATL.u* str);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern ATL.u* StringTrim(ATL.u* str);

    /// <summary>
    /// The buffer is written by the callee, so the caller owns its size; the declaration carries no
    /// size argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static extern bool MakeCopyrightMessage(sbyte* buffer, sbyte* product, sbyte* version, sbyte* holder);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int strcpy_s(sbyte* destination, uint size, sbyte* source);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void delete(void* pointer);

    /// <summary>
    /// The @ prefix lets C#'s keyword new serve as the method name.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* @new(uint size);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int InitInstance(CWinApp* app);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void SetRegistryKey(CWinApp* app, uint registryKeyId);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void DeleteArray(void* pointer);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void DestroyWinApp(CWinApp* app);

    /// <summary>
    /// DestroyWinApp is the matching teardown; DestroyApp below calls it for the derived app type.
    /// </summary>
    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern CWinApp* ConstructWinApp(CWinApp* app, sbyte* appName);

    [DllImport("FlipFlatFW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern AFX_MSGMAP* GetThisMessageMap();

    /// <summary>
    /// Treats t as two 4-byte slots: offset 0 holds the AfxIsModuleDll flag and offset 4 holds the
    /// instance handle stored as an int. Writing the handle as an int ties this layout to 32-bit
    /// pointers.
    /// </summary>
    internal unsafe static PostDllMain* ConstructPostDllMain(PostDllMain* t)
    {
        *(int*)(void*)t = 0;
        *(int*)(void*)t = AfxIsModuleDll();
        // The handle is kept at offset 4 so that DestroyPostDllMain can later send the detach call
        // with the same handle.
        HINSTANCE__* instanceHandleHelper = AfxGetInstanceHandleHelper();
        *(int*)(void*)((nint)t + 4) = (int)instanceHandleHelper;
        // Example: a flag of 1 leads to InternalDllMain(handle, 1, null) here and a matching
        // reason-0 call at destruction. A flag of 0 leads to neither call.
        if (*(int*)(void*)t != 0)
        {
            InternalDllMain(instanceHandleHelper, 1u, null);
        }
        return t;
    }

    /// <summary>
    /// Reads back both slots written by ConstructPostDllMain, so t must have been built by it
    /// first. The detach call (reason 0) is sent only when the flag at offset 0 is nonzero.
    /// </summary>
    internal unsafe static void DestroyPostDllMain(PostDllMain* t)
    {
        if (*(int*)(void*)t != 0)
        {
            InternalDllMain((HINSTANCE__*)*(int*)(void*)((nint)t + 4), 0u, null);
        }
    }

    /// <summary>
    /// Sends the attach notification with a null instance and returns t unchanged; nothing is
    /// stored in t.
    /// </summary>
    internal unsafe static PostRawDllMain* ConstructPostRawDllMain(PostRawDllMain* t)
    {
        RawDllMain(null, 1u, null);
        return t;
    }

    /// <summary>
    /// Sends the attach notification first and then hands DetachRawDllMain to _atexit_m. The
    /// reason-0 call is therefore tied to that exit list and not made here.
    /// </summary>
    internal unsafe static void InitializeRawDllMain()
    {
        RawDllMain(null, 1u, null);
        _atexit_m(&DetachRawDllMain);
    }

    internal unsafe static void DetachRawDllMain()
    {
        RawDllMain(null, 0u, null);
    }

    /// <summary>
    /// Returns true when __native_dllmain_reason is uint.MaxValue, when __native_vcclrit_reason is
    /// anything but uint.MaxValue, or when the dllmain reason is neither 1 nor 0. Example: a
    /// dllmain reason of 1 with a vcclrit reason of uint.MaxValue gives false; a dllmain reason of
    /// 2 gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1u && __native_dllmain_reason != 0u);
    }

    /// <summary>
    /// Returns 0 for any cookie; the KeepAlive call on a constant changes no state.
    /// </summary>
    internal unsafe static int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when ff() holds and bo is false, or when fg() holds, bq is false and
    /// __native_startup_state is __uninitialized. Short-circuiting means fg() is called only when
    /// the first branch fails. The byte cast reduces to the boolean expression itself.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        return (byte)((((ff() && !bo) || (fg() && !bq && __native_startup_state == __enative_startup_state.__uninitialized)) ? 1 : 0)) != 0;
    }

    /// <summary>
    /// Each Init method in this group resets one progress field to its starting value: 0 for the
    /// int flags, false for IsDefaultDomain and NotStarted for the Progress.State fields.
    /// </summary>
    internal static void InitInitialized()
    {
        Initialized = 0;
    }

    internal static void InitUninitialized()
    {
        Uninitialized = 0;
    }

    internal static void InitIsDefaultDomain()
    {
        IsDefaultDomain = false;
    }

    internal static void InitInitializedPerProcess()
    {
        InitializedPerProcess = Progress.State.NotStarted;
    }

    internal static void InitInitializedNative()
    {
        InitializedNative = Progress.State.NotStarted;
    }

    internal static void InitInitializedPerAppDomain()
    {
        InitializedPerAppDomain = Progress.State.NotStarted;
    }

    internal static void InitInitializedVtables()
    {
        InitializedVtables = Progress.State.NotStarted;
    }

    /// <summary>
    /// The message is stored before fi is called. If fi throws, a handler that reads it with
    /// GetStringRoot therefore reports this step rather than an earlier one.
    /// </summary>
    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* t)
    {
        AssignStringRoot((c*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        fi();
    }

    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(LanguageSupport* t)
    {
        // The message is assigned before the registration, so a failure inside
        // RegisterModuleUninitializer is reported as an unload-event registration failure.
        AssignStringRoot((c*)t, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }

    /// <summary>
    /// Cleanup calls this after lowering br and before deciding whether to call fz.
    /// </summary>
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback, then clears bo. When bu is set, it also calls _cexit, resets
    /// __native_startup_state to __uninitialized and clears bu, so a repeated call skips that
    /// block. bq is cleared in every case, cookie is ignored and the result is always 0. Once the
    /// state has been reset, NeedsInitialization's second branch can be true again when fg() holds.
    /// </summary>
    internal unsafe static int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        bo = false;
        if (bu)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            bu = false;
        }
        bq = false;
        return 0;
    }

    /// <summary>
    /// Runs only when Initialized is nonzero and this caller is the first to swap Uninitialized
    /// from 0 to 1. It then lowers br, runs the app-domain exit callbacks and calls fz only if the
    /// decrement reached 0. Example: if br was 2, this call leaves it at 1 and skips fz.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // Interlocked.Decrement returns the new value, so the zero test reflects this call's
            // own decrement. It is captured before the callbacks run.
            bool num = Interlocked.Decrement(ref br) == 0;
            _app_exit_callback();
            if ((byte)(num ? 1 : 0) != 0)
            {
                fz();
            }
        }
    }

    /// <summary>
    /// Undoes the br increment made by Initialize: it decrements, runs UninitializeAppDomain and
    /// calls fz when the count reaches 0. A failure during this rollback is rethrown as a nested
    /// load exception that carries both innerException and the rollback error.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Cleanup(LanguageSupport* t, Exception innerException)
    {
        try
        {
            bool num = Interlocked.Decrement(ref br) == 0;
            UninitializeAppDomain();
            if (num)
            {
                fz();
            }
        }
        catch (Exception exception)
        {
            ThrowNestedModuleLoadException(innerException, exception);
        }
        catch
        {
            // A thrown object that is not an Exception has nothing to pass on, so null takes its
            // place next to the original failure.
            ThrowNestedModuleLoadException(innerException, (Exception)null);
        }
    }

    /// <summary>
    /// Assigns a generic failure message, raises br, then calls fw with t. If anything throws, the
    /// increment is undone through Cleanup when it happened. A module load exception is then thrown
    /// with the message held in t at that moment. A step that assigned its own message before
    /// failing is therefore reported with that message.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Initialize(LanguageSupport* t)
    {
        bool flag = false;
        // Marks the following try as a constrained execution region, so the methods its handlers
        // reach are prepared before the try runs.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            AssignStringRoot((c*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The try is empty and the work sits in finally, because a finally block is not cut
            // short by a thread abort. br and flag therefore always change together, and the
            // handlers can trust flag to say whether a decrement is owed.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref br);
                flag = true;
            }
            fw(t);
        }
        catch (Exception ex)
        {
            // flag is false only if the failure came before the increment, for example from
            // AssignStringRoot. In that case there is no count to give back, and Cleanup is
            // skipped.
            if (flag)
            {
                Cleanup(t, ex);
            }
            // GetStringRoot reads the handle in t, so t must still hold the live handle created by
            // ConstructLanguageSupport at this point.
            ThrowModuleLoadException(GetStringRoot((c*)t), ex);
        }
        catch
        {
            if (flag)
            {
                Cleanup(t, (Exception)null);
            }
            ThrowModuleLoadException(GetStringRoot((c*)t), (Exception)null);
        }
    }

    /// <summary>
    /// Only creates the message handle. Initialize and the step methods then store messages in it,
    /// and DestroyLanguageSupport frees it.
    /// </summary>
    internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* t)
    {
        ConstructStringRoot((c*)t);
        return t;
    }

    internal unsafe static void DestroyLanguageSupport(LanguageSupport* t)
    {
        DestroyStringRoot((c*)t);
    }

    /// <summary>
    /// Allocates a normal GCHandle with no target and stores its value, cut to 32 bits, in t's
    /// first int. Any target assigned later stays alive until DestroyStringRoot frees the handle.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static c* ConstructStringRoot(c* t)
    {
        IntPtr intPtr = (nint)GCHandle.Alloc(null);
        *(int*)t = (int)intPtr.ToPointer();
        return t;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot. Calling this again, or calling AssignStringRoot or
    /// GetStringRoot afterwards, would rebuild a GCHandle from 0.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void DestroyStringRoot(c* t)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Free();
        *(int*)t = 0;
    }

    /// <summary>
    /// Replaces the target of the existing handle instead of allocating a new one, so repeated
    /// assignments reuse one handle. t must come from ConstructStringRoot.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static c* AssignStringRoot(c* t, string gcValue)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Target = gcValue;
        return t;
    }

    /// <summary>
    /// Casts the target back to string. After construction with no assignment the target is null,
    /// so null is returned.
    /// </summary>
    internal unsafe static string GetStringRoot(c* t)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gCHandle = (GCHandle)intPtr;
        return (string)gCHandle.Target;
    }

    /// <summary>
    /// Puts gn on the per-app-domain exit list through _atexit_m_appdomain.
    /// </summary>
    internal unsafe static void RegisterAppDomainCleanup()
    {
        _atexit_m_appdomain(&gn);
    }

    /// <summary>
    /// Calls gk only when gl() is false, then checks gl() again. The result therefore reports
    /// whether gl() holds after the attempt, not whether gk ran.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AllocGlobalLock()
    {
        if (!gl())
        {
            gk();
        }
        return gl();
    }

    /// <summary>
    /// If AllocGlobalLock succeeds, this reserves unmanaged room for 32 pointer-sized entries: 128
    /// bytes with 4-byte pointers or 256 with 8-byte pointers. It stores the encoded pointer in
    /// both cc and cd, sets cb to 32 and returns 1. Otherwise nothing is allocated and 0 is
    /// returned.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (AllocGlobalLock())
        {
            // AllocHGlobal memory is neither moved nor collected by the GC; a failed allocation
            // throws OutOfMemoryException instead of returning 0.
            IntPtr intPtr = Marshal.AllocHGlobal(32 * IntPtr.Size);
            cc = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            cd = cc;
            cb = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Per-app-domain version of _initatexit_m with the same 32-entry list.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        // Unlike _initatexit_m, this returns 1 even when AllocGlobalLock fails. In that case
        // nothing is allocated and the begin, end and size fields keep their previous values.
        if (AllocGlobalLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(32 * IntPtr.Size);
            // Begin and end receive the same encoded value, so the list starts with no entries.
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Reads the first int of g. A value of 0 gives null without touching GCHandle; any other value
    /// is turned back into a GCHandle and returned boxed as a ValueType.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static ValueType GetRootHandle(g* g)
    {
        uint num = (uint)(*(int*)g);
        if (num != 0)
        {
            IntPtr ptr = new IntPtr(num);
            return (ValueType)GCHandle.FromIntPtr(ptr);
        }
        return null;
    }

    /// <summary>
    /// Takes the module from typeof(ThisModule), so the handle belongs to the module that defines
    /// ThisModule.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming value is a metadata method token carried in a function-pointer type, not a
    /// callable address. It is cast to int, resolved against this module and replaced with the
    /// method's real entry point from GetFunctionPointer.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)(void*)methodToken).GetFunctionPointer().ToPointer();
    }

    /// <summary>
    /// Treats the derived app pointer as a CWinApp pointer and passes it to the base teardown
    /// import.
    /// </summary>
    internal unsafe static void DestroyApp(CFlipFlatFWApp* t)
    {
        DestroyWinApp((CWinApp*)t);
    }

    /// <summary>
    /// Clears the new handler with AfxSetNewHandler(0) and passes the resource id 57348 to
    /// SetRegistryKey. It then returns the result of the base InitInstance unchanged.
    /// </summary>
    internal unsafe static int AppInitInstance(CFlipFlatFWApp* t)
    {
        AfxSetNewHandler(0);
        SetRegistryKey((CWinApp*)t, 57348u);
        return InitInstance((CWinApp*)t);
    }

    /// <summary>
    /// Returns -1 without reading FilePath or Param.
    /// </summary>
    internal unsafe static int OpenCamera(CFlipFlatFW* t, sbyte* FilePath, int* Param)
    {
        return -1;
    }

    internal unsafe static void CloseCamera(CFlipFlatFW* t)
    {
    }

    /// <summary>
    /// Writes 0 to both outputs without a null check, so both pointers must be valid.
    /// </summary>
    internal unsafe static void GetImageSize(CFlipFlatFW* t, int* XSize, int* YSize)
    {
        *XSize = 0;
        *YSize = 0;
    }

    /// <summary>
    /// All four outputs are written as 0 and must point at valid storage.
    /// </summary>
    internal unsafe static void GetSubframe(CFlipFlatFW* t, int* XStart, int* YStart, int* XSize, int* YSize)
    {
        *XSize = 0;
        *YSize = 0;
        *XStart = 0;
        *YStart = 0;
    }

    /// <summary>
    /// Writes 0 to both pixel dimensions and returns 0, whatever IncludeBinning is.
    /// </summary>
    internal unsafe static ushort GetPixelSize(CFlipFlatFW* t, double* PixX, double* PixY, ushort IncludeBinning)
    {
        *PixX = 0.0;
        *PixY = 0.0;
        return 0;
    }

    /// <summary>
    /// Returns null, so a caller has to check the result before reading pixels.
    /// </summary>
    internal unsafe static ushort* GetImageBuffer(CFlipFlatFW* t)
    {
        return null;
    }

    /// <summary>
    /// Returns -1 without using any of the exposure or region arguments.
    /// </summary>
    internal unsafe static int StartExposure(CFlipFlatFW* t, uint Exposure, int XStart, int YStart, int NumX, int NumY, int BinX, int BinY, ushort Light, ushort FastReadout, ushort HoldShutterOpen)
    {
        return -1;
    }

    internal unsafe static void AbortExposure(CFlipFlatFW* t)
    {
    }

    /// <summary>
    /// Returns -1 and writes neither output, so TransferDone and PercentDone keep whatever the
    /// caller put in them.
    /// </summary>
    internal unsafe static int GetTransferStatus(CFlipFlatFW* t, ushort* TransferDone, int* PercentDone)
    {
        return -1;
    }

    /// <summary>
    /// Returns 0 whatever ControlOn, GoToAmbient and Temp are.
    /// </summary>
    internal unsafe static ushort SetCooler(CFlipFlatFW* t, ushort ControlOn, ushort GoToAmbient, double Temp)
    {
        return 0;
    }

    /// <summary>
    /// Returns -1 and leaves all four outputs untouched.
    /// </summary>
    internal unsafe static int GetCoolerStatus(CFlipFlatFW* t, CoolerState* State, double* Temp, double* TempAmbient, ushort* Power)
    {
        return -1;
    }

    /// <summary>
    /// Every output is written: sizes and bin factors become 0, and every flag becomes 0 except
    /// HasCoolerControl, which becomes 1. The flags are written through short pointers; short and
    /// ushort share 2 bytes, so a 1 reads back as 1.
    /// </summary>
    internal unsafe static void GetCapabilities(CFlipFlatFW* t, int* XSize, int* YSize, int* MaxBinFactorX, int* MaxBinFactorY, ushort* DifferentAxes, ushort* HasShutter, ushort* HasCoolerControl, ushort* PowerOfTwoBinning, ushort* HasGuiderRelays)
    {
        *XSize = 0;
        *YSize = 0;
        *MaxBinFactorX = 0;
        *MaxBinFactorY = 0;
        *(short*)(void*)DifferentAxes = 0;
        *(short*)(void*)HasShutter = 0;
        *(short*)(void*)HasCoolerControl = 1;
        *(short*)(void*)PowerOfTwoBinning = 0;
        *(short*)(void*)HasGuiderRelays = 0;
    }

    /// <summary>
    /// State and ShutterOpen are left as the caller set them.
    /// </summary>
    internal unsafe static void GetCameraState(CFlipFlatFW* t, CameraState* State, ushort* ShutterOpen)
    {
    }

    /// <summary>
    /// Returns 0 for any X and Y; no buffer is read, so out-of-range coordinates are harmless.
    /// </summary>
    internal unsafe static int GetPixelValue(CFlipFlatFW* t, int X, int Y)
    {
        return 0;
    }

    /// <summary>
    /// Returns 1 on every call.
    /// </summary>
    internal unsafe static ushort IsReady(CFlipFlatFW* t)
    {
        return 1;
    }

    /// <summary>
    /// Writes nothing to dc.
    /// </summary>
    internal unsafe static void Dump(CObject* t, CDumpContext* dc)
    {
    }

    /// <summary>
    /// Performs no checks.
    /// </summary>
    internal unsafe static void AssertValid(CObject* t)
    {
    }

    /// <summary>
    /// Neither reads from nor writes to ar.
    /// </summary>
    internal unsafe static void Serialize(CObject* t, CArchive* ar)
    {
    }
}
