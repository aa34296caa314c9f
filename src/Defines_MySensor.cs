/*
 * Names the integer status codes that the native calls in Import_MySensor return and that its
 * wrappers compare against: ret_OK is 1, ret_BufferTooSmall is 11, and the rest are negative.
 */
namespace MySensor_DotNET
{
    public class Defines_MySensor
    {
        public enum MySensor_RetValue
        {
            ret_OK = 1,
            ret_BufferTooSmall = 11,
            ret_PointerInvalid = -1,
            ret_NoInit = -2,
            ret_NotConnected = -3,
            ret_LostConnection = -4,
            ret_InvalidParameter = -5,
            ret_FileDoesNotExist = -6,
            ret_TooFewUserSensorMemory = -7,
            ret_UploadError = -8,
            ret_ListCapacityFull = -9,
            ret_IndexOutOfRange = -10,
            ret_Exception = -9999,
            ret_KStatusError_Offset = -10000
        };
    }
}
