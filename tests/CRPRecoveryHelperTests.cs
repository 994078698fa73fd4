using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CustomerFWU2Point5.Tests
{
    public class CRPRecoveryHelperTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RunRecoveryBuildsItsBinAndFailsWithoutARemovableDrive(bool withCRPImage)
        {
            string appBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string crpBin = Path.Combine(appBase, "CRPFW.bin");
            string devBin = Path.Combine(appBase, "FW.bin");
            File.Delete(crpBin);
            File.Delete(devBin);
            using (var drive = new TempDrive())
            {
                // The drive holds the firmware file, but it is a fixed drive, which the flow passes over.
                drive.Write("fw.bin", 0);
                Dictionary<string, object> entries = StorageFirmwareRecoveryTests.Device("2", ":020000001122CB");
                if (withCRPImage)
                {
                    entries["CRPFWFileSize"] = "1";
                    entries["CRPFWSector0"] = new byte[] { 0x33 };
                }
                drive.UseResources(entries);

                int closedForms = 0;
                bool result;
                using (var timer = new Timer { Interval = 200 })
                {
                    // The error dialog blocks; this timer runs inside its modal loop and closes it.
                    timer.Tick += (sender, e) =>
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            form.Close();
                            closedForms++;
                        }
                    };
                    timer.Start();
                    result = CRPRecoveryHelper.RunRecovery(new DeviceInterface());
                }

                Assert.False(result);
                Assert.True(closedForms > 0);
                Assert.Equal(withCRPImage ? new byte[] { 0x33 } : new byte[] { 0x11, 0x22 },
                    File.ReadAllBytes(withCRPImage ? crpBin : devBin));
                Assert.NotEqual(withCRPImage, File.Exists(devBin));
                Assert.Equal(new byte[] { 0 }, File.ReadAllBytes(Path.Combine(drive.Root, "fw.bin")));
            }
        }
    }
}
