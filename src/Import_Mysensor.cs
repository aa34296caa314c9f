/*
 * Exposes functions of the native MySensor_C.dll through P/Invoke, and wraps each call that takes
 * or fills a character buffer in a public method that still returns the native int status. Input
 * strings are copied into null-terminated char arrays that are pinned with fixed for the length of
 * the native call. Output strings are read from a zero-filled fixed-size buffer up to the first
 * null. Calls that report progress take a public ProgressCallbackMain, which each wrapper adapts
 * into the private StdCall ProgressCallback that native code actually invokes. The class holds no
 * fields besides a constant, so any connection or file-list state lives inside the DLL.
 */
using System;
using System.Runtime.InteropServices;

namespace MySensor_DotNET
{
    public static class Import_MySensor
    {
        //===============================================================
        //Constants
        public const int ErrorStrMaxLength = 1024;

        //===============================================================
        //Delegates

        //delegate callback: Multi-Thread Environment
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private unsafe delegate void ProgressCallback(
            String label,
            int value
            );

        //Main Thread Environment
        public delegate void ProgressCallbackMain(
            String label,
            int value
            );

        //===============================================================
        //MySensor Setup methods

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_Initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MySensor_Initialize();

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_Deinitialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MySensor_Deinitialize();

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_Connect_IP", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MySensor_Connect_IP(
            byte first,
            byte second,
            byte third,
            byte fourth,
            int port,
            out int serial
            );

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_Disconnect", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MySensor_Disconnect();

