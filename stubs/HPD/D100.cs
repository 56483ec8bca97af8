// Stand-in for the dispenser maker's device class HPD.D100 (device SDK): not the SDK itself. A plain
// stand-in of an idle, connected dispenser: it opens and closes, its stage is never at a limit, and
// it keeps its device properties in memory.
using System.Collections.Generic;

namespace HPD
{
    public class D100
    {
        public const int HW_OK = 0;

        public const int HW_ERROR_COMMS = 1;

        public D100(string path)
        {
            Path = path;
            Hw = new HW();
        }

        public string Path { get; }

        public HW Hw { get; }

        /// <summary>
        /// Device properties by id, with the defaults of a new device. A property the device does
        /// not have is absent.
        /// </summary>
        public Dictionary<int, object> Properties { get; } = new Dictionary<int, object>
        {
            { 220039, 1.0 },
            { 220041, 1.0 }
        };

        /// <summary>
        /// Reads a device property: its boxed value, or null when the device does not have it.
        /// </summary>
        public object nh(int id, bool fromDevice)
        {
            return Properties.TryGetValue(id, out object value) ? value : null;
        }

        public class HW
        {
            public bool IsOpen { get; private set; }

            public HW()
            {
                Stage = new StageControl(this);
            }

            public StageControl Stage { get; }

            public int Open(bool checkFirmware)
            {
                IsOpen = true;
                return HW_OK;
            }

            public int Close()
            {
                IsOpen = false;
                return HW_OK;
            }
        }

        public class StageControl
        {
            private readonly HW hw;

            internal StageControl(HW hw)
            {
                this.hw = hw;
            }

            /// <summary>
            /// The axes (by number) whose stage stands at its plus limit switch.
            /// </summary>
            public HashSet<int> AxesAtLimitPlus { get; } = new HashSet<int>();

            /// <summary>
            /// Whether the stage of the given axis stands at its plus limit. The query needs an
            /// open connection to the device.
            /// </summary>
            public int IsAtLimitPlus(int axis, out bool isAtLimit)
            {
                isAtLimit = AxesAtLimitPlus.Contains(axis);
                return hw.IsOpen ? HW_OK : HW_ERROR_COMMS;
            }
        }
    }
}
