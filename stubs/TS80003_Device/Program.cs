// Stand-in for the TS80003 board, for running TS80003_App where no board is
// attached. It opens a pseudo-terminal, links the program's end of it at the
// path given first on its command line (default /dev/ttyUSB0) and answers the
// bootloader protocol that Form1 sends. After each program or CRC step it
// writes the flash it holds to the file given second, if any.
using System;
using System.IO;
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace TS80003_Device
{
    static class Program
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);

        // Status words of a refused program frame
        private static readonly byte[] SW_LOCKED = { 0x69, 0x82 };
        private static readonly byte[] SW_NO_ROOM = { 0x6A, 0x84 };
        private static readonly byte[] SW_OK = { 0x90, 0x00 };

        private static int master;
        private static string flash_file;

        private static bool bootloader_mode = false;
        private static bool unlock1_done = false;
        private static bool flash_unlocked = false;

        private static byte[] flash = new byte[60 * 1024]; //60K, Form1's max_firmware_length
        private static int flash_length = 0;

        static int Main(string[] args)
        {
            string link = args.Length > 0 ? args[0] : "/dev/ttyUSB0";
            flash_file = args.Length > 1 ? args[1] : null;

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                Console.Error.WriteLine("Cannot open a pseudo-terminal");
                return 1;
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(master));

            // Hold the program's end open too, so the line stays up between its opens
            open(slave, O_RDWR | O_NOCTTY);

            File.Delete(link);
            if (symlink(slave, link) != 0)
            {
                Console.Error.WriteLine("Cannot link " + link + " to " + slave);
                return 1;
            }
            Console.WriteLine("TS80003 stand-in on " + link + " (" + slave + ")");

            while (true)
                Serve(Take(1)[0]);
        }

        private static void Serve(byte first)
        {
            if (first == 0x00)
            {
                // Mode query 00 6C: the bootloader answers 5D, the firmware says nothing
                if (Take(1)[0] == 0x6C && bootloader_mode)
                    Reply(0x5D);
            }
            else if (first == 0x7F)
            {
                // UartResetCmd: 7F A5 00 06 02 A5 A5 cs FF, the first eight bytes summing to 0
                byte[] frame = Take(8);
                byte sum = first;
                for (int i = 0; i < 7; i++)
                    sum += frame[i];
                if (sum == 0)
                    bootloader_mode = true;
            }
            else if (first == 0xA0 && bootloader_mode)
            {
                // A0 INS P1 P2 P3
                byte[] apdu = Take(4);
                switch (apdu[0])
                {
                    case 0x10: //FLASH_CONTROL1_UNLOCK
                        unlock1_done = true;
                        Reply(0x53, 0x42);
                        break;

                    case 0x12: //FLASH_CONTROL2_UNLOCK, then FLASH_CONTROL_CONFIGURE: nonce and image flags
                        Reply(0x12);
                        Take(20);
                        flash_unlocked = unlock1_done;
                        flash_length = 0;
                        Reply(SW_OK);
                        break;

                    case 0x20: //FLASH_CONTROL_PROGRAM: P3 bytes at the next address
                        Reply(0x20);
                        byte[] data = Take(apdu[3]);
                        if (!flash_unlocked)
                        {
                            Reply(SW_LOCKED);
                            break;
                        }
                        if (flash_length + data.Length > flash.Length)
                        {
                            Reply(SW_NO_ROOM);
                            break;
                        }
                        Array.Copy(data, 0, flash, flash_length, data.Length);
                        flash_length += data.Length;
                        SaveFlash();
                        Reply(SW_OK);
                        break;

                    case 0x21: //CRC32 Read
                        uint crc = Crc32.HashToUInt32(new ReadOnlySpan<byte>(flash, 0, flash_length));
                        SaveFlash();
                        Reply((byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc, 0x90, 0x00);
                        break;
                }
            }
        }

        private static void SaveFlash()
        {
            if (flash_file != null)
                using (FileStream f = File.Create(flash_file))
                    f.Write(flash, 0, flash_length);
        }

        // Reads exactly n bytes from the line
        private static byte[] Take(int n)
        {
            byte[] buf = new byte[n];
            byte[] chunk = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = read(master, chunk, (IntPtr)(n - got));
                if (r <= 0)
                    throw new IOException("Pseudo-terminal read failed, errno " + Marshal.GetLastWin32Error());
                Array.Copy(chunk, 0, buf, got, r);
                got += r;
            }
            return buf;
        }

        // Each reply goes out in one write
        private static void Reply(params byte[] reply)
        {
            write(master, reply, (IntPtr)reply.Length);
        }
    }
}
