/*
 * Builds a firmware bin in the application directory and copies it over a firmware file found on a
 * ready removable drive (optionally a fixed drive), reporting every outcome as a
 * StorageFirmwareRecoveryResult. The bin comes from an existing file, from sector resources in
 * Common.resfile, or from the current device's HEX records converted page by page. Each
 * ReplaceFrom* path first builds its bin, then locates the target with TryFindTargetFirmwareFile,
 * then copies it with write-through and checks the length. Overloads without options use the
 * default names, any volume label, removable drives only and no subdirectory search.
 */
using System;
using System.IO;
using System.Resources;

namespace CustomerFWU2Point5
{
    /// <summary>
    /// Returned by the build and replace operations. On failure, Success is false, Message is set,
    /// and Exception is set when one was caught. A successful ReplaceFile also fills DeviceRoot,
    /// TargetFilePath and SourceFilePath.
    /// </summary>
    public sealed class StorageFirmwareRecoveryResult
    {
        public bool Success { get; set; }

        public string DeviceRoot { get; set; }

        public string TargetFilePath { get; set; }

        public string SourceFilePath { get; set; }

        public string Message { get; set; }

        public Exception Exception { get; set; }
    }

    public class StorageFirmwareRecovery
    {
        /// <summary>
        /// When no target name is given, these names are tried in this order at each drive's root;
        /// the first match on the first qualifying drive wins.
        /// </summary>
        private static readonly string[] DefaultFirmwareFileNames = new[]
        {
            "fwbin",
            "fw.bin",
            "firmware.bin",
            "FW.BIN"
        };

        public StorageFirmwareRecoveryResult ReplaceFromFile(string sourceFirmwarePath)
        {
            return ReplaceFromFile(sourceFirmwarePath, null, null, false, false);
        }

        public StorageFirmwareRecoveryResult ReplaceFromFile(string sourceFirmwarePath, string targetFileName)
        {
            return ReplaceFromFile(sourceFirmwarePath, targetFileName, null, false, false);
        }

        public StorageFirmwareRecoveryResult ReplaceFromFile(
            string sourceFirmwarePath,
            string targetFileName,
            string volumeLabel,
            bool includeFixedDrives,
            bool searchSubdirectories)
        {
            // The source is checked before any drive is scanned, so a missing bin fails at once
            // with its path in the message.
            if (string.IsNullOrEmpty(sourceFirmwarePath) || !File.Exists(sourceFirmwarePath))
            {
                return Fail("Source firmware file does not exist: " + sourceFirmwarePath, null);
            }

            string targetFilePath;
            string deviceRoot;
            if (!TryFindTargetFirmwareFile(targetFileName, volumeLabel, includeFixedDrives, searchSubdirectories, out targetFilePath, out deviceRoot))
            {
                return Fail("Storage firmware file was not found.", null);
            }

            return ReplaceFile(sourceFirmwarePath, targetFilePath, deviceRoot);
        }

        public StorageFirmwareRecoveryResult ReplaceFromInternalDevFirmware(int devIndex)
        {
            return ReplaceFromInternalDevFirmware(devIndex, null, null, false, false);
        }

        public StorageFirmwareRecoveryResult ReplaceFromInternalDevFirmware(
            int devIndex,
            string targetFileName,
            string volumeLabel,
            bool includeFixedDrives,
            bool searchSubdirectories)
        {
            // The bin is rebuilt at FW.bin under the application base directory on every call,
            // overwriting any earlier copy, and only then is storage searched. A failed build is
            // returned unchanged and leaves the drive untouched.
            string tempFirmwarePath = Path.Combine(
                AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "FW.bin");
            var binResult = CreateDevFirmwareBin(tempFirmwarePath, devIndex);
            if (!binResult.Success)
            {
                return binResult;
            }

            return ReplaceFromFile(tempFirmwarePath, targetFileName, volumeLabel, includeFixedDrives, searchSubdirectories);
        }

