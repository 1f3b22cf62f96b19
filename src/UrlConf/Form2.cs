/*
 * A dialog for entering or editing one URL protocol handler: protocol name, comment, program and
 * parameters. Given a protocol, the constructor locks the name and fills the other boxes from
 * UrlProtocolHandlerConfig. OK is enabled only while protocol and program are non-empty. On click,
 * it writes the handler back through CreateURLProtocolHandler.
 */
using System;
using System.Windows.Forms;

namespace UrlConf
{
	public class Form2 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.TextBox textBox3;
		private System.Windows.Forms.TextBox textBox4;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;

		public Form2()
		{
			InitializeComponent();
		}

		public Form2(string protocol)
		{
			InitializeComponent();

			textBox1.Text = protocol;
			// Read-only, so OK always saves under the protocol being edited. Both Text assignments
			// fire TextChanged, and EnableOkButton rechecks both boxes each time.
			textBox1.ReadOnly = true;
			textBox2.Text = UrlProtocolHandlerConfig.GetComment(protocol);

			string command = UrlProtocolHandlerConfig.GetShellOpenCommand(protocol);
			if (command != null)
			{
				// parts[0] is the program without quotes, parts[1] the parameters, e.g. "\"/opt/My
				// Programs/foo\" -h $h" gives "/opt/My Programs/foo" and "-h $h".
				string[] parts = UrlProtocolHandlerConfig.SplitCommand(command);
				textBox3.Text = parts[0];
				textBox4.Text = parts[1];
			}
		}

		public string Protocol
		{
			get
			{
				return textBox1.Text;
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.textBox3 = new System.Windows.Forms.TextBox();
			this.textBox4 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 11);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Protocol:";
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(80, 8);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(304, 20);
			this.textBox1.TabIndex = 1;
			this.textBox1.Text = "";
			this.textBox1.TextChanged += new System.EventHandler(this.EnableOkButton);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 39);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "Comment:";
			// 
			// textBox2
			// 
			this.textBox2.Location = new System.Drawing.Point(80, 36);
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(304, 20);
			this.textBox2.TabIndex = 3;
			this.textBox2.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 67);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "Program:";
			// 
			// textBox3
			// 
			this.textBox3.Location = new System.Drawing.Point(80, 64);
			this.textBox3.Name = "textBox3";
			this.textBox3.Size = new System.Drawing.Size(304, 20);
			this.textBox3.TabIndex = 5;
			this.textBox3.Text = "";
			this.textBox3.TextChanged += new System.EventHandler(this.EnableOkButton);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 95);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(72, 16);
			this.label4.TabIndex = 6;
			this.label4.Text = "Parameters:";
			// 
			// textBox4
			// 
			this.textBox4.Location = new System.Drawing.Point(80, 92);
			this.textBox4.Name = "textBox4";
			this.textBox4.Size = new System.Drawing.Size(304, 20);
			this.textBox4.TabIndex = 7;
			this.textBox4.Text = "";
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(228, 124);
			this.button1.Name = "button1";
			this.button1.TabIndex = 8;
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(309, 124);
			this.button2.Name = "button2";
			this.button2.TabIndex = 9;
			this.button2.Text = "Cancel";
			// 
			// Form2
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(392, 156);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.textBox3);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.textBox4);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.button2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "Form2";
			this.Text = "URL Protocol Handler";
			this.ResumeLayout(false);

		}
		#endregion

		private void EnableOkButton(object sender, System.EventArgs e)
		{
			button1.Enabled = (textBox1.Text.Length > 0 && textBox3.Text.Length > 0);
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			// Program "/opt/foo" with parameters "-h $h" becomes "\"/opt/foo\" -h $h"; the quotes
			// keep spaces in the path together.
			string command = "\"" + textBox3.Text + "\"";
			if (textBox4.Text.Length > 0)
			{
				command += " " + textBox4.Text;
			}

			UrlProtocolHandlerConfig.CreateURLProtocolHandler(textBox1.Text, textBox2.Text, command);
		}
	}
}
