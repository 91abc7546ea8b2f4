/*
 * Runs FlipFlatLib against a separate device process started by a class fixture that all facts of
 * the class share. xUnit builds the test class anew for each fact, so every fact gets its own
 * FlipFlatLib, connected on COM97 in the constructor and disconnected in Dispose. The device
 * process and its cover and light state carry over from fact to fact. The timeout fact starts a
 * second device of its own on COM96 and pauses it with signals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FlipFlatLibrary;
using Xunit;

namespace Parts.Tests
{
    // Runs the device stand-in on a pseudo-terminal linked as COM97 in the test folder.
    public sealed class FlipFlatDeviceFixture : IDisposable
    {
        public const string Port = "COM97";
        public readonly Process Device;
        private readonly string port;

        /// <summary>
        /// xUnit uses the parameterless constructor for the shared fixture; the other one lets a
        /// fact start a private device on another port.
        /// </summary>
        public FlipFlatDeviceFixture() : this(Port)
        {
        }

        internal FlipFlatDeviceFixture(string port)
        {
            this.port = port;
            // The library waits on the caller's thread for a reply raised on the thread pool within
            // 50 ms; the test runner's own pool threads must not delay it.
            ThreadPool.SetMinThreads(16, 16);
            string dll = typeof(FlipFlatDevice.Program).Assembly.Location;
            // The device program runs through dotnet with the port as its argument. Reading one
            // line of its output blocks until the process has written that line, so the
            // constructor returns only after that.
            Device = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { RedirectStandardOutput = true });
            Device.StandardOutput.ReadLine();
        }

        public void Signal(string signal)
        {
            // Runs the system kill command with a signal name such as STOP or CONT and waits for
            // it, so the signal has been sent by the time this returns.
            Process.Start("kill", $"-{signal} {Device.Id}").WaitForExit();
        }

        public void Dispose()
        {
            Device.Kill();
            Device.WaitForExit();
            // The port name is a relative path, so this removes it from the current folder once
            // the process is gone.
            File.Delete(port);
        }
    }

    public class FlipFlatLibTests : IClassFixture<FlipFlatDeviceFixture>, IDisposable
    {
        private readonly FlipFlatLib flipFlat = new FlipFlatLib();

        public FlipFlatLibTests(FlipFlatDeviceFixture device)
        {
            Assert.True(flipFlat.ConnectOnPort(FlipFlatDeviceFixture.Port));
        }

        public void Dispose()
        {
            flipFlat.Disconnect();
        }

        private bool WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about 5 s, then makes one last check, so a condition
            // met during the final sleep still counts.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void ConnectOnPortTakesABareNumberAsComPort()
        {
            flipFlat.Disconnect();
            // A bare number becomes the COM-prefixed port name.
            Assert.True(flipFlat.ConnectOnPort("97"));
            Assert.Equal("COM97", flipFlat.FfComPortName);
        }

        [Fact]
        public void PingIsAnswered()
        {
            Assert.True(flipFlat.Ping());
        }

        [Fact]
        public void CoverOpensAndClosesThroughMoving()
        {
            Assert.True(flipFlat.OpenCover());
            Assert.True(flipFlat.IsCoverMoving);
            Assert.False(flipFlat.IsCoverClosed);
            Assert.True(WaitUntil(() => flipFlat.IsCoverOpen));
            Assert.False(flipFlat.IsCoverMoving);
            Assert.False(flipFlat.IsTimeout);

            Assert.True(flipFlat.CloseCover());
            Assert.True(WaitUntil(() => flipFlat.IsCoverClosed));
            Assert.False(flipFlat.IsCoverOpen);
        }

        [Fact]
        public void LightTurnsOnAndOff()
        {
            Assert.True(flipFlat.TurnLightOn());
            Assert.True(flipFlat.IsLightOn);
            Assert.True(flipFlat.TurnLightOff());
            Assert.False(flipFlat.IsLightOn);
        }

        [Fact]
        public void HaltStopsTheCoverAndResumeFinishesTheMove()
        {
            // The cover is closed first, so the open move is halted partway with neither end
            // reached.
            flipFlat.CloseCover();
            WaitUntil(() => flipFlat.IsCoverClosed);
            flipFlat.OpenCover();
            Assert.True(flipFlat.Halt());
            Assert.False(flipFlat.IsCoverMoving);
            Assert.False(flipFlat.IsCoverOpen);
            Assert.False(flipFlat.IsCoverClosed);

            Assert.True(flipFlat.Resume());
            Assert.True(flipFlat.IsCoverMoving);
            Assert.True(WaitUntil(() => flipFlat.IsCoverOpen));
        }

        [Fact]
        public void BrightnessIsSetAndReadAndCappedAt255()
        {
            flipFlat.Brightness = 7;
            Assert.Equal(7, flipFlat.Brightness);
            flipFlat.Brightness = 300;
            Assert.Equal(255, flipFlat.Brightness);
        }

        [Fact]
        public void FirmwareVersionIsDotted()
        {
            Assert.Equal("1.2.3", flipFlat.FwVersion);
        }

        [Fact]
        public void LibVersionNamesTheAssemblyVersion()
        {
            Assert.Equal("Version 1.0.0.0", flipFlat.LibVersion);
        }

        [Fact]
        public void CommandAfterDisconnectThrowsPortClosed()
        {
            Assert.True(flipFlat.Disconnect());
            // With the port closed, the next command throws instead of returning false.
            Assert.Throws<InvalidOperationException>(() => flipFlat.Ping());
            // The busy flag was released, so the library works again once reconnected.
            Assert.True(flipFlat.ConnectOnPort(FlipFlatDeviceFixture.Port));
            Assert.True(flipFlat.Ping());
        }

        [Fact]
        public void NoReplyWithinTheWaitGivesFalseAndALateReplyAnswersNothing()
        {
            // A device of its own, stopped and continued with signals
            using var device = new FlipFlatDeviceFixture("COM96");
            var flipFlat = new FlipFlatLib();
            Assert.True(flipFlat.ConnectOnPort("COM96"));
            // A stopped device cannot answer within the wait, so both commands return false.
            device.Signal("STOP");
            Assert.False(flipFlat.Ping());
            Assert.False(flipFlat.TurnLightOn());
            device.Signal("CONT");
            // The late replies arrive now; they must not answer, or hold up, the next commands.
            Thread.Sleep(500);
            // The light command still took effect once the device resumed, even though its reply
            // came too late to count.
            Assert.True(flipFlat.IsLightOn);
            Assert.True(flipFlat.Ping());
            flipFlat.Disconnect();

            device.Signal("STOP");
            // Connecting to a stopped device fails, so ConnectOnPort needs an answer before it
            // reports success. The using declaration kills the stopped process at the end.
            Assert.False(new FlipFlatLib().ConnectOnPort("COM96"));
        }

        [Fact]
        public void FindFlipFlatComesBackFalseWithNoDeviceListed()
        {
            var finder = new FlipFlatLib();
            // FindFlipFlat runs on a task, so a search that never returns fails the fact after 60
            // s instead of blocking the whole run.
            Task<bool> search = Task.Run(finder.FindFlipFlat);
            Assert.True(search.Wait(TimeSpan.FromSeconds(60)), "FindFlipFlat did not come back");
            Assert.False(search.Result);
        }
    }
}
