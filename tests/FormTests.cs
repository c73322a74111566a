/*
 * Drives Form1 against the test registry: it seeds stored paths, checks what the boxes show, edits
 * them, presses OK, and reads back what was saved.
 */
using System.Windows.Forms;
using FkeySetup;
using Xunit;

namespace Tests
{
    public class FormTests
    {
        [Fact]
        public void ShowsTheStoredPathsAndSavesTheChoices()
        {
            // The null leaves the P key without a value, and the N key is never created; both must
            // show as "".
            TestRegistry.SetPaths("Barcode", null, "/opt/scan/app");
            using (var form = new Form1())
            {
                form.Show();
                Control[] boxes = { form.Controls["comboBox1"], form.Controls["comboBox2"], form.Controls["comboBox3"], form.Controls["comboBox4"] };
                Assert.Equal(new[] { "Barcode", "", "/opt/scan/app", "" }, System.Array.ConvertAll(boxes, box => box.Text));

                boxes[0].Text = "Torch";
                boxes[1].Text = "/usr/bin/scanner";
                // An emptied box is expected to be saved as "Disenable".
                boxes[2].Text = "";
                boxes[3].Text = "Customer";
                ((Button)form.Controls["button1"]).PerformClick();
                // PerformClick runs the handler at once, and closing a shown modeless form
                // disposes it.
                Assert.True(form.IsDisposed);
            }
            Assert.Equal(new[] { "Torch", "/usr/bin/scanner", "Disenable", "Customer" },
                new[] { TestRegistry.GetPath(0), TestRegistry.GetPath(1), TestRegistry.GetPath(2), TestRegistry.GetPath(3) });
        }
    }
}