        /// <summary>
        /// 资源中是否包含 CRP 修复专用固件
        /// </summary>
        public static bool HasInternalCRPFirmware()
        {
            try
            {
                // Only the CRPFWFileSize entry is checked, not the sector entries; an unreadable
                // resource file also gives false.
                using (ResourceSet rs = new ResourceSet(Common.resfile))
                {
                    return rs.GetObject("CRPFWFileSize") != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public StorageFirmwareRecoveryResult ReplaceFromInternalCRPFirmware()
        {
            return ReplaceFromInternalCRPFirmware(null, null, false, false);
        }

        public StorageFirmwareRecoveryResult ReplaceFromInternalCRPFirmware(
            string targetFileName,
            string volumeLabel,
            bool includeFixedDrives,
            bool searchSubdirectories)
        {
            string tempFirmwarePath = Path.Combine(
                AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "CRPFW.bin");
            var binResult = CreateCRPFirmwareBin(tempFirmwarePath);
            if (!binResult.Success)
            {
                return binResult;
            }

            return ReplaceFromFile(tempFirmwarePath, targetFileName, volumeLabel, includeFixedDrives, searchSubdirectories);
        }

        public StorageFirmwareRecoveryResult ReplaceFromInternalFlashFirmware()
        {
            return ReplaceFromInternalFlashFirmware(null, null, false, false);
        }

        public StorageFirmwareRecoveryResult ReplaceFromInternalFlashFirmware(
            string targetFileName,
            string volumeLabel,
            bool includeFixedDrives,
            bool searchSubdirectories)
        {
            string tempFirmwarePath = Path.Combine(
                AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "flashfw.bin");
            var binResult = CreateFlashFirmwareBin(tempFirmwarePath);
            if (!binResult.Success)
            {
                return binResult;
            }

            return ReplaceFromFile(tempFirmwarePath, targetFileName, volumeLabel, includeFixedDrives, searchSubdirectories);
        }

        public bool TryFindTargetFirmwareFile(
            string targetFileName,
            string volumeLabel,
            bool includeFixedDrives,
            bool searchSubdirectories,
            out string targetFilePath,
            out string deviceRoot)
        {
            targetFilePath = null;
            deviceRoot = null;

            // A given name replaces the default list entirely rather than being added to it.
            string[] fileNames = string.IsNullOrEmpty(targetFileName)
                ? DefaultFirmwareFileNames
                : new[] { targetFileName };

            // Drives are taken in the order DriveInfo.GetDrives returns them. On each drive, every
            // root path is tried before any subdirectory search, so a root match on a later name
            // beats a nested match on an earlier one.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!IsCandidateDrive(drive, volumeLabel, includeFixedDrives))
                {
                    continue;
                }

                foreach (string fileName in fileNames)
                {
                    string directPath = Path.Combine(drive.RootDirectory.FullName, fileName);
                    if (File.Exists(directPath))
                    {
                        targetFilePath = directPath;
                        deviceRoot = drive.RootDirectory.FullName;
                        return true;
                    }
                }

                // The recursive search runs once per name, so with the default list a drive may be
                // walked up to four times before the next drive is tried.
                if (searchSubdirectories)
                {
                    foreach (string fileName in fileNames)
                    {
                        string foundPath = FindFile(drive.RootDirectory.FullName, fileName);
                        if (!string.IsNullOrEmpty(foundPath))
                        {
                            targetFilePath = foundPath;
                            deviceRoot = drive.RootDirectory.FullName;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static bool IsCandidateDrive(DriveInfo drive, string volumeLabel, bool includeFixedDrives)
        {
            try
            {
                // Drives that are not ready are skipped before the volume label is read. Any
                // exception from these properties makes the drive a non-candidate.
                if (!drive.IsReady)
                {
                    return false;
                }

                // Removable drives always pass this check. Fixed drives pass only when
                // includeFixedDrives is true, and every other drive type is rejected.
                if (drive.DriveType != DriveType.Removable)
                {
                    if (!includeFixedDrives || drive.DriveType != DriveType.Fixed)
                    {
                        return false;
                    }
                }

                // An empty or null label accepts any volume; otherwise the label must match,
                // ignoring case.
                if (!string.IsNullOrEmpty(volumeLabel) &&
                    !string.Equals(drive.VolumeLabel, volumeLabel, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first file matching fileName in rootPath, then in
        /// each subdirectory in the order Directory.GetDirectories returns them. fileName is used
        /// as a search pattern, so wildcards in it would match. An exception at one level, such as
        /// access denied, ends the search at that level and returns null, and the caller moves on
        /// to the next sibling.
        /// </summary>
        private static string FindFile(string rootPath, string fileName)
        {
            try
            {
                foreach (string file in Directory.GetFiles(rootPath, fileName, SearchOption.TopDirectoryOnly))
                {
                    return file;
                }

                foreach (string directory in Directory.GetDirectories(rootPath))
                {
                    string foundPath = FindFile(directory, fileName);
                    if (!string.IsNullOrEmpty(foundPath))
                    {
                        return foundPath;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static StorageFirmwareRecoveryResult ReplaceFile(
            string sourceFirmwarePath,
            string targetFilePath,
            string deviceRoot)
        {
            try
            {
                FileInfo targetFile = new FileInfo(targetFilePath);
                // The read-only flag is cleared first because opening the file for writing would
                // otherwise fail.
                if (targetFile.Exists && (targetFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    targetFile.Attributes &= ~FileAttributes.ReadOnly;
                }

                CopyWithFlush(sourceFirmwarePath, targetFilePath);

                FileInfo sourceFile = new FileInfo(sourceFirmwarePath);
                targetFile.Refresh();
                // Verification compares only lengths after the copy; a missing target or a size
                // difference is reported as a failure.
                if (!targetFile.Exists || targetFile.Length != sourceFile.Length)
                {
                    return Fail("Firmware file copy verification failed.", null);
                }

                return new StorageFirmwareRecoveryResult
                {
                    Success = true,
                    DeviceRoot = deviceRoot,
                    TargetFilePath = targetFilePath,
                    SourceFilePath = sourceFirmwarePath,
                    Message = "Firmware file was replaced successfully."
                };
            }
            catch (Exception ex)
            {
                return Fail("Firmware file replacement failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// FileMode.Create truncates the existing target before copying, and the 81920-byte size
        /// serves as both the read buffer and the target stream buffer. WriteThrough together with
        /// Flush(true) pushes the data to the device before the method returns. This matters
        /// because the caller next asks the user to unplug the device.
        /// </summary>
        private static void CopyWithFlush(string sourcePath, string targetPath)
        {
            const int bufferSize = 81920;

            using (FileStream sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream targetStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[bufferSize];
                int readCount;
                while ((readCount = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    targetStream.Write(buffer, 0, readCount);
                }

                targetStream.Flush(true);
            }
        }

        /// <summary>
        /// Concatenates the resource sectors FlashFWSector0, FlashFWSector1 and so on until the
        /// written count reaches FlashFWFileSize. Whole sectors are written, so the file can be
        /// longer than the size entry: a size of 1000 with 512-byte sectors writes two sectors,
        /// 1024 bytes. A missing size or sector entry returns a failure after the output file has
        /// already been created.
        /// </summary>
        private static StorageFirmwareRecoveryResult CreateFlashFirmwareBin(string outputPath)
        {
            try
            {
                using (ResourceSet rs = new ResourceSet(Common.resfile))
                using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    object sizeObj = rs.GetObject("FlashFWFileSize");
                    if (sizeObj == null)
                    {
                        return Fail("Flash firmware resource was not found.", null);
                    }

                    long totalSize = Convert.ToInt64(sizeObj);
                    long writtenSize = 0;
                    int sectorIndex = 0;

                    while (writtenSize < totalSize)
                    {
                        byte[] sector = rs.GetObject("FlashFWSector" + sectorIndex++) as byte[];
                        if (sector == null)
                        {
                            return Fail("Flash firmware sector resource was not found.", null);
                        }

                        writer.Write(sector);
                        writtenSize += sector.Length;
                    }
                }

                return new StorageFirmwareRecoveryResult
                {
                    Success = true,
                    SourceFilePath = outputPath
                };
            }
            catch (Exception ex)
            {
                return Fail("Create flash firmware bin failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Same sector concatenation as CreateFlashFirmwareBin, using the CRPFWFileSize and
        /// CRPFWSector entries.
        /// </summary>
        private static StorageFirmwareRecoveryResult CreateCRPFirmwareBin(string outputPath)
        {
            try
            {
                using (ResourceSet rs = new ResourceSet(Common.resfile))
                using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    object sizeObj = rs.GetObject("CRPFWFileSize");
                    if (sizeObj == null)
                    {
                        return Fail("CRP firmware resource was not found.", null);
                    }

                    long totalSize = Convert.ToInt64(sizeObj);
                    long writtenSize = 0;
                    int sectorIndex = 0;

                    while (writtenSize < totalSize)
                    {
                        byte[] sector = rs.GetObject("CRPFWSector" + sectorIndex++) as byte[];
                        if (sector == null)
                        {
                            return Fail("CRP firmware sector resource was not found.", null);
                        }

                        writer.Write(sector);
                        writtenSize += sector.Length;
                    }
                }

                return new StorageFirmwareRecoveryResult
                {
                    Success = true,
                    SourceFilePath = outputPath
                };
            }
            catch (Exception ex)
            {
                return Fail("Create CRP firmware bin failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Converts the device's stored Intel HEX lines into a flat binary that starts at the
        /// address of the first data record. Output is built in 512-byte pages prefilled with 0xFF,
        /// so every address gap comes out as 0xFF bytes. Full pages are written as they fill, and
        /// the last page is written only up to its used length. Only firmware type value 2 is
        /// accepted, the type the failure message names as HEX.
        /// </summary>
        private static StorageFirmwareRecoveryResult CreateDevFirmwareBin(string outputPath, int devIndex)
        {
            try
            {
                if (Common.updateInfo == null)
                {
                    return Fail("UpdateInfo was not initialized.", null);
                }

                if (Common.updateInfo.GetDevFWType(devIndex) != 2)
                {
                    return Fail("Only HEX device firmware can be converted to bin automatically.", null);
                }

                uint lineNum = Common.updateInfo.GetDevFWLineNum(devIndex);
                if (lineNum == 0)
                {
                    return Fail("Device firmware resource was empty.", null);
                }

                using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    byte[] pageData = new byte[512];
                    Fill(pageData, 0xFF);

                    uint curAddress = 0;
                    ushort extAddress = 0;
                    int offset = 0;

                    for (int i = 0; i < lineNum; i++)
                    {
                        string line = Common.updateInfo.GetDevFWLine(devIndex, i);
                        if (string.IsNullOrEmpty(line) || line[0] != ':')
                        {
                            return Fail("Hex firmware data was corrupt.", null);
                        }

                        // Each record is ':' followed by two hex digits of byte count, four of
                        // load address and two of record type, with data from index 9. For
                        // example, ":10200000" describes 16 bytes at 0x2000 with type 00.
                        int count = Convert.ToInt32(line.Substring(1, 2), 16);
                        ushort addr = Convert.ToUInt16(line.Substring(3, 4), 16);
                        int type = Convert.ToInt32(line.Substring(7, 2), 16);

                        // Type 04 sets the upper 16 bits of the address for the data records that
                        // follow; every type other than 04 and 00 is skipped.
                        if (type == 0x04)
                        {
                            extAddress = Convert.ToUInt16(line.Substring(9, count * 2), 16);
                            continue;
                        }

                        if (type != 0x00)
                        {
                            continue;
                        }

                        // For example, extAddress 0x0001 and addr 0x2000 give 0x12000 (73728).
                        uint realAddress = (uint)(extAddress * 64 * 1024 + addr);
                        // A zero curAddress means no data has been placed yet, so the first data
                        // record only anchors the address and no leading filler is written. A
                        // record that continues exactly where the last one ended gives a
                        // difference of zero, skips gap handling and is appended at the current
                        // offset.
                        if (curAddress == 0)
                        {
                            curAddress = realAddress;
                        }
                        else if (realAddress - curAddress > 0)
                        {
                            uint distanceFromNext = realAddress - curAddress;
                            // If the gap crosses a page end, the current page is written, whole
                            // 0xFF pages are written for every full 512-byte page skipped, and the
                            // remainder becomes the new offset. Example: offset 500 and a gap of
                            // 600 gives 1 full filler page and offset 76.
                            if (offset + distanceFromNext >= 512)
                            {
                                writer.Write(pageData);
                                Fill(pageData, 0xFF);

                                // curAddress moves to the end of the page just written, so offset
                                // becomes the distance from that page boundary to the new record's
                                // address.
                                curAddress = (uint)(curAddress + 512 - offset);
                                offset = (int)(realAddress - curAddress);
                                for (int j = 0; j < offset / 512; j++)
                                {
                                    writer.Write(pageData);
                                }
                                offset %= 512;
                            }
                            else
                            {
                                // A gap inside the current page just moves ahead, leaving the
                                // skipped bytes at 0xFF; for example, offset 100 with a gap of 20
                                // continues at 120.
                                offset = (int)(offset + distanceFromNext);
                            }
                        }

                        for (int j = 0; j < count; j++)
                        {
                            // A full page is written only when another byte needs room, so a page
                            // filled by the last record is left for the final write below.
                            if (offset == 512)
                            {
                                writer.Write(pageData);
                                Fill(pageData, 0xFF);
                                offset = 0;
                            }

                            // Data byte j is read from the two characters starting at index 9 +
                            // 2j.
                            pageData[offset++] = Convert.ToByte(line.Substring(9 + j * 2, 2), 16);
                            realAddress++;
                        }

                        curAddress = realAddress;
                    }

                    // Writes the used part of the last page, which is all 512 bytes when the page
                    // was filled exactly.
                    if (offset > 0)
                    {
                        writer.Write(pageData, 0, offset);
                    }
                }

                return new StorageFirmwareRecoveryResult
                {
                    Success = true,
                    SourceFilePath = outputPath
                };
            }
            catch (Exception ex)
            {
                return Fail("Create device firmware bin failed: " + ex.Message, ex);
            }
        }

        private static void Fill(byte[] data, byte value)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = value;
            }
        }

        /// <summary>
        /// Builds a failure result with only Success, Message and Exception set.
        /// </summary>
        private static StorageFirmwareRecoveryResult Fail(string message, Exception ex)
        {
            return new StorageFirmwareRecoveryResult
            {
                Success = false,
                Message = message,
                Exception = ex
            };
        }
    }
}