        //===============================================================
        //MySensor Status methods

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_GetSensorState", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MySensor_GetSensorState(
            out int goState
            );

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_GetSensorCount", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MySensor_GetSensorCount();

        /// <summary>
        /// Bound under a Temp name so the public MySensor_GetSensorAt below can keep the native
        /// name while returning a managed string instead of taking a raw pointer.
        /// </summary>
        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_GetSensorAt", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_GetSensorAtTemp(
            int index,
            char* pSensor,
            int bufferSize
            );

        unsafe public static int MySensor_GetSensorAt(
            int index,
            out String sensor
            )
        {
            // This starting value is replaced by the native result before it is ever compared or
            // returned.
            int ret = (int)Defines_MySensor.MySensor_RetValue.ret_OK;

            // sensor stays empty on every path that skips the copy loop, including any result
            // other than ret_OK.
            sensor = "";

            // The DLL is told the capacity is 256 chars; a C# char is a two-byte UTF-16 unit, so
            // the native side writes into 512 bytes.
            char[] szBuffer = new char[256];
            for (int i = 0; i < 256; ++i) szBuffer[i] = '\0';

            // fixed pins the array so the garbage collector cannot move it while the DLL holds
            // pBuffer; the pointer is only valid inside this block.
            fixed (char* pBuffer = &szBuffer[0])
            {
                ret = MySensor_GetSensorAtTemp(
                    index,
                    pBuffer,
                    256
                    );

                // The buffer is read only on ret_OK, so a failed call returns an empty sensor even
                // if the DLL wrote partial text.
                if (ret == (int)Defines_MySensor.MySensor_RetValue.ret_OK)
                {
                    if (*pBuffer != '\0')
                    {
                        // Copies characters up to the first null, for example stopping at i = 10
                        // for a 10-character name; if all 256 slots are non-null, the loop ends at
                        // the buffer's end.
                        for (int i = 0; i < 256; ++i)
                        {
                            if (pBuffer[i] != '\0')
                            {
                                sensor += pBuffer[i];
                            }
                            else
                                break;
                        }
                    }
                }
            }


            return ret;
        }

        //===============================================================
        //MySensor Data methods

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_CreateExtensionFileList", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_CreateExtensionFileListTemp(
            int patternType,
            char* pExtension,
            out int fileCount,
            ProgressCallback progress
            );

        /// <summary>
        /// Extension.Length is read before the native call, so a null Extension throws
        /// NullReferenceException here and the DLL is never called.
        /// </summary>
        unsafe public static int MySensor_CreateExtensionFileList(
            int patternType,
            String Extension,
            out int fileCount,
            ProgressCallbackMain pcm
            )
        {
            // The lambda forwards each native progress report to pcm. pcm itself is only
            // dereferenced when the DLL calls back. The runtime keeps pc alive only for the
            // duration of this native call, so the DLL must not invoke it after returning.
            ProgressCallback pc = (label, value) => pcm(label, value);
            // One extra slot holds the terminator, so "csv" becomes {'c','s','v','\0'}, and an
            // empty string still yields a one-element array, keeping &szExtBuffer[0] valid.
            char[] szExtBuffer = new char[Extension.Length+1];
            for (int i = 0; i < Extension.Length; ++i) szExtBuffer[i] = Extension[i];
            szExtBuffer[Extension.Length] = '\0';

            int ret;

            fixed (char* pExt = &szExtBuffer[0])
            {
                // fileCount is filled by the marshaler from the native out parameter, whatever ret
                // turns out to be.
                ret = MySensor_CreateExtensionFileListTemp(
                    patternType,
                    pExt,
                    out fileCount,
                    pc
                    );
            }

            return ret;
        }

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_GetExtensionFileListEntry", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_GetExtensionFileListEntryTemp(
            char* pExtension,
            int index,
            char* pFileName,
            int bufferSize
            );

        unsafe public static int MySensor_GetExtensionFileListEntry(
            String Extension,
            int index,
            out String fileName
            )
        {
            int ret = (int)Defines_MySensor.MySensor_RetValue.ret_OK;

            // fileName stays empty unless the native call returns ret_OK and writes a non-empty
            // name.
            fileName = "";

            // Output capacity is 256 chars, matching the bufferSize argument below.
            char[] szBuffer = new char[256];
            for (int i = 0; i < 256; ++i) szBuffer[i] = '\0';

            // Same terminated copy as in MySensor_CreateExtensionFileList, so an empty Extension
            // becomes a single '\0'.
            char[] szExtBuffer = new char[Extension.Length + 1];
            for (int i = 0; i < Extension.Length; ++i) szExtBuffer[i] = Extension[i];
            szExtBuffer[Extension.Length] = '\0';

            fixed (char* pBuffer = &szBuffer[0])
            {
                // Both arrays stay pinned together because the DLL reads the extension and writes
                // the file name within the same call.
                fixed (char* pExt = &szExtBuffer[0])
                {
                    ret = MySensor_GetExtensionFileListEntryTemp(
                        pExt,
                        index,
                        pBuffer,
                        256
                        );

                    // Same copy rule as MySensor_GetSensorAt: only on ret_OK, stopping at the
                    // first null or after 256 chars.
                    if (ret == (int)Defines_MySensor.MySensor_RetValue.ret_OK)
                    {
                        if (*pBuffer != '\0')
                        {
                            for (int i = 0; i < 256; ++i)
                            {
                                if (pBuffer[i] != '\0')
                                {
                                    fileName += pBuffer[i];
                                }
                                else
                                    break;
                            }
                        }
                    }
                }
            }
            return ret;
        }

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_DownloadAllFilesExtension", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_DownloadAllFilesExtensionTemp(
            int patternType,
            char* pTargetDir,
            char* pExtension,
            out int totalCount,
            out int downloadedCount,
            ProgressCallback progress
            );

        unsafe public static int MySensor_DownloadAllFilesExtension(
            int patternType,
            String TargetDir,
            String Extension,
            out int totalCount,
            out int downloadedCount,
            ProgressCallbackMain pcm
            )
        {
            // Same adapter as in MySensor_CreateExtensionFileList; the DLL must not keep pc after
            // the call returns.
            ProgressCallback pc = (label, value) => pcm(label, value);
            // TargetDir and Extension each get their own terminated array, and a null in either
            // one throws before any native call.
            char[] szTargetDir = new char[TargetDir.Length+1];
            char[] szExtBuffer = new char[Extension.Length+1];
            for (int i = 0; i < TargetDir.Length; ++i) szTargetDir[i] = TargetDir[i];
            szTargetDir[TargetDir.Length] = '\0';
            for (int i = 0; i < Extension.Length; ++i) szExtBuffer[i] = Extension[i];
            szExtBuffer[Extension.Length] = '\0';

            int ret;

            // Both strings must stay pinned at once, so the fixed blocks are nested around the
            // single native call.
            fixed (char* pTarDir = &szTargetDir[0])
            {
                fixed (char* pExt = &szExtBuffer[0])
                {
                    ret = MySensor_DownloadAllFilesExtensionTemp(
                        patternType,
                        pTarDir,
                        pExt,
                        out totalCount,
                        out downloadedCount,
                        pc
                        );
                }
            }

            return ret;
        }

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_UploadFile", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_UploadFileTemp(
            int patternType,
            char* pFileName,
            ProgressCallback progress
            );

        unsafe public static int MySensor_UploadFile(
            int patternType,
            String FileName,
            ProgressCallbackMain pcm
            )
        {
            // Same adapter pattern: pcm is reached only through pc, and only while
            // MySensor_UploadFileTemp is running.
            ProgressCallback pc = (label, value) => pcm(label, value);
            // FileName is copied with a trailing '\0', so "a.txt" becomes six chars; a null
            // FileName throws here.
            char[] szBuffer = new char[FileName.Length + 1];
            for (int i = 0; i < FileName.Length; ++i) szBuffer[i] = FileName[i];
            szBuffer[FileName.Length] = '\0';

            int ret;

            fixed (char* pName = &szBuffer[0])
            {
                ret = MySensor_UploadFileTemp(
                    patternType,
                    pName,
                    pc
                    );
            }

            return ret;
        }

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_UploadFolder", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_UploadFolderTemp(
            int patternType,
            char* pFolderName,
            ProgressCallback progress
            );

        unsafe public static int MySensor_UploadFolder(
            int patternType,
            String FolderName,
            ProgressCallbackMain pcm
            )
        {
            // Same adapter and terminated-copy steps as MySensor_UploadFile, applied to
            // FolderName.
            ProgressCallback pc = (label, value) => pcm(label, value);
            char[] szBuffer = new char[FolderName.Length + 1];
            for (int i = 0; i < FolderName.Length; ++i) szBuffer[i] = FolderName[i];
            szBuffer[FolderName.Length] = '\0';

            int ret;

            fixed (char* pName = &szBuffer[0])
            {
                ret = MySensor_UploadFolderTemp(
                    patternType,
                    pName,
                    pc
                    );
            }

            return ret;
        }

        //===============================================================
        //MySensor Error Msgs

        [DllImport("MySensor_C.dll", EntryPoint = "MySensor_GetLastError", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern int MySensor_GetLastErrorTemp(
            char* pBuffer,
            int bufferSize
            );

        unsafe public static int MySensor_GetLastError(
            out String lastErrorMessage
            )
        {
            lastErrorMessage = "";

            // ErrorStrMaxLength (1024) is both the array size and the capacity passed to the DLL.
            char[] szBuffer = new char[ErrorStrMaxLength];
            for (int i = 0; i < ErrorStrMaxLength; ++i) szBuffer[i] = '\0';

            // Overwritten by the native call, so ret_OK is never returned.
            int ret = (int)Defines_MySensor.MySensor_RetValue.ret_OK;

            fixed (char* pBuffer = &szBuffer[0])
            {
                ret = MySensor_GetLastErrorTemp(
                    pBuffer, 
                    ErrorStrMaxLength
                    );

                // Unlike the other wrappers, the text is copied whatever ret holds, so any message
                // the DLL writes is returned even on a failure code.
                if (*pBuffer != '\0')
                {
                    // i runs from 0 to 1022, so at most 1023 characters are copied, and a message
                    // filling all 1024 slots loses its last character.
                    for (int i = 0; i < (ErrorStrMaxLength - 1); ++i)
                    {
                        if (pBuffer[i] != '\0')
                        {
                            lastErrorMessage += pBuffer[i];
                        }
                        else
                            break;
                    }
                }
            }

            
            // The raw native code is returned unchanged for the caller to match against
            // MySensor_RetValue.
            return ret;
        }
    }
}
