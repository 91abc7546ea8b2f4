/*
 * Exercises the static Module1 load and unload sequence, its exit lists, handle helpers and entry
 * stubs through xUnit facts. Module1 keeps its state in static fields, so the assembly attribute
 * turns off parallel runs, and facts that change a counter, reason or flag put it back for the
 * facts after them. A load pairs ConstructLanguageSupport with Initialize, and a successful load
 * is undone with DomainUnload and then DestroyLanguageSupport, in that order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using b;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlipFlatFW.Tests
{
    // Module1 keeps its state in statics, as the module does per process: each test leaves it unloaded.
    public unsafe class Module1Tests
    {
        /// <summary>
        /// A fixed instance value passed to InternalDllMain; ConstructPostDllMain stores the same
        /// number, which the PostDllMain fact reads back from the record's second int.
        /// </summary>
        private static readonly HINSTANCE__* Instance = (HINSTANCE__*)0x10000000;
        /// <summary>
        /// Records which exit callbacks ran and in what order, and is cleared before each list is
        /// run. First and Second must be static because they are passed as function pointers.
        /// </summary>
        private static readonly List<string> Ran = new List<string>();

        private static void First() => Ran.Add("first");
        private static void Second() => Ran.Add("second");
        private static int Answer() => 42;

        /// <summary>
        /// ConstructLanguageSupport must come before Initialize, which leaves its stage messages in
        /// the support record that the facts read back.
        /// </summary>
        private static void Load(LanguageSupport* support)
        {
            Module1.ConstructLanguageSupport(support);
            Module1.Initialize(support);
        }

        [Fact]
        public void LoadRunsEveryStageAndCountsTheModuleLive()
        {
            LanguageSupport support;
            Load(&support);
            try
            {
                // The message left in the support record names the last stage Initialize entered,
                // so it mentions the unload-event registration even though the load succeeded.
                Assert.Equal("The C++ module failed to load during registration for the unload events.\n", Module1.GetStringRoot((c*)&support));
                Assert.Equal(1, Module1.br);
                Assert.Equal(1, Module1.Initialized);
                Assert.Equal(Progress.State.Finished, Module1.InitializedPerProcess);
                Assert.Equal(Progress.State.Finished, Module1.InitializedNative);
                Assert.Equal(Progress.State.Finished, Module1.InitializedPerAppDomain);
                Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
                Assert.False(Module1.NeedsInitialization());
            }
            finally
            {
                // Unloading before destroying the support record returns the statics to the
                // unloaded state that the other facts start from.
                Module1.DomainUnload(null, EventArgs.Empty);
                Module1.DestroyLanguageSupport(&support);
            }
        }

        [Fact]
        public void UnloadWorksOnlyAfterALoadAndOnlyOnce()
        {
            // With Initialized at 0, DomainUnload does nothing, so Uninitialized stays 0.
            Module1.Initialized = 0;
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(0, Module1.Uninitialized);

            LanguageSupport support;
            Load(&support);
            // After a real load, one unload sets Uninitialized to 1, takes br from 1 to 0 and
            // resets the per-domain and native states, so NeedsInitialization is true again.
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(1, Module1.Uninitialized);
            Assert.Equal(0, Module1.br);
            Assert.Equal(Progress.State.NotStarted, Module1.InitializedPerAppDomain);
            Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
            Assert.True(Module1.NeedsInitialization());
            // The raw DllMain detach queued at load has run.
            Assert.Equal(0, Module1.RawDllMain(null, 0u, null));

            // A second unload is refused because Uninitialized is already 1, so br set to 5 stays
            // 5. It goes back to 0 for the facts that follow.
            Module1.br = 5;
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(5, Module1.br);
            Module1.br = 0;
            Module1.DestroyLanguageSupport(&support);
        }

        [Fact]
        public void OnlyTheLastUnloadTearsDownTheProcessState()
        {
            // Starting br at 1 makes the load raise it to 2. The first unload brings it to 1 and
            // keeps the native state. Only after Uninitialized is cleared does a second unload
            // reach 0 and reset the native startup state.
            Module1.br = 1;
            LanguageSupport support;
            Load(&support);
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(1, Module1.br);
            Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);

            Module1.Uninitialized = 0;
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(0, Module1.br);
            Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
            Module1.DestroyLanguageSupport(&support);
        }

        [Fact]
        public void FailedLoadReleasesItsCountAndEndsInAnException()
        {
            // A stackalloc pointer, unlike the address of a local, can be captured by the lambda
            // passed to Assert.Throws.
            LanguageSupport* support = stackalloc LanguageSupport[1];
            Module1.ConstructLanguageSupport(support);
            // A DllMain reason of 1 is the value the guard fact shows IsSafeForManagedCode
            // refusing; here it sends Initialize down its failure path.
            Module1.__native_dllmain_reason = 1u;
            try
            {
                // ThrowModuleLoadException belongs to the host, which is not here.
                Assert.Throws<EntryPointNotFoundException>(() => Module1.Initialize(support));
            }
            finally
            {
                // uint.MaxValue is the resting reason that the other facts' loads expect.
                Module1.__native_dllmain_reason = uint.MaxValue;
            }
            // The failed load gives back what it counted, leaves Initialized at 0 and replaces the
            // stage message with the plain failure text.
            Assert.Equal(0, Module1.br);
            Assert.Equal(0, Module1.Initialized);
            Assert.Equal("The C++ module failed to load.\n", Module1.GetStringRoot((c*)support));
            Module1.DestroyLanguageSupport(support);
        }

        [Fact]
        public void GuardsFollowTheDllMainReasonAndStartupFlags()
        {
            // With both reasons at uint.MaxValue, managed code is allowed. Reason 1 is refused
            // unless the vcclrit reason is also 1, and reason 2 is allowed.
            Assert.True(Module1.IsSafeForManagedCode());
            Module1.__native_dllmain_reason = 1u;
            Assert.False(Module1.IsSafeForManagedCode());
            Module1.__native_vcclrit_reason = 1u;
            Assert.True(Module1.IsSafeForManagedCode());
            Module1.__native_vcclrit_reason = uint.MaxValue;
            Module1.__native_dllmain_reason = 2u;
            Assert.True(Module1.IsSafeForManagedCode());
            Module1.__native_dllmain_reason = uint.MaxValue;

            // The traced cases: bo and bq both set gives false. bo set with bq clear gives true
            // while the native state is uninitialized, and false once it is initialized.
            Module1.bo = true;
            Module1.bq = true;
            Assert.False(Module1.NeedsInitialization());
            Module1.bq = false;
            Assert.True(Module1.NeedsInitialization());
            Module1.__native_startup_state = __enative_startup_state.__initialized;
            Assert.False(Module1.NeedsInitialization());
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Module1.bo = false;

            // Both Init methods reset their field to NotStarted or false, whatever it held before.
            Module1.InitializedNative = Progress.State.Finished;
            Module1.IsDefaultDomain = true;
            Module1.InitInitializedNative();
            Module1.InitIsDefaultDomain();
            Assert.Equal(Progress.State.NotStarted, Module1.InitializedNative);
            Assert.False(Module1.IsDefaultDomain);
        }

        [Fact]
        public void PostDllMainRecordHoldsTheFlagAndHandleForItsDetach()
        {
            // ConstructPostDllMain returns its argument and fills the record with 1 in its first
            // int and the Instance value in its second. Destroying it detaches, after which
            // InternalDllMain answers 0.
            PostDllMain record;
            Assert.True(Module1.ConstructPostDllMain(&record) == &record);
            Assert.Equal(1, ((int*)&record)[0]);
            Assert.Equal(0x10000000, ((int*)&record)[1]);
            Module1.DestroyPostDllMain(&record);
            Assert.Equal(0, Module1.InternalDllMain(Instance, 0u, null));

            // A record whose flag is clear made no attach, so destroying it detaches nothing.
            Module1.ConstructPostDllMain(&record);
            ((int*)&record)[0] = 0;
            Module1.DestroyPostDllMain(&record);
            // With no detach run, the same InternalDllMain call answers 1 instead of 0.
            Assert.Equal(1, Module1.InternalDllMain(Instance, 0u, null));

            PostRawDllMain raw;
            Assert.True(Module1.ConstructPostRawDllMain(&raw) == &raw);
            Assert.Equal(1, Module1.RawDllMain(null, 0u, null));
        }

        [Fact]
        public void ExitListsHoldThirtyTwoEntriesAndRunNewestFirstOnce()
        {
            Ran.Clear();
            // Opening the list returns 1 and sets cb to 32. The registrations below number 1 + 30
            // + 1 = 32, so the 33rd returns -1.
            Assert.Equal(1, Module1._initatexit_m());
            Assert.Equal(32u, Module1.cb);
            Assert.Equal(0, Module1._atexit_m(&First));
            for (int i = 1; i < 31; i++)
            {
                Assert.Equal(0, Module1._atexit_m(&First));
            }
            Assert.Equal(0, Module1._atexit_m(&Second));
            Assert.Equal(-1, Module1._atexit_m(&Second));
            // Calling the exit callback twice still runs only 32 callbacks, newest first: Second
            // lands at index 0 and the earliest First at index 31.
            Module1._exit_callback();
            Module1._exit_callback();
            Assert.Equal(32, Ran.Count);
            Assert.Equal("second", Ran[0]);
            Assert.Equal("first", Ran[31]);

            Ran.Clear();
            Assert.Equal(1, Module1._initatexit_app_domain());
            Module1._atexit_m_appdomain(&First);
            Module1._atexit_m_appdomain(&Second);
            // UninitializeAppDomain runs the per-domain list newest first, resets the state to
            // NotStarted and leaves the list refusing further registrations with -1.
            Module1.InitializedPerAppDomain = Progress.State.Finished;
            Module1.RegisterAppDomainCleanup();
            Module1.UninitializeAppDomain();
            Assert.Equal(new[] { "second", "first" }, Ran);
            Assert.Equal(Progress.State.NotStarted, Module1.InitializedPerAppDomain);
            Assert.Equal(-1, Module1._atexit_m_appdomain(&First));
        }

        [Fact]
        public void StringRootKeepsTheLastAssignedString()
        {
            c root;
            Module1.ConstructStringRoot(&root);
            // A new root reads null. After two assignments only the later string is held, and
            // destroying the root zeroes its first int.
            Assert.Null(Module1.GetStringRoot(&root));
            Module1.AssignStringRoot(&root, "stage one");
            Module1.AssignStringRoot(&root, "stage two");
            Assert.Equal("stage two", Module1.GetStringRoot(&root));
            Module1.DestroyStringRoot(&root);
            Assert.Equal(0, *(int*)&root);
        }

        [Fact]
        public void RootHandleIsNullForZeroAndTheHandleOtherwise()
        {
            // The slot holds a handle value as an int: 0 reads back as null, and anything else
            // reads back as the GCHandle it encodes.
            int slot = 0;
            Assert.Null(Module1.GetRootHandle((g*)&slot));
            GCHandle handle = GCHandle.Alloc("root");
            slot = (int)GCHandle.ToIntPtr(handle);
            Assert.Equal("root", ((GCHandle)Module1.GetRootHandle((g*)&slot)).Target);
            handle.Free();
        }

        [Fact]
        public void ResolveMethodTurnsATokenIntoACallablePointer()
        {
            Assert.Equal(typeof(ThisModule).Module.ModuleHandle, Module1.GetThisModuleHandle());
            // The metadata token of IsSafeForManagedCode goes in where a function pointer is
            // expected, and ResolveMethod turns it into a callable pointer. With the resting
            // reasons, the call returns true.
            int token = typeof(Module1).GetMethod("IsSafeForManagedCode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MetadataToken;
            var method = (delegate*<bool>)Module1.ResolveMethod((delegate*<void*>)token);
            Assert.True(method());
        }

        [Fact]
        public void AppInitInstanceReturnsInitInstanceAndDestroyEndsTheApp()
        {
            CFlipFlatFWApp app;
            // AppInitInstance returns 1, while InitInstance on the same record returns 0 once
            // DestroyApp has run.
            Assert.Equal(1, Module1.AppInitInstance(&app));
            Assert.Equal(0, Module1.AfxSetNewHandler(0));
            Module1.DestroyApp(&app);
            Assert.Equal(0, Module1.InitInstance((CWinApp*)&app));
        }

        [Fact]
        public void CameraEntriesAnswerWhatTheirBodiesGive()
        {
            CFlipFlatFW camera;
            // Every output starts at 7 so each entry shows which outputs it writes. GetSubframe
            // zeroes all four, GetTransferStatus leaves percent at 7, and GetCapabilities writes 0
            // everywhere except the cooler flag, which gets 1.
            int x = 7, y = 7, xStart = 7, yStart = 7, binX = 7, binY = 7, percent = 7;
            double pixX = 7, pixY = 7;
            ushort axes = 7, shutter = 7, cooler = 7, powerOfTwo = 7, relays = 7, done = 7;
            Assert.Equal(-1, Module1.OpenCamera(&camera, null, null));
            Module1.GetSubframe(&camera, &xStart, &yStart, &x, &y);
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { xStart, yStart, x, y });
            Assert.Equal(0, Module1.GetPixelSize(&camera, &pixX, &pixY, 1));
            Assert.True(Module1.GetImageBuffer(&camera) == null);
            Assert.Equal(-1, Module1.StartExposure(&camera, 1000, 0, 0, 10, 10, 1, 1, 1, 0, 0));
            Assert.Equal(-1, Module1.GetTransferStatus(&camera, &done, &percent));
            Assert.Equal(7, percent);
            Assert.Equal(0, Module1.SetCooler(&camera, 1, 0, -10));
            Assert.Equal(-1, Module1.GetCoolerStatus(&camera, null, null, null, null));
            Module1.GetCapabilities(&camera, &x, &y, &binX, &binY, &axes, &shutter, &cooler, &powerOfTwo, &relays);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 0, 0 }, new[] { x, y, binX, binY, axes, shutter, cooler, powerOfTwo, relays });
            Assert.Equal(0, Module1.GetPixelValue(&camera, 3, 4));
            Assert.Equal(1, Module1.IsReady(&camera));
        }
    }
}
