using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MySensor_DotNET;
using Xunit;
using static MySensor_DotNET.Import_MySensor;
using Ret = MySensor_DotNET.Defines_MySensor.MySensor_RetValue;

// The native library keeps one state per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MySensor_DotNET.Tests
{
    public class ImportMySensorTests : IDisposable
    {
        private const int OK = (int)Ret.ret_OK;
        /// <summary>
        /// Each instance gets a fresh temporary folder, deleted recursively in Dispose.
        /// </summary>
        private readonly string input = Directory.CreateTempSubdirectory("mysensor-in").FullName;
        /// <summary>
        /// labels and values are filled in step, so index i of both comes from the same callback
        /// call.
        /// </summary>
        private readonly List<string> labels = new List<string>();
        private readonly List<int> values = new List<int>();

        // Each test starts connected to the sensor at this machine, with an empty memory.
        public ImportMySensorTests()
        {
            // Removes any MySensor folder left in the working directory, recursively, before
            // initializing and connecting.
            if (Directory.Exists("MySensor")) Directory.Delete("MySensor", true);
            Assert.Equal(OK, MySensor_Initialize());
            Assert.Equal(OK, MySensor_Connect_IP(127, 0, 0, 1, 5000, out _));
        }

        public void Dispose()
        {
            // The result is not asserted, since some tests have already deinitialized by this
            // point.
            MySensor_Deinitialize();
            Directory.Delete(input, true);
        }

        private void Progress(string label, int value)
        {
            labels.Add(label);
            values.Add(value);
        }

        private string Write(string name, string text)
        {
            // Names may hold subfolders, such as "beta/b.dat", so the parent directory is created
            // first; the full path is returned for the upload calls.
            string path = Path.Combine(input, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void StartConnectStateDisconnectStop()
        {
            // The constructor already connected, so the test disconnects first in order to connect
            // again and read a serial.
            Assert.Equal(OK, MySensor_Disconnect());
            Assert.Equal(OK, MySensor_Connect_IP(127, 0, 0, 1, 5000, out int serial));
            Assert.NotEqual(0, serial);
            Assert.Equal(OK, MySensor_GetSensorState(out int state));
            Assert.Equal(1, state);
            Assert.Equal(OK, MySensor_Disconnect());
            // Once disconnected, a state query returns ret_NotConnected instead of OK.
            Assert.Equal((int)Ret.ret_NotConnected, MySensor_GetSensorState(out _));
            Assert.Equal(OK, MySensor_Deinitialize());
        }

        [Fact]
        public void UploadFoldersThenListSensors()
        {
            Write("beta/b.dat", "b");
            Write("alpha/a.dat", "a");
            Assert.Equal(OK, MySensor_UploadFolder(0, Path.Combine(input, "beta"), Progress));
            // The trailing "/" is accepted: the listing below still names this folder "alpha".
            Assert.Equal(OK, MySensor_UploadFolder(0, Path.Combine(input, "alpha") + "/", Progress));
            // Progress labels are the uploaded file names, in upload order.
            Assert.Equal(new[] { "b.dat", "a.dat" }, labels);

            Assert.Equal(2, MySensor_GetSensorCount());
            Assert.Equal(OK, MySensor_GetSensorAt(0, out string first));
            Assert.Equal(OK, MySensor_GetSensorAt(1, out string second));
            // The listing is sorted by name, so alpha comes before beta even though beta was
            // uploaded first.
            Assert.Equal(("alpha", "beta"), (first, second));
        }

        [Fact]
        public void UploadFilesThenListOneExtension()
        {
            foreach (string name in new[] { "b.txt", "a.txt", "c.csv" })
                Assert.Equal(OK, MySensor_UploadFile(0, Write(name, name), Progress));

            Assert.Equal(OK, MySensor_CreateExtensionFileList(0, "txt", out int count, Progress));
            // The extension is given without a dot, and only the two .txt files count; c.csv is
            // left out.
            Assert.Equal(2, count);
            Assert.Equal(OK, MySensor_GetExtensionFileListEntry("txt", 0, out string first));
            Assert.Equal(OK, MySensor_GetExtensionFileListEntry("txt", 1, out string second));
            // Entries come back sorted by name, not in upload order.
            Assert.Equal(("a.txt", "b.txt"), (first, second));
        }

        [Fact]
        public void DownloadAllFilesOfOneExtension()
        {
            foreach (string name in new[] { "a.txt", "b.txt", "c.csv" })
                Assert.Equal(OK, MySensor_UploadFile(0, Write(name, "bytes of " + name), Progress));
            string target = Directory.CreateDirectory(Path.Combine(input, "download")).FullName;
            // values is cleared so that values[^1] can only come from the download call.
            values.Clear();

            Assert.Equal(OK, MySensor_DownloadAllFilesExtension(0, target, "txt", out int total, out int downloaded, Progress));
            Assert.Equal((2, 2), (total, downloaded));
            // Order() is applied because Directory.GetFiles does not promise any order.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(target).Select(Path.GetFileName).Order());
            Assert.Equal("bytes of a.txt", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("bytes of b.txt", File.ReadAllText(Path.Combine(target, "b.txt")));
            // The last progress value reported for the download is 100.
            Assert.Equal(100, values[^1]);
        }

        [Fact]
        public void LastErrorNamesTheMissingFile()
        {
            string missing = Path.Combine(input, "missing.txt");
            Assert.Equal((int)Ret.ret_FileDoesNotExist, MySensor_UploadFile(0, missing, Progress));
            // GetLastError itself returns OK, and its message includes the full path of the
            // missing file.
            Assert.Equal(OK, MySensor_GetLastError(out string message));
            Assert.Contains(missing, message);
        }

        [Fact]
        public void CallsBeforeInitializeAreRefused()
        {
            Assert.Equal(OK, MySensor_Deinitialize());
            Assert.Equal((int)Ret.ret_NoInit, MySensor_Connect_IP(127, 0, 0, 1, 5000, out _));
            // GetSensorCount returns the ret_NoInit code in place of a count.
            Assert.Equal((int)Ret.ret_NoInit, MySensor_GetSensorCount());
        }

        [Fact]
        public void NoSensorAnswersElsewhere()
        {
            // With no sensor answering at the address, the connect call returns ret_NotConnected.
            Assert.Equal((int)Ret.ret_NotConnected, MySensor_Connect_IP(192, 0, 2, 1, 5000, out _));
        }

        [Fact]
        public void ExtensionMustBeGivenAndListed()
        {
            Assert.Equal((int)Ret.ret_InvalidParameter, MySensor_CreateExtensionFileList(0, "", out _, Progress));
            // Reading an entry for an extension whose list was never created gives
            // ret_InvalidParameter, not ret_IndexOutOfRange.
            Assert.Equal((int)Ret.ret_InvalidParameter, MySensor_GetExtensionFileListEntry("txt", 0, out _));
        }

        [Fact]
        public void IndexOutOfRangeGivesEmptyString()
        {
            Write("alpha/a.dat", "a");
            Assert.Equal(OK, MySensor_UploadFolder(0, Path.Combine(input, "alpha"), Progress));
            // With one folder uploaded, only index 0 is valid; index 1 returns ret_IndexOutOfRange
            // and sets the out string to "".
            Assert.Equal((int)Ret.ret_IndexOutOfRange, MySensor_GetSensorAt(1, out string sensor));
            Assert.Equal("", sensor);
        }
    }
}
