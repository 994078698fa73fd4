using System.Linq;
using HidSharp;

namespace CustomerFWU2Point5
{
    public class DeviceInterface
    {
        /// <summary>
        /// True while a USB HID device with this VID and PID is attached. With writeLog set the
        /// result is also logged.
        /// </summary>
        public bool IsExist(uint vid, uint pid, bool writeLog)
        {
            bool exist = DeviceList.Local.GetHidDevices((int)vid, (int)pid).Any();
            if (writeLog)
            {
                Logger.getInstance().writeLog(string.Format("Device {0:X4}:{1:X4} {2}.",
                    vid, pid, exist ? "found" : "not found"), 1);
            }
            return exist;
        }
    }
}
