using System;
using System.Drawing;
using System.Windows.Forms;
using CustomerFWU2Point5;

namespace ColorCheckBoxExample
{
    /// <summary>
    /// A form holding one ColorCheckBox; each change of its state is written to the console.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var form = new Form { Text = "ColorCheckBox example", BackColor = Color.FromArgb(40, 40, 40) };
            var checkBox = new ColorCheckBox { Texts = "Keep settings", Location = new Point(20, 20) };
            checkBox.CheckedChanged += (sender, e) => Console.WriteLine("Checked: " + checkBox.Checked);
            form.Controls.Add(checkBox);
            Application.Run(form);
        }
    }
}
