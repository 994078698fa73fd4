/*
 * Draws a custom check box: a 20×20 box at the left and the text starting at x = 30. The box shows
 * the checked image resource, or a rounded square outlined in the current box color. A left mouse
 * press toggles Checked, which repaints and raises CheckedChanged. Mouse enter and leave switch
 * the outline color between green and gray and change the cursor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CustomerFWU2Point5.Properties;

namespace CustomerFWU2Point5
{
    /// <summary>
    /// Makes CheckedChanged the event the Windows Forms designer wires up when the control is
    /// double-clicked.
    /// </summary>
    [DefaultEvent("CheckedChanged")]
    public class ColorCheckBox : UserControl
    {
        private static readonly Color IxtelinGreen = Color.FromArgb(68, 214, 44);
        private static readonly Color IxtelinGray = Color.FromArgb(204, 204, 204);

        private Color checkBoxColor;
        private bool isChecked;
        private string textValue;

        public ColorCheckBox()
        {
            // User painting with double buffering and repaint on resize lets OnPaint draw the
            // whole control without flicker. Transparent back color support is needed for the
            // Transparent BackColor set next.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.DoubleBuffer, true);
            BackColor = Color.Transparent;
            // The outline starts green and stays green until the pointer first leaves the control.
            CheckBoxColor = IxtelinGreen;
            Texts = "CheckBox";
            Size = new Size(150, 21);
            MouseDown += ColorCheckBox_MouseDown;
            MouseEnter += ColorCheckBox_MouseEnter;
            MouseLeave += ColorCheckBox_MouseLeave;
        }

        public event EventHandler CheckedChanged;

        [Category("Custom")]
        public Color CheckBoxColor
        {
            get { return checkBoxColor; }
            set
            {
                checkBoxColor = value;
                Refresh();
            }
        }

        [Category("Custom")]
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Assigning the current value does nothing, so CheckedChanged fires only on a real
                // change, and a handler that sets Checked again does not loop.
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                Refresh();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        [Category("Custom")]
        public string Texts
        {
            get { return textValue; }
            set
            {
                textValue = value ?? string.Empty;
                if (AutoSize)
                {
                    // With AutoSize on, the width is the measured text width plus 30 pixels for
                    // the box and gap, never below 30. For example, text measuring 90 px gives a
                    // width of 120.
                    Width = Math.Max(30, TextRenderer.MeasureText(textValue, Font).Width + 30);
                }
                Refresh();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (var pen = new Pen(checkBoxColor, 2f))
            {
                if (isChecked)
                {
                    e.Graphics.DrawImage(Resources.CB_Checked, 0, 0, 20, 20);
                }
                else
                {
                    DrawRounded(e.Graphics, pen, 0, 0, 20, 20, 6);
                }
            }

            using (Brush brush = new SolidBrush(IxtelinGray))
            using (Font font = new Font("Arial", 14f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                e.Graphics.DrawString(textValue, font, brush, 30, 2);
            }
        }

        private void ColorCheckBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Checked = !Checked;
            }
        }

        private void ColorCheckBox_MouseEnter(object sender, EventArgs e)
        {
            CheckBoxColor = IxtelinGreen;
            Cursor = Cursors.Hand;
        }

        private void ColorCheckBox_MouseLeave(object sender, EventArgs e)
        {
            CheckBoxColor = IxtelinGray;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Each AddArc uses radius as the side of the arc's bounding square, so with radius 6 each
        /// corner is a quarter circle 6 px across. The arcs run top-left, top-right, bottom-right,
        /// bottom-left, and CloseFigure joins the last arc back to the first.
        /// </summary>
        private static void DrawRounded(Graphics graphics, Pen pen, int x, int y, int width, int height, int radius)
        {
            using (var path = new GraphicsPath())
            {
                path.AddArc(x, y, radius, radius, 180, 90);
                path.AddArc(x + width - radius, y, radius, radius, 270, 90);
                path.AddArc(x + width - radius, y + height - radius, radius, radius, 0, 90);
                path.AddArc(x, y + height - radius, radius, radius, 90, 90);
                path.CloseFigure();
                graphics.DrawPath(pen, path);
            }
        }
    }
}
