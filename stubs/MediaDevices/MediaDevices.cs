// Stand-in for the MediaDevices package (Windows-only, not served here), on folders of this machine:
// each subfolder of $MEDIA_DEVICES is an attached device, and its subfolders are the device's storages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MediaDevices
{
    public class MediaDevice : IDisposable
    {
        string folder;
        bool connected;

        MediaDevice(string folder)
        {
            this.folder = folder;
        }

        public static IEnumerable<MediaDevice> GetDevices()
        {
            string devices = Environment.GetEnvironmentVariable("MEDIA_DEVICES");
            if (!Directory.Exists(devices))
            {
                return new MediaDevice[0];
            }
            return Directory.GetDirectories(devices).OrderBy(d => d).Select(d => new MediaDevice(d)).ToList();
        }

        /// <summary>
        /// Connect and Disconnect only set a flag checked by Local, whereas the real package opens
        /// and closes a session with the portable device.
        /// </summary>
        public void Connect()
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        public void Dispose()
        {
            connected = false;
        }

        public MediaDirectoryInfo GetRootDirectory()
        {
            return new MediaDirectoryInfo(this, "\\");
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(Local(path));
        }

        public bool FileExists(string path)
        {
            return File.Exists(Local(path));
        }

        public void DownloadFile(string path, Stream stream)
        {
            using (FileStream file = File.OpenRead(Local(path)))
            {
                file.CopyTo(stream);
            }
        }

        public void UploadFile(Stream stream, string path)
        {
            using (FileStream file = new FileStream(Local(path), FileMode.CreateNew))
            {
                stream.CopyTo(file);
            }
        }

        public void DeleteFile(string path)
        {
            File.Delete(Local(path));
        }

        internal string Local(string path)
        {
            if (!connected)
            {
                throw new InvalidOperationException("The device is not connected.");
            }
            char separator = Path.DirectorySeparatorChar;
            return Path.Combine(folder, path.Replace('\\', separator).Trim(separator));
        }
    }

    public class MediaDirectoryInfo
    {
        MediaDevice device;

        internal MediaDirectoryInfo(MediaDevice device, string fullName)
        {
            this.device = device;
            FullName = fullName;
        }

        public string FullName { get; private set; }

        public IEnumerable<MediaDirectoryInfo> EnumerateDirectories()
        {
            string parent = FullName.TrimEnd('\\') + "\\";
            return Directory.GetDirectories(device.Local(FullName)).OrderBy(d => d)
                .Select(d => new MediaDirectoryInfo(device, parent + Path.GetFileName(d)));
        }
    }
}
