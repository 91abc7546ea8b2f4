/*
 * Connects to the panel either through FindFlipFlat or on the named port, then runs the remaining
 * arguments in order as commands on that connection, printing each result. Commands run whether or
 * not connecting succeeded. Each command has its own try block, so a failing one prints its
 * exception type and message and the rest still run.
 */
using System;
using System.Threading;
using FlipFlatLibrary;

// Usage: FlipFlatExample PORT|find [command ...]
// Commands: ping open close light-on light-off halt resume status brightness [N] version wait disconnect
var flipFlat = new FlipFlatLib();
Console.WriteLine($"LibVersion: {flipFlat.LibVersion}");

if (args.Length == 0)
{
    Console.WriteLine("usage: FlipFlatExample PORT|find [command ...]");
    return;
}
if (args[0] == "find")
{
    Console.WriteLine($"FindFlipFlat: {flipFlat.FindFlipFlat()} {flipFlat.FfComPortName}");
}
else
{
    Console.WriteLine($"ConnectOnPort({args[0]}): {flipFlat.ConnectOnPort(args[0])} {flipFlat.FfComPortName}");
}

for (int i = 1; i < args.Length; i++)
{
    try
    {
        switch (args[i])
        {
            case "ping": Console.WriteLine($"Ping: {flipFlat.Ping()}"); break;
            case "open": Console.WriteLine($"OpenCover: {flipFlat.OpenCover()}"); break;
            case "close": Console.WriteLine($"CloseCover: {flipFlat.CloseCover()}"); break;
            case "light-on": Console.WriteLine($"TurnLightOn: {flipFlat.TurnLightOn()}"); break;
            case "light-off": Console.WriteLine($"TurnLightOff: {flipFlat.TurnLightOff()}"); break;
            case "halt": Console.WriteLine($"Halt: {flipFlat.Halt()}"); break;
            case "resume": Console.WriteLine($"Resume: {flipFlat.Resume()}"); break;
            case "status":
                Console.WriteLine($"IsCoverOpen: {flipFlat.IsCoverOpen}, IsCoverClosed: {flipFlat.IsCoverClosed}, " +
                    $"IsCoverMoving: {flipFlat.IsCoverMoving}, IsTimeout: {flipFlat.IsTimeout}, IsLightOn: {flipFlat.IsLightOn}");
                break;
            case "brightness":
                // The next argument is taken as the value only when it parses as an integer, and
                // it is then skipped. Otherwise the current brightness is read and the next
                // argument is treated as a command, so "brightness 40 status" sets 40 and then
                // prints the status.
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out int value))
                {
                    flipFlat.Brightness = value;
                    Console.WriteLine($"Brightness = {value}");
                    i++;
                }
                else
                {
                    Console.WriteLine($"Brightness: {flipFlat.Brightness}");
                }
                break;
            case "version": Console.WriteLine($"FwVersion: {flipFlat.FwVersion}"); break;
            // Pauses for one second between commands, so the commands after it see the device one
            // second later.
            case "wait": Thread.Sleep(1000); Console.WriteLine("waited 1 s"); break;
            case "disconnect": Console.WriteLine($"Disconnect: {flipFlat.Disconnect()}"); break;
            default: Console.WriteLine($"unknown command {args[i]}"); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{args[i]}: {ex.GetType().Name}: {ex.Message}");
    }
}
