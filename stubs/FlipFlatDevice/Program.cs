// Stand-in for the cover-and-light panel that FlipFlatLib drives over a serial port. It opens a
// pseudo-terminal, links it under the port name given on the command line (for example COM7 in
// the current folder) and answers the library's wire protocol from its own state until stopped.
// A request is ">" + letter + three characters + CR; a reply is "*" + letter + device id + status + LF.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FlipFlatDevice
{
    public static class Program
    {
        private const string DeviceId = "99";
        private const string FirmwareVersion = "123";
        private static readonly TimeSpan MoveTime = TimeSpan.FromMilliseconds(500);

        // Cover: '0' between (halted), '1' closed, '2' open
        private static char cover = '1';
        private static char target = '1';
        private static DateTime moveEnd = DateTime.MinValue;
        private static bool moving;
        private static bool lightOn;
        private static int brightness;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FlipFlatDevice PORTNAME   (for example COM7)");
                return 2;
            }

            const int O_RDWR = 2, O_NOCTTY = 0x100;
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                Console.Error.WriteLine("cannot open a pseudo-terminal: errno " + Marshal.GetLastWin32Error());
                return 1;
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            string link = Path.GetFullPath(args[0]);
            File.Delete(link);
            File.CreateSymbolicLink(link, slave);
            using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => File.Delete(link));
            using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => File.Delete(link));
            Console.WriteLine($"FlipFlatDevice on {args[0]} -> {slave}");

            var request = new StringBuilder();
            var buffer = new byte[64];
            while (true)
            {
                nint n = read(master, buffer, buffer.Length);
                if (n <= 0)
                {
                    // No program holds the port open yet (EIO): wait for one.
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    char ch = (char)buffer[i];
                    if (ch == '>')
                    {
                        request.Clear();
                    }
                    request.Append(ch);
                    if (ch == '\r' && request.Length == 6 && request[0] == '>')
                    {
                        byte[] reply = Encoding.ASCII.GetBytes(Answer(request.ToString(1, 4)) + "\n");
                        write(master, reply, reply.Length);
                        request.Clear();
                    }
                }
            }
        }

        // Computes the reply to one four-character command from the panel's state.
        private static string Answer(string command)
        {
            DateTime now = DateTime.UtcNow;
            if (moving && now >= moveEnd)
            {
                moving = false;
                cover = target;
            }

            char letter = command[0];
            string status = "000";
            switch (letter)
            {
                case 'P':
                    break;
                case 'O':
                case 'C':
                    target = letter == 'O' ? '2' : '1';
                    if (cover != target)
                    {
                        StartMove(now);
                    }
                    break;
                case 'H':
                    if (moving)
                    {
                        moving = false;
                        cover = '0';
                    }
                    break;
                case 'R':
                    if (!moving && cover != target)
                    {
                        StartMove(now);
                    }
                    break;
                case 'L':
                    lightOn = true;
                    break;
                case 'D':
                    lightOn = false;
                    break;
                case 'B':
                    if (int.TryParse(command.Substring(1), out int value))
                    {
                        brightness = Math.Min(value, 255);
                    }
                    status = brightness.ToString("000");
                    break;
                case 'J':
                    status = brightness.ToString("000");
                    break;
                case 'S':
                    status = $"{(moving ? '1' : '0')}{(lightOn ? '1' : '0')}{cover}";
                    break;
                case 'V':
                    status = FirmwareVersion;
                    break;
            }
            return "*" + letter + DeviceId + status;
        }

        private static void StartMove(DateTime now)
        {
            moving = true;
            cover = '0';
            moveEnd = now + MoveTime;
        }
    }
}
