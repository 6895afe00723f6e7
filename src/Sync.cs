/*
 * Moves two fixed text files between this machine and a media device that holds a DRASAZA\Data
 * folder, using the MediaDevices library. Each public method lists the attached devices and calls
 * findDevice, which connects to each one in turn and uses findPath to store the matching top-level
 * directory in the static root. The target path is root plus a fixed suffix. Results are Response
 * codes. Because root is shared by every call, each method must run findDevice before it builds a
 * path.
 */
using MediaDevices;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeltaTra
{
    public class Sync
    {
        /// <summary>
        /// Full name of the top-level device directory found by findPath. It stays empty until a
        /// search succeeds.
        /// </summary>
        static string root = "";
        static string file_do = "\\DRASAZA\\Data\\Import\\kolektor_do.txt";
        static string file_od = "\\DRASAZA\\Data\\Export\\kolektor_od.txt";
        /// <summary>
        /// findPath appends this subpath to each top-level directory to recognise the right device.
        /// </summary>
        static string pattern = "\\DRASAZA\\Data\\";

        /// <summary>
        /// Downloads the export file into memory and copies it into a new HGlobal buffer. On OK the
        /// caller owns the pointer and must release it with Marshal.FreeHGlobal. The outputs start
        /// zeroed, so early returns leave a null pointer.
        /// </summary>
        public static int kolektor_od(out IntPtr unmanagedArray, out int length)
        {
            unmanagedArray = IntPtr.Zero;
            length = 0;
            try
            {
                var devices = MediaDevice.GetDevices();
                // An empty device list returns before any device is connected.
                if (devices.Count() < 1)
                {
                    return Response.NotFoundAnyDevice;
                }
                using (MediaDevice dev = findDevice(devices))
                {
                    try
                    {
                        // findDevice disconnects the device it returns, so it must be reconnected
                        // here before any file calls.
                        dev.Connect();
                        string file = root + file_od;
                        if (dev.FileExists(file))
                        {
                            MemoryStream stream = new MemoryStream();
                            dev.DownloadFile(file, stream);
                            // For a 1200-byte file, length is 1200 and 1200 bytes are allocated,
                            // because a byte's size is 1.
                            length = (int)stream.Length;
                            unmanagedArray = Marshal.AllocHGlobal(length * Marshal.SizeOf(typeof(byte)));
                            Marshal.Copy(stream.ToArray(), 0, unmanagedArray, length);
                            return Response.OK;
                        }
                        return Response.FileNotExist;
                    }
                    catch (Exception ex)
                    {
                        return Response.OtherError;
                    }
                }
            }
            catch (Exception ex)
            {
                return Response.OtherError;
            }
            
        }

        /// <summary>
        /// Tries devices in order and returns the first whose storage contains the DRASAZA data
        /// folder, disconnected but not disposed, with root set as a side effect. Devices that
        /// don't match are disposed, and the method returns null if none match.
        /// </summary>
        static MediaDevice findDevice(System.Collections.Generic.IEnumerable<MediaDevice> devices)
        {
            foreach (var device in devices)
            {
                device.Connect();
                if(findPath(device))
                {
                    device.Disconnect();
                    return device;
                }
                device.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Copies length bytes out of the caller's buffer before touching any device, so the caller
        /// keeps ownership of that memory. It then replaces the import file with those bytes.
        /// </summary>
        public static int kolektor_do(IntPtr unmanagedArray, int length)
        {
            byte[] managedArray = new byte[length];
            try
            {
                Marshal.Copy(unmanagedArray, managedArray, 0, length);
            }
            catch (Exception ex)
            {
                return -111;
            }
            
            try
            {
                var devices = MediaDevice.GetDevices();
                if (devices.Count() < 1)
                {
                    return Response.NotFoundAnyDevice;
                }
                using (MediaDevice dev = findDevice(devices))
                {
                    try
                    {
                        dev.Connect();
                        string file = root + file_do;
                        // Any existing import file is removed first, so the upload creates it
                        // anew.
                        if (dev.FileExists(file))
                        {
                            dev.DeleteFile(file);
                        }
                        MemoryStream stream = new MemoryStream(managedArray, 0, length);
                        dev.UploadFile(stream, file);
                        return Response.OK;
                    }
                    catch (Exception ex)
                    {
                        return Response.OtherError;
                    }
                }
            }
            catch (Exception ex)
            {
                return Response.OtherError;
            }
            
        }

        static void logger(Exception ex)
        {
            logger(ex.Message);
        }

        /// <summary>
        /// The relative file name resolves against the process's current directory.
        /// </summary>
        static void logger(string message)
        {
            File.AppendAllText("log.log", message + "\n");
        }

        /// <summary>
        /// Checks each top-level directory for the DRASAZA data folder, and on the first hit stores
        /// that directory's name in root. For example, a directory named "\Storage" leads to the
        /// export path "\Storage\DRASAZA\Data\Export\kolektor_od.txt".
        /// </summary>
        static bool findPath(MediaDevice dev)
        {
            foreach (MediaDirectoryInfo directory in dev.GetRootDirectory().EnumerateDirectories())
            {
                if (dev.DirectoryExists(directory.FullName + pattern))
                {
                    root = directory.FullName;
                    return true;
                }
            }
            return false;
        }

        public static int usun_kolektor_do()
        {
            return usun_plik(file_do);
        }

        public static int usun_kolektor_od()
        {
            return usun_plik(file_od);
        }

        /// <summary>
        /// Uses the same device search, then deletes root plus file_name. It returns OK when the
        /// file was deleted, FileNotExist when it was absent, and OtherError on any exception.
        /// </summary>
        static int usun_plik(string file_name)
        {
            try
            {
                var devices = MediaDevice.GetDevices();
                if (devices.Count() < 1)
                {
                    return Response.NotFoundAnyDevice;
                }
                using (MediaDevice dev = findDevice(devices))
                {
                    try
                    {
                        dev.Connect();
                        string file = root + file_name;
                        if (dev.FileExists(file))
                        {
                            dev.DeleteFile(file);
                            return Response.OK;
                        }
                        return Response.FileNotExist;
                    }
                    catch (Exception ex)
                    {
                        return Response.OtherError;
                    }
                }
            }
            catch (Exception ex)
            {
                return Response.OtherError;
            }
        }
    }
}
