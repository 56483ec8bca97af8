// Stand-in for the dispenser maker's device SDK: the result codes of its calls (HPD.DeviceErrorCodes,
// hpdintf.Defines.DEVICEERROR) and the counted-cell quality codes (HPD.Pump.AbortTypes). Not the SDK
// itself; the numbers are the ones the program's own code table (Bridelor Device.DLLDeviceErrors) knows.
namespace HPD
{
    public enum DeviceErrorCodes
    {
        DEVICE_OK = 1000,
        HW_OK = 0,
        HW_ERROR_COMMS = -1,
        HW_ERROR_MOVEFAIL = -3,
        HW_ERROR_BUSY = -8,
        HW_ERROR_INITSTAGE = -9,
        HW_ERROR_INITFIRSYS = -10,
        HW_ERROR_INITPOGO = -11,
        HW_ERROR_ROMFULL = -17,
        HW_ERROR_BADPLATENAME = -101,
        HW_ERROR_USERABORT = -104
    }

    public static class Pump
    {
        /// <summary>
        /// Counted-cell quality of a well: Ready (0) is a good result; the others tell why cells
        /// were not counted.
        /// </summary>
        public enum AbortTypes
        {
            Ready = 0,
            SHORTTIP = 20,
            INVALIDPRIMETIP = 21
        }
    }
}

namespace hpdintf
{
    public static class Defines
    {
        public enum DEVICEERROR
        {
            DEVICE_OK = 1000,
            DEVICE_ERROR = -1000,
            HW_OK = 0,
            HW_ERROR_COMMS = -1
        }
    }
}
