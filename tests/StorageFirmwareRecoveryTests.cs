using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CustomerFWU2Point5.Tests
{
    public class StorageFirmwareRecoveryTests
    {
        private readonly StorageFirmwareRecovery recovery = new StorageFirmwareRecovery();

        internal static Dictionary<string, object> Device(string devFWType, string devFW)
        {
            return new Dictionary<string, object>
            {
                { "ProductName1", "Sample" }, { "VID1", "1234" }, { "PID1", "5678" },
                { "DevFWType1", devFWType }, { "DevFW1", devFW }
            };
        }

        private string Find(TempDrive drive, string label, bool includeFixedDrives, bool searchSubdirectories)
        {
            string targetFilePath;
            string deviceRoot;
            bool found = recovery.TryFindTargetFirmwareFile(null, label, includeFixedDrives, searchSubdirectories,
                out targetFilePath, out deviceRoot);
            Assert.Equal(found, targetFilePath != null);
            Assert.Equal(found ? drive.Root : null, deviceRoot);
            return targetFilePath;
        }

        [Fact]
        public void FindsDefaultNamesInOrderAtTheRootBeforeSubfolders()
        {
            using (var drive = new TempDrive())
            {
                drive.Write("sub/fw.bin", 1);
                Assert.Null(Find(drive, drive.Root, true, false));
                Assert.Equal(Path.Combine(drive.Root, "sub", "fw.bin"), Find(drive, drive.Root, true, true));

                string firmware = drive.Write("firmware.bin", 2);
                Assert.Equal(firmware, Find(drive, drive.Root, true, true));
                string fw = drive.Write("fw.bin", 3);
                Assert.Equal(fw, Find(drive, drive.Root, true, false));
            }
        }

        [Fact]
        public void PassesOverOtherLabelsAndFixedDrivesUnlessIncluded()
        {
            using (var drive = new TempDrive())
            {
                drive.Write("fw.bin", 1);
                Assert.Null(Find(drive, drive.Root + "x", true, false));
                Assert.Null(Find(drive, drive.Root, false, false));
            }
        }

        [Fact]
        public void ReplaceFromFileCopiesOverAReadOnlyTarget()
        {
            using (var drive = new TempDrive())
            {
                string target = drive.Write("fw.bin", 1, 2);
                File.SetAttributes(target, FileAttributes.ReadOnly);
                string source = Path.GetTempFileName();
                File.WriteAllBytes(source, new byte[] { 7, 8, 9 });

                StorageFirmwareRecoveryResult result = recovery.ReplaceFromFile(source, null, drive.Root, true, false);
                File.Delete(source);

                Assert.True(result.Success, result.Message);
                Assert.Equal(target, result.TargetFilePath);
                Assert.Equal(drive.Root, result.DeviceRoot);
                Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(target));
                Assert.Equal((FileAttributes)0, File.GetAttributes(target) & FileAttributes.ReadOnly);
            }
        }

        [Fact]
        public void ReplaceFromFileFailsWithoutSourceOrTarget()
        {
            using (var drive = new TempDrive())
            {
                string missing = Path.Combine(drive.Root, "missing.bin");
                Assert.Equal("Source firmware file does not exist: " + missing,
                    recovery.ReplaceFromFile(missing, null, drive.Root, true, false).Message);

                string source = drive.Write("source.bin", 1);
                StorageFirmwareRecoveryResult result = recovery.ReplaceFromFile(source, null, drive.Root, true, false);
                Assert.False(result.Success);
                Assert.Equal("Storage firmware file was not found.", result.Message);
            }
        }

        [Fact]
        public void DevFirmwareBinFollowsTheHexAddresses()
        {
            using (var drive = new TempDrive())
            {
                string target = drive.Write("fw.bin", 0);
                drive.UseResources(Device("2", string.Join("\r\n",
                    ":020000040000FA", ":02FFF000AABBAA", ":020000040001F9", ":01000200CC31",
                    ":01040800DD16", ":00000001FF")));

                StorageFirmwareRecoveryResult result = recovery.ReplaceFromInternalDevFirmware(1, null, drive.Root, true, false);

                // 0xFFF0 is the first data address; 0x10002 lies in the same page and 0x10408
                // one whole page further; 0xFF fills the gaps.
                byte[] expected = Enumerable.Repeat((byte)0xFF, 0x10408 - 0xFFF0 + 1).ToArray();
                expected[0] = 0xAA;
                expected[1] = 0xBB;
                expected[0x10002 - 0xFFF0] = 0xCC;
                expected[0x10408 - 0xFFF0] = 0xDD;
                Assert.True(result.Success, result.Message);
                Assert.Equal(expected, File.ReadAllBytes(target));
            }
        }

        [Theory]
        [InlineData("1", ":0100000011EE", "Only HEX device firmware can be converted to bin automatically.")]
        [InlineData("2", "", "Device firmware resource was empty.")]
        [InlineData("2", "0100000011EE", "Hex firmware data was corrupt.")]
        public void DevFirmwareBinRejectsBadFirmware(string devFWType, string devFW, string message)
        {
            using (var drive = new TempDrive())
            {
                drive.Write("fw.bin", 0);
                drive.UseResources(Device(devFWType, devFW));

                StorageFirmwareRecoveryResult result = recovery.ReplaceFromInternalDevFirmware(1, null, drive.Root, true, false);

                Assert.False(result.Success);
                Assert.Equal(message, result.Message);
            }
        }

        [Fact]
        public void CRPFirmwareJoinsItsSectorsInOrder()
        {
            using (var drive = new TempDrive())
            {
                string target = drive.Write("fw.bin", 0);
                var entries = new Dictionary<string, object>
                {
                    { "CRPFWSector1", new byte[] { 4, 5 } }, { "CRPFWSector0", new byte[] { 1, 2, 3 } }
                };
                drive.UseResources(entries);
                Assert.False(StorageFirmwareRecovery.HasInternalCRPFirmware());

                entries["CRPFWFileSize"] = "5";
                drive.UseResources(entries);
                Assert.True(StorageFirmwareRecovery.HasInternalCRPFirmware());
                Assert.True(recovery.ReplaceFromInternalCRPFirmware(null, drive.Root, true, false).Success);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(target));

                entries["CRPFWFileSize"] = "6";
                drive.UseResources(entries);
                Assert.Equal("CRP firmware sector resource was not found.",
                    recovery.ReplaceFromInternalCRPFirmware(null, drive.Root, true, false).Message);
            }
        }

        [Fact]
        public void FlashFirmwareJoinsItsSectorsInOrder()
        {
            using (var drive = new TempDrive())
            {
                string target = drive.Write("fw.bin", 0);
                drive.UseResources(new Dictionary<string, object>
                {
                    { "FlashFWFileSize", "4" }, { "FlashFWSector1", new byte[] { 3, 4 } },
                    { "FlashFWSector0", new byte[] { 1, 2 } }
                });

                Assert.True(recovery.ReplaceFromInternalFlashFirmware(null, drive.Root, true, false).Success);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(target));
            }
        }
    }
}
