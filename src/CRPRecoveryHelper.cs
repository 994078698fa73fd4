/*
 * Recovers a code-protected device by overwriting a firmware file on removable storage, asking the
 * user to replug the device, then polling until it enumerates again. IsCRPStoragePresent only
 * checks whether that file exists. RunRecovery runs the full sequence: StorageFirmwareRecovery
 * builds a bin, from the dedicated CRP resource when one exists and otherwise from the device's
 * HEX firmware, and copies it over the file; a modal prompt follows; WaitDeviceReappear then
 * polls. Message text, caption and device index are read again from the UI culture and
 * Common.updateInfo on each use, so no state is kept between calls.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CustomerFWU2Point5
{
    /// <summary>
    /// CRP(代码保护)恢复助手。
    ///
    /// 用去除 CRP 的固件(或由设备 HEX 固件生成的 bin)替换存储设备上的固件文件,
    /// 提示用户拔插设备,并等待设备重新枚举后继续升级。
    /// </summary>
    public static class CRPRecoveryHelper
    {
        // 等待用户拔插设备的最大等待时长
        private const int WaitDeviceTimeoutMs = 60000;
        private const int PollIntervalMs = 500;

        /// <summary>
        /// True only for the exact culture name zh-CN; any other culture, other Chinese cultures
        /// included, gets the English text.
        /// </summary>
        private static bool IsZhCN
        {
            get { return Thread.CurrentThread.CurrentUICulture.Name == "zh-CN"; }
        }

        private static string MsgReplaceFail
        {
            get { return IsZhCN
                    ? "固件文件替换失败,请重新插拔设备后重试。"
                    : "Failed to replace the firmware file. Please reconnect the device and try again."; }
        }

        private static string MsgReplugPrompt
        {
            get { return IsZhCN
                    ? "固件已准备就绪。\r\n请拔出设备后再重新插入,然后等待升级自动继续。"
                    : "Firmware is ready.\r\nPlease unplug the device and plug it back in, then wait for the update to continue automatically."; }
        }

        private static string MsgWaitDeviceFail
        {
            get { return IsZhCN
                    ? "未能检测到设备重新连接,请重新插拔设备并重启本工具。"
                    : "The device was not detected after reconnecting. Please reconnect the device and restart this tool."; }
        }

        /// <summary>
        /// Returns true as soon as any ready removable drive has one of the default firmware file
        /// names at its root. Fixed drives and subdirectories are not searched, and any exception
        /// is logged and reported as false.
        /// </summary>
        public static bool IsCRPStoragePresent()
        {
            // 仅检测文件系统里是否存在目标固件文件
            try
            {
                var recovery = new StorageFirmwareRecovery();
                string ignoredRoot;
                string ignoredPath;
                return recovery.TryFindTargetFirmwareFile(null, null, false, false,
                    out ignoredPath, out ignoredRoot);
            }
            catch (Exception ex)
            {
                Logger.getInstance().writeLog("IsCRPStoragePresent exception: " + ex.Message, 2);
                return false;
            }
        }

        /// <summary>
        /// 触发 CRP 修复流程:
        ///   1) 优先用 CRP 固件资源生成的 CRPFW.bin 替换固件文件;资源缺失时回退为由设备 HEX 固件生成的 bin;
        ///   2) 弹窗提示用户拔插设备;
        ///   3) 超时等待 BootLoader(或恢复后的常规模式)重新枚举。
        /// 返回 true 表示可继续升级;false 表示应中止升级。
        /// </summary>
        public static bool RunRecovery(DeviceInterface device)
        {
            Logger.getInstance().writeLog("CRP recovery start.", 1);

            // A negative current index falls back to device index 1. WaitDeviceReappear and
            // GetCaption apply the same fallback, so all three read the same update-info entry.
            int devIndex = Common.updateInfo.CurDevIndex < 0 ? 1 : Common.updateInfo.CurDevIndex;

            var recovery = new StorageFirmwareRecovery();
            StorageFirmwareRecoveryResult replaceResult;

            // The choice depends only on whether the CRP size resource exists. A missing CRP
            // sector resource is reported later as a replace failure, not passed to the HEX
            // fallback.
            if (StorageFirmwareRecovery.HasInternalCRPFirmware())
            {
                Logger.getInstance().writeLog("CRP recovery use dedicated CRP firmware bin.", 1);
                replaceResult = recovery.ReplaceFromInternalCRPFirmware();
            }
            else
            {
                // 回退:从设备 HEX 固件生成 bin
                Logger.getInstance().writeLog("CRP recovery fallback to device HEX firmware.", 1);
                replaceResult = recovery.ReplaceFromInternalDevFirmware(devIndex);
            }

            if (!replaceResult.Success)
            {
                Logger.getInstance().writeLog("CRP recovery replace failed: " + replaceResult.Message, 2);
                MessageBox.Show(MsgReplaceFail, GetCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            Logger.getInstance().writeLog(
                "CRP recovery replace success, target: " + replaceResult.TargetFilePath, 1);
            // MessageBox.Show is modal, so polling starts only after the user closes this prompt.
            // If the device was already replugged by then, the first poll finds it.
            MessageBox.Show(MsgReplugPrompt, GetCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);

            // 轮询等待 BootLoader 或常规设备重新枚举
            if (!WaitDeviceReappear(device))
            {
                Logger.getInstance().writeLog("CRP recovery: device did not reappear in time.", 2);
                MessageBox.Show(MsgWaitDeviceFail, GetCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            Logger.getInstance().writeLog("CRP recovery: device reappeared, continue update.", 1);
            return true;
        }

        /// <summary>
        /// Polls every 500 ms for the normal VID/PID and, when both bootloader IDs parse, for the
        /// bootloader VID/PID, returning true on the first hit. Only sleep time is counted, so the
        /// loop runs at most 120 times (60000 / 500), and the real wait can exceed 60 s.
        /// </summary>
        private static bool WaitDeviceReappear(DeviceInterface device)
        {
            int devIndex = Common.updateInfo.CurDevIndex < 0 ? 1 : Common.updateInfo.CurDevIndex;
            // IDs are stored as hex strings, so a value such as "1A2B" becomes 0x1A2B.
            uint vid = Convert.ToUInt32(Common.updateInfo.GetVID(devIndex), 16);
            uint pid = Convert.ToUInt32(Common.updateInfo.GetPID(devIndex), 16);
            bool hasBL = false;
            uint blVid = 0, blPid = 0;
            try
            {
                blVid = Convert.ToUInt32(Common.updateInfo.GetBLVID(devIndex), 16);
                blPid = Convert.ToUInt32(Common.updateInfo.GetBLPID(devIndex), 16);
                // Set only after both bootloader IDs parse, so a failure on either turns
                // bootloader detection off and only the normal IDs are polled.
                hasBL = true;
            }
            catch (Exception ex)
            {
                Logger.getInstance().writeLog(
                    "CRP recovery: BL VID/PID unavailable, skip BL detect. " + ex.Message, 1);
            }

            int waited = 0;
            while (waited < WaitDeviceTimeoutMs)
            {
                if (device.IsExist(vid, pid, false))
                {
                    return true;
                }

                if (hasBL && device.IsExist(blVid, blPid, false))
                {
                    return true;
                }

                Thread.Sleep(PollIntervalMs);
                waited += PollIntervalMs;
            }
            return false;
        }

        private static string GetCaption()
        {
            string productName = Common.updateInfo.GetProductName(
                Common.updateInfo.CurDevIndex < 0 ? 1 : Common.updateInfo.CurDevIndex);
            return string.Format("Ixtelin {0} Device Updater", productName);
        }
    }
}
