/*
 * Drives the module's managed entry points in the order a host would. It builds the
 * language-support block and initializes with it, then prints the load counters and stage states.
 * Next it builds and destroys one PostDllMain record, runs the app's init, and opens one camera to
 * call the camera entries on it before closing it. Teardown runs in reverse: the app is destroyed,
 * the domain-unload handler is called, and the support block goes last. All native objects are
 * locals on Main's stack and are passed by address.
 */
using System;
using b;

// Does the host's part: loads the module's managed half, starts its app object, calls each camera
// entry and prints its answer, then unloads the module. Run with mono.
internal static unsafe class Program
{
    private static void Main()
    {
        LanguageSupport support;
        // The support block must be constructed before Initialize reads it, and it stays alive
        // until the destroy call at the very end of Main.
        Module1.ConstructLanguageSupport(&support);
        Module1.Initialize(&support);
        Console.WriteLine($"Load: \"{Module1.GetStringRoot((c*)&support).TrimEnd()}\", live {Module1.br}, initialized {Module1.Initialized}");
        Console.WriteLine($"Stages: per-process {Module1.InitializedPerProcess}, native {Module1.InitializedNative}, per-app-domain {Module1.InitializedPerAppDomain}");

        PostDllMain record;
        Module1.ConstructPostDllMain(&record);
        Console.WriteLine($"PostDllMain: module DLL {((int*)&record)[0]}, instance 0x{((int*)&record)[1]:X}");
        Module1.DestroyPostDllMain(&record);

        CFlipFlatFWApp app;
        Console.WriteLine($"AppInitInstance: {Module1.AppInitInstance(&app)}");

        CFlipFlatFW camera;
        // Every out value starts at 7, so a 7 printed after a call shows a field that the call did
        // not write.
        int xSize = 7, ySize = 7, xStart = 7, yStart = 7, maxBinX = 7, maxBinY = 7, percent = 7;
        double pixX = 7, pixY = 7, temp = 7, ambient = 7;
        ushort differentAxes = 7, shutter = 7, cooler = 7, powerOfTwo = 7, relays = 7, done = 7, power = 7, shutterOpen = 7;
        CoolerState coolerState = 0;
        CameraState cameraState = 0;
        Console.WriteLine($"OpenCamera: {Module1.OpenCamera(&camera, null, null)}");
        Module1.GetImageSize(&camera, &xSize, &ySize);
        Console.WriteLine($"GetImageSize: {xSize} x {ySize}");
        Module1.GetSubframe(&camera, &xStart, &yStart, &xSize, &ySize);
        Console.WriteLine($"GetSubframe: ({xStart}, {yStart}) {xSize} x {ySize}");
        Console.WriteLine($"GetPixelSize: {Module1.GetPixelSize(&camera, &pixX, &pixY, 1)}, {pixX} x {pixY}");
        Console.WriteLine($"GetImageBuffer: {(IntPtr)Module1.GetImageBuffer(&camera)}");
        Console.WriteLine($"StartExposure: {Module1.StartExposure(&camera, 1000, 0, 0, 100, 100, 1, 1, 1, 0, 0)}");
        Module1.AbortExposure(&camera);
        Console.WriteLine($"GetTransferStatus: {Module1.GetTransferStatus(&camera, &done, &percent)}");
        Console.WriteLine($"SetCooler: {Module1.SetCooler(&camera, 1, 0, -10.0)}");
        Console.WriteLine($"GetCoolerStatus: {Module1.GetCoolerStatus(&camera, &coolerState, &temp, &ambient, &power)}");
        Module1.GetCapabilities(&camera, &xSize, &ySize, &maxBinX, &maxBinY, &differentAxes, &shutter, &cooler, &powerOfTwo, &relays);
        Console.WriteLine($"GetCapabilities: {xSize} x {ySize}, bin {maxBinX}/{maxBinY}, axes {differentAxes}, shutter {shutter}, cooler {cooler}, power of two {powerOfTwo}, relays {relays}");
        Module1.GetCameraState(&camera, &cameraState, &shutterOpen);
        Console.WriteLine($"GetPixelValue: {Module1.GetPixelValue(&camera, 1, 1)}");
        Console.WriteLine($"IsReady: {Module1.IsReady(&camera)}");
        Module1.Dump(null, null);
        Module1.AssertValid(null);
        Module1.Serialize(null, null);
        Module1.CloseCamera(&camera);

        Module1.DestroyApp(&app);
        // Called by hand with a null sender, and before the counters are read, so the next line
        // prints the state after unload and not before it.
        Module1.DomainUnload(null, EventArgs.Empty);
        Console.WriteLine($"Unload: live {Module1.br}, uninitialized {Module1.Uninitialized}, native startup {Module1.__native_startup_state}");
        Module1.DestroyLanguageSupport(&support);
    }
}
