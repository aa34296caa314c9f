// Runs the library's jobs in order against one sensor:
//   dotnet run --project example -- <ip> <port> <extension> <download folder> <file or folder>...
using System.Net;
using MySensor_DotNET;
using static MySensor_DotNET.Import_MySensor;

// Needs an address, a port, an extension, a download folder and at least one upload path; exit
// code 2 marks bad usage, apart from the 1 that Check uses.
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <ip> <port> <extension> <download folder> <file or folder>...");
    return 2;
}

byte[] ip = IPAddress.Parse(args[0]).GetAddressBytes();
string extension = args[2], downloadFolder = args[3];
// One callback is shared by every upload, list and download call and prints each label and value
// it receives.
ProgressCallbackMain progress = (label, value) => Console.WriteLine($"  {label}: {value}");

// Stops the program after a call that did not return ret_OK, with the code and the last error.
void Check(string call, int ret)
{
    if (ret == (int)Defines_MySensor.MySensor_RetValue.ret_OK) return;
    MySensor_GetLastError(out string message);
    Console.Error.WriteLine($"{call}: {(Defines_MySensor.MySensor_RetValue)ret}: {message}");
    // Environment.Exit skips the calls at the end, so deinitializing here keeps the error path
    // from leaving the library initialized; its own result is ignored.
    MySensor_Deinitialize();
    Environment.Exit(1);
}

Check("MySensor_Initialize", MySensor_Initialize());
Check("MySensor_Connect_IP", MySensor_Connect_IP(ip[0], ip[1], ip[2], ip[3], int.Parse(args[1]), out int serial));
Console.WriteLine($"serial: {serial}");
Check("MySensor_GetSensorState", MySensor_GetSensorState(out int state));
Console.WriteLine($"state: {state}");

// Every argument after the first four is uploaded: existing folders through MySensor_UploadFolder,
// anything else through MySensor_UploadFile.
foreach (string path in args.Skip(4))
{
    Console.WriteLine($"upload {path}");
    if (Directory.Exists(path))
        Check("MySensor_UploadFolder", MySensor_UploadFolder(0, path, progress));
    else
        Check("MySensor_UploadFile", MySensor_UploadFile(0, path, progress));
}

// This call returns the count itself rather than a status, so only a negative result is treated as
// a return code and passed to Check.
int sensorCount = MySensor_GetSensorCount();
if (sensorCount < 0) Check("MySensor_GetSensorCount", sensorCount);
Console.WriteLine($"sensors: {sensorCount}");
for (int i = 0; i < sensorCount; ++i)
{
    Check("MySensor_GetSensorAt", MySensor_GetSensorAt(i, out string sensor));
    Console.WriteLine($"  {sensor}");
}

// The list for this extension has to be created before its entries can be read by index; fileCount
// bounds the loop.
Check("MySensor_CreateExtensionFileList", MySensor_CreateExtensionFileList(0, extension, out int fileCount, progress));
Console.WriteLine($"files of .{extension}: {fileCount}");
for (int i = 0; i < fileCount; ++i)
{
    Check("MySensor_GetExtensionFileListEntry", MySensor_GetExtensionFileListEntry(extension, i, out string fileName));
    Console.WriteLine($"  {fileName}");
}

Check("MySensor_DownloadAllFilesExtension",
    MySensor_DownloadAllFilesExtension(0, downloadFolder, extension, out int totalCount, out int downloadedCount, progress));
// downloadedCount is shown beside totalCount so any difference between them is visible.
Console.WriteLine($"downloaded {downloadedCount} of {totalCount} to {downloadFolder}");

// Disconnect comes before Deinitialize, the reverse of the start order.
Check("MySensor_Disconnect", MySensor_Disconnect());
Check("MySensor_Deinitialize", MySensor_Deinitialize());
return 0;
