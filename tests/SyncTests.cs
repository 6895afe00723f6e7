/*
 * Exercises the Sync entry points against plain folders: the constructor points MEDIA_DEVICES at a
 * fresh temporary folder, whose subfolders MediaDevice.GetDevices lists as devices and theirs as
 * storages, and Dispose deletes the tree. Collector lays out a storage's DRASAZA/Data with Import
 * and Export, where the tests expect kolektor_do.txt and kolektor_od.txt; Read and Write pass
 * bytes through unmanaged buffers as a native caller would.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace SeltaTra.Tests
{
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own empty
        /// devices folder.
        /// </summary>
        string devices = Directory.CreateTempSubdirectory().FullName;

        public SyncTests()
        {
            Environment.SetEnvironmentVariable("MEDIA_DEVICES", devices);
        }

        public void Dispose()
        {
            Directory.Delete(devices, true);
        }

        string Collector(string device, string storage)
        {
            string data = Path.Combine(devices, device, storage, "DRASAZA", "Data");
            Directory.CreateDirectory(Path.Combine(data, "Import"));
            Directory.CreateDirectory(Path.Combine(data, "Export"));
            return data;
        }

        static byte[] Read()
        {
            // OK is asserted before copying, so a failed call stops the test before the unset
            // pointer is read; the caller frees the buffer.
            Assert.Equal(Response.OK, Sync.kolektor_od(out IntPtr buffer, out int length));
            byte[] bytes = new byte[length];
            Marshal.Copy(buffer, bytes, 0, length);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }

        static int Write(byte[] bytes)
        {
            IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            int result = Sync.kolektor_do(buffer, bytes.Length);
            Marshal.FreeHGlobal(buffer);
            return result;
        }

        [Fact]
        public void KolektorOdReturnsTheFileBytes()
        {
            // CR LF, a zero byte and a two-byte UTF-8 sequence make any text decoding or
            // line-ending change along the way fail the comparison.
            byte[] bytes = { 0x41, 0x0D, 0x0A, 0x00, 0xC5, 0x82 };
            File.WriteAllBytes(Path.Combine(Collector("phone", "Internal storage"), "Export", "kolektor_od.txt"), bytes);
            Assert.Equal(bytes, Read());
        }

        [Fact]
        public void KolektorDoReplacesTheOldFile()
        {
            string file = Path.Combine(Collector("phone", "Internal storage"), "Import", "kolektor_do.txt");
            // The old content is longer than three bytes, so an overwrite without truncation would
            // leave a tail; MediaDevice.UploadFile also opens with CreateNew, so the old file must
            // go first.
            File.WriteAllText(file, "an older and longer file");
            Assert.Equal(Response.OK, Write(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        }

        [Fact]
        public void UsunDeletesTheirFiles()
        {
            string file_do = Path.Combine(Collector("phone", "Internal storage"), "Import", "kolektor_do.txt");
            string file_od = file_do.Replace("Import", "Export").Replace("_do", "_od");
            File.WriteAllText(file_do, "do");
            File.WriteAllText(file_od, "od");
            Assert.Equal(Response.OK, Sync.usun_kolektor_do());
            Assert.False(File.Exists(file_do));
            Assert.Equal(Response.OK, Sync.usun_kolektor_od());
            Assert.False(File.Exists(file_od));
        }

        [Fact]
        public void NoDeviceIsReported()
        {
            Assert.Equal(Response.NotFoundAnyDevice, Sync.kolektor_od(out IntPtr buffer, out int length));
            Assert.Equal(Response.NotFoundAnyDevice, Write(new byte[] { 1 }));
            Assert.Equal(Response.NotFoundAnyDevice, Sync.usun_kolektor_od());
        }

        [Fact]
        public void MissingFileIsReported()
        {
            Collector("phone", "Internal storage");
            Assert.Equal(Response.FileNotExist, Sync.kolektor_od(out IntPtr buffer, out int length));
            Assert.Equal(Response.FileNotExist, Sync.usun_kolektor_do());
        }

        [Fact]
        public void DevicesWithoutCollectorFolderAreAnError()
        {
            // A DRASAZA folder with no Data inside is expected to give OtherError rather than
            // NotFoundAnyDevice.
            Directory.CreateDirectory(Path.Combine(devices, "camera", "Card", "DRASAZA"));
            Assert.Equal(Response.OtherError, Sync.kolektor_od(out IntPtr buffer, out int length));
            Assert.Equal(Response.OtherError, Write(new byte[] { 1 }));
            Assert.Equal(Response.OtherError, Sync.usun_kolektor_od());
        }

        [Fact]
        public void CollectorIsFoundOnTheSecondDeviceAndStorage()
        {
            // Devices and storages are listed in name order, so "a camera" and "A card" come first
            // and the search must get past both to reach the collector.
            Directory.CreateDirectory(Path.Combine(devices, "a camera", "Card"));
            Directory.CreateDirectory(Path.Combine(devices, "b phone", "A card"));
            File.WriteAllText(Path.Combine(Collector("b phone", "Internal storage"), "Export", "kolektor_od.txt"), "found");
            Assert.Equal("found"u8.ToArray(), Read());
        }

        [Fact]
        public void UnreadableBufferIsRefused()
        {
            // A null pointer with a nonzero length is expected to return -111 instead of throwing.
            Assert.Equal(-111, Sync.kolektor_do(IntPtr.Zero, 4));
        }
    }
}
