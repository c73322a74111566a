/*
 * A dialog that edits the Path value under four registry keys, one combo box per key. On load each
 * box shows its key's Path, or an empty text where the key or the value is missing. OK writes
 * every box back, creating any missing key, and then closes the form. Both handlers pair
 * KeyConfigs[i] with Boxes[i], so the two arrays must keep the same order.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FkeySetup
{
    public class Form1 : Form
    {
        // The registry keys of the F, P, M and N keys, in the order of the combo boxes; the service
        // reads their Path values at its start.
        private static readonly string[] KeyConfigs =
        {
            @"SOFTWARE\OEM\FkeyConfig", @"SOFTWARE\OEM\PkeyConfig", @"SOFTWARE\OEM\MkeyConfig", @"SOFTWARE\OEM\NkeyConfig"
        };

        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private ComboBox comboBox3;
        private ComboBox comboBox4;
        private Button button1;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new array is built on each get, in the order of KeyConfigs.
        /// </summary>
        private ComboBox[] Boxes
        {
            get { return new ComboBox[] { comboBox1, comboBox2, comboBox3, comboBox4 }; }
        }

        // The same registry view that the service opens.
        private static RegistryKey OpenLocalMachine()
        {
            // The view is picked from the operating system, not from the process, so a 32-bit
            // build still reaches the 64-bit keys on a 64-bit system.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            using (RegistryKey rh = OpenLocalMachine())
            {
                for (int i = 0; i < KeyConfigs.Length; i++)
                {
                    using (RegistryKey key = rh.OpenSubKey(KeyConfigs[i]))
                    {
                        // OpenSubKey gives null for a missing key and GetValue gives null for a
                        // missing value; both end as an empty box.
                        object value = key == null ? null : key.GetValue("Path");
                        Boxes[i].Text = value == null ? "" : value.ToString();
                    }
                }
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            using (RegistryKey rh = OpenLocalMachine())
            {
                for (int i = 0; i < KeyConfigs.Length; i++)
                {
                    // CreateSubKey opens the key for writing, or creates it where it is missing.
                    using (RegistryKey key = rh.CreateSubKey(KeyConfigs[i]))
                    {
                        string path = Boxes[i].Text;
                        // The text is free, so a program path can be typed besides the listed
                        // items: an empty box is stored as "Disenable", and "Torch" or "/opt/app"
                        // is stored as typed.
                        key.SetValue("Path", path.Length == 0 ? "Disenable" : path, RegistryValueKind.String);
                    }
                }
            }
            // Close is reached only after all four keys are written; an exception from the
            // registry leaves the form open.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.comboBox1 = new ComboBox();
            this.comboBox2 = new ComboBox();
            this.comboBox3 = new ComboBox();
            this.comboBox4 = new ComboBox();
            this.button1 = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(60, 20);
            this.label1.Text = "F key";
            // 
            // label2
            // 
            this.label2.Location = new Point(12, 45);
            this.label2.Name = "label2";
            this.label2.Size = new Size(60, 20);
            this.label2.Text = "P key";
            // 
            // label3
            // 
            this.label3.Location = new Point(12, 75);
            this.label3.Name = "label3";
            this.label3.Size = new Size(60, 20);
            this.label3.Text = "M key";
            // 
            // label4
            // 
            this.label4.Location = new Point(12, 105);
            this.label4.Name = "label4";
            this.label4.Size = new Size(60, 20);
            this.label4.Text = "N key";
            // 
            // comboBox1
            // 
            this.comboBox1.Items.AddRange(new object[] { "Disenable", "Barcode", "Torch", "Customer" });
            this.comboBox1.Location = new Point(80, 12);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(280, 21);
            // 
            // comboBox2
            // 
            this.comboBox2.Items.AddRange(new object[] { "Disenable", "Barcode", "Torch", "Customer" });
            this.comboBox2.Location = new Point(80, 42);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new Size(280, 21);
            // 
            // comboBox3
            // 
            this.comboBox3.Items.AddRange(new object[] { "Disenable", "Barcode", "Torch", "Customer" });
            this.comboBox3.Location = new Point(80, 72);
            this.comboBox3.Name = "comboBox3";
            this.comboBox3.Size = new Size(280, 21);
            // 
            // comboBox4
            // 
            this.comboBox4.Items.AddRange(new object[] { "Disenable", "Barcode", "Torch", "Customer" });
            this.comboBox4.Location = new Point(80, 102);
            this.comboBox4.Name = "comboBox4";
            this.comboBox4.Size = new Size(280, 21);
            // 
            // button1
            // 
            this.button1.Location = new Point(285, 140);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.Text = "OK";
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // Form1
            // 
            this.AcceptButton = this.button1;
            this.ClientSize = new Size(374, 175);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.comboBox2);
            this.Controls.Add(this.comboBox3);
            this.Controls.Add(this.comboBox4);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "FkeySetup";
            this.Load += new EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }
    }
}
