using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using CustomerFWU2Point5;
using Xunit;

namespace CustomerFWU2Point5.Tests
{
    public class ColorCheckBoxTests
    {
        [Fact]
        public void LeftPressTogglesAndRaisesCheckedChangedOnce()
        {
            var box = new ColorCheckBox();
            int raised = 0;
            box.CheckedChanged += (s, e) => raised++;

            typeof(ColorCheckBox).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });

            Assert.True(box.Checked);
            Assert.Equal(1, raised);
            box.Checked = true;
            Assert.Equal(1, raised);
        }

        [Fact]
        public void CheckedPaintShowsTheCheckedImage()
        {
            var image = (Bitmap)new ResourceManager("CustomerFWU2Point5.Properties.Resources",
                typeof(ColorCheckBox).Assembly).GetObject("CB_Checked");
            var box = new ColorCheckBox { BackColor = Color.Black };

            Assert.NotEqual(image.GetPixel(10, 10), Paint(box).GetPixel(10, 10));
            box.Checked = true;
            Assert.Equal(image.GetPixel(10, 10), Paint(box).GetPixel(10, 10));
        }

        private static Bitmap Paint(Control control)
        {
            var bitmap = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
            return bitmap;
        }
    }
}
