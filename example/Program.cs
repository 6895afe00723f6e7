/*
 * Command-line driver for the Sync entry points: the first argument picks one of four operations,
 * data crosses into and out of unmanaged memory, and the numeric result code goes to standard
 * error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SeltaTra.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            int result;
            // With no arguments args[0] throws; an unknown command exits with 2 and prints
            // nothing, while every known one exits with 0 whatever result code it printed.
            switch (args[0])
            {
                case "do":
                    byte[] bytes = File.ReadAllBytes(args[1]);
                    IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, memory, bytes.Length);
                    result = Sync.kolektor_do(memory, bytes.Length);
                    Marshal.FreeHGlobal(memory);
                    break;
                case "od":
                    result = Sync.kolektor_od(out IntPtr buffer, out int length);
                    // Only on result 0 is the returned buffer read, copied to stdout as raw bytes
                    // and released here with FreeHGlobal.
                    if (result == 0)
                    {
                        byte[] received = new byte[length];
                        Marshal.Copy(buffer, received, 0, length);
                        Marshal.FreeHGlobal(buffer);
                        Console.OpenStandardOutput().Write(received, 0, length);
                    }
                    break;
                case "usun_do":
                    result = Sync.usun_kolektor_do();
                    break;
                case "usun_od":
                    result = Sync.usun_kolektor_od();
                    break;
                default:
                    return 2;
            }
            Console.Error.WriteLine(result);
            return 0;
        }
    }
}
