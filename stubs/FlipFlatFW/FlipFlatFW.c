/* Stand-in for the native half of the FlipFlatFW module (MFC and the C runtime it links), built
   with gcc into libFlipFlatFW.so. It exports only the natives that Module1's managed code calls. */
#include <stdint.h>
#include <stdio.h>

/* The module's instance handle: the usual base of a 32-bit DLL, so it fits the 32-bit records. */
#define MODULE_INSTANCE ((void *)0x10000000)

static int attached;
static int raw_attached;
static void *uninitializer;
static uintptr_t pointer_cookie = 0x5A5A5A5Au;
static unsigned registry_key;

int AfxIsModuleDll(void) { return 1; }

void *AfxGetInstanceHandleHelper(void) { return MODULE_INSTANCE; }

/* Attach (1) and detach (0) of the module; a detach without an attach, or for another instance, fails. */
int InternalDllMain(void *instance, unsigned reason, void *reserved)
{
    (void)reserved;
    if (instance != MODULE_INSTANCE) return 0;
    if (reason == 1) { attached++; return 1; }
    if (reason == 0 && attached > 0) { attached--; return 1; }
    return reason > 1;
}

int RawDllMain(void *instance, unsigned reason, void *reserved)
{
    (void)instance; (void)reserved;
    if (reason == 1) { raw_attached++; return 1; }
    if (reason == 0 && raw_attached > 0) { raw_attached--; return 1; }
    return reason > 1;
}

/* Keeps the handler that the host calls when the module unloads. */
void RegisterModuleUninitializer(void *handler) { uninitializer = handler; }

/* Ends the C runtime without ending the process: flushes its streams. */
void _cexit(void) { fflush(NULL); }

void *_encode_pointer(void *pointer) { return (void *)((uintptr_t)pointer ^ pointer_cookie); }

void *_decode_pointer(void *pointer) { return (void *)((uintptr_t)pointer ^ pointer_cookie); }

void SetRegistryKey(void *app, unsigned registry_key_id) { (void)app; registry_key = registry_key_id; }

/* The application initializes once its settings have a registry key. */
int InitInstance(void *app) { (void)app; return registry_key != 0; }

void DestroyWinApp(void *app) { (void)app; registry_key = 0; }
