/*
 * Configures Windows URL protocol handlers, and also acts as the launcher that those handlers
 * call. Main chooses a mode from its arguments. "/uninstall" removes the preset registrations, and
 * a URL followed by "--" and a command starts that command with URL parts filled in. Any other
 * arguments open the form. The Basic tab offers the presets whose executables exist, each as a
 * checkbox that mirrors its registry state. The Advanced tab lists every registered protocol.
 * RefreshItems rebuilds both views. Checkbox and menu actions write through
 * UrlProtocolHandlerConfig and then patch the list view row by row.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;
using System.IO;

namespace UrlConf
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckedListBox checkedListBox1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.MenuItem menuItem10;

		/// <summary>
		/// Kept in a field so RefreshCheckedListBox can detach it while it rebuilds the list and
		/// reattach it afterwards.
		/// </summary>
		private ItemCheckEventHandler checkedListBox1ItemCheckHandler;

		/// <summary>
		/// Parallel to checkedListBox1.Items: entry i is the preset shown at row i, which is how
		/// CheckedListBox1ItemCheck maps e.Index back to a handler.
		/// </summary>
		private EasyUrlProtocolHandler[] shownHandlers = new EasyUrlProtocolHandler[0];

		/// <summary>
		/// Presets given as protocol, display name, executable path, parameter template using
		/// $-codes from SubstituteSpecials, and default port. A null port would leave "port=" out
		/// of FullCommand entirely.
		/// </summary>
		private static EasyUrlProtocolHandler[] handlers = new EasyUrlProtocolHandler[]
		{
			new EasyUrlProtocolHandler
				(
					"rdp",
					"Remote Desktop Connection",
					PathCombine(Environment.SystemDirectory, "mstsc.exe"), 
					"/v:$h:$p", 
					"3389"
				),
			new EasyUrlProtocolHandler
				(
					"ssh",
					"PuTTY",
					PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PuTTY", "PuTTY.exe"), 
					"-P $p $h",
					"22"
				),
			new EasyUrlProtocolHandler
				(
					"vnc",
					"RealVNC 4",
					PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RealVNC", "VNC4", "vncviewer.exe"), 
					"$h:$p", 
					"0"
				),
			new EasyUrlProtocolHandler
				(
					"smb",
					"Explorer",
					PathCombine(Environment.GetEnvironmentVariable("windir"), "explorer.exe"), 
					"file://///$h$q",
					""
				),
		};

		public MainForm()
		{
			InitializeComponent();

			// Created after InitializeComponent and first attached by RefreshItems through
			// RefreshCheckedListBox.
			checkedListBox1ItemCheckHandler = new ItemCheckEventHandler(CheckedListBox1ItemCheck);

			RefreshItems();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.listView1 = new System.Windows.Forms.ListView();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.tabPage2.SuspendLayout();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuItem10
			// 
			this.menuItem10.Index = 4;
			this.menuItem10.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.menuItem10.Text = "Refresh";
			this.menuItem10.Click += new System.EventHandler(this.RefreshItems);
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Comment";
			this.columnHeader2.Width = 300;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "URL Protocol";
			this.columnHeader1.Width = 100;
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItem7,
																						 this.menuItem8,
																						 this.menuItem9});
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.menuItem3});
			// 
			// menuItem8
			// 
			this.menuItem8.Enabled = false;
			this.menuItem8.Index = 1;
			this.menuItem8.Text = "Change...";
			this.menuItem8.Click += new System.EventHandler(this.changeMenuItem_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Enabled = false;
			this.menuItem9.Index = 2;
			this.menuItem9.Shortcut = System.Windows.Forms.Shortcut.Del;
			this.menuItem9.Text = "Delete";
			this.menuItem9.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 0;
			this.menuItem4.Text = "New...";
			this.menuItem4.Click += new System.EventHandler(this.newMenuItem_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Enabled = false;
			this.menuItem5.Index = 1;
			this.menuItem5.Text = "Change...";
			this.menuItem5.Click += new System.EventHandler(this.changeMenuItem_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Enabled = false;
			this.menuItem6.Index = 2;
			this.menuItem6.Shortcut = System.Windows.Forms.Shortcut.Del;
			this.menuItem6.Text = "Delete";
			this.menuItem6.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// menuItem13
			// 
			this.menuItem13.Index = 3;
			this.menuItem13.Text = "-";
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem2});
			this.menuItem1.Text = "File";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "Exit";
			this.menuItem2.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem4,
																					  this.menuItem5,
																					  this.menuItem6,
																					  this.menuItem13,
																					  this.menuItem10});
			this.menuItem3.Text = "Edit";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.listView1);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(496, 276);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Advanced";
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 0;
			this.menuItem7.Text = "New...";
			this.menuItem7.Click += new System.EventHandler(this.newMenuItem_Click);
			// 
			// listView1
			// 
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeader1,
																						this.columnHeader2});
			this.listView1.ContextMenu = this.contextMenu1;
			this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView1.FullRowSelect = true;
			this.listView1.Location = new System.Drawing.Point(0, 0);
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(496, 276);
			this.listView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.listView1.TabIndex = 0;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.DoubleClick += new System.EventHandler(this.changeMenuItem_Click);
			this.listView1.SelectedIndexChanged += new System.EventHandler(this.EnableEditMenuItems);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl1.Location = new System.Drawing.Point(0, 0);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(504, 302);
			this.tabControl1.TabIndex = 0;
			this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.EnableEditMenuItems);
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.checkedListBox1);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(496, 276);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Basic";
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.checkedListBox1.Location = new System.Drawing.Point(0, 0);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(496, 274);
			this.checkedListBox1.TabIndex = 4;
			this.checkedListBox1.ItemCheck += this.checkedListBox1ItemCheckHandler;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(504, 302);
			this.Controls.Add(this.tabControl1);
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "UrlConf";
			this.tabPage2.ResumeLayout(false);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		public static void Main(string[] args)
		{
			// Uninstall is checked first, so a bare "/uninstall" never opens the form.
			if (HandleUninstall(args)) return;
			if (StartHandler(args)) return;

			Application.Run(new MainForm());
		}

		private static bool StartHandler(string[] args)
		{
			// At least a URL, "--" and a command are required.
			if (args.Length < 3) return false;

			string defaultPort = null;

			Uri uri;
			try
			{
				uri = new Uri(args[0]);
			}
			catch (UriFormatException)
			{
				MessageBox.Show("Not an URL: " + args[0]);
				return true;
			}

			int cmdStart = 0;
			for (int i = 1; i < args.Length; i++)
			{
				if (args[i] == "--")
				{
					cmdStart = i + 1;
					break;
				}
				else if (args[i].StartsWith("port="))
				{
					defaultPort = args[i].Substring(5);
				}
			}

			// No "--" separator means this is not a handler invocation.
			if (cmdStart == 0) return false;

			// The search starts after the URL's text, so a " -- " inside the URL is skipped.
			int beg = Environment.CommandLine.IndexOf(" -- ", Environment.CommandLine.IndexOf(args[0]) + args[0].Length);
			if (beg < 0) return false;
			string cmdLine = Environment.CommandLine.Substring(beg + 4);

			int cmdEnd;

			// A quoted command ends after its closing quote; an unquoted one ends at the first
			// space or tab.
			if (cmdLine.StartsWith("\""))
			{
				cmdEnd = cmdLine.IndexOf('"', 1);
				if (cmdEnd >= 0) cmdEnd++;
			}
			else
			{
				cmdEnd = cmdLine.IndexOfAny(new char[] { ' ', '\t' });
			}

			// With no separator found, the whole remainder is started as-is and no $-codes are
			// replaced.
			if (cmdEnd < 0)
			{
				Process.Start(cmdLine);
			}
			else
			{
				string cmd = cmdLine.Substring(0, cmdEnd);
				if (cmd.StartsWith("\"")) cmd = cmd.Remove(0, 1);
				if (cmd.EndsWith("\"")) cmd = cmd.Remove(cmd.Length - 1, 1);
				// The +1 skips the single separator character after the command.
				string parameters = cmdLine.Substring(cmdEnd + 1);

				Process.Start(cmd, SubstituteSpecials(uri, parameters, defaultPort));
			}

			return true;
		}

		private static string SubstituteSpecials(Uri uri, string s, string defaultPort)
		{
			StringBuilder ret = new StringBuilder();
			bool special = false;
			for (int i = 0; i < s.Length; i++)
			{
				if (special)
				{
					switch (s[i])
					{
						case '$':
							ret.Append('$');
							break;
						case 's':
							ret.Append(uri.Scheme);
							break;
						case 'u':
							ret.Append(uri.UserInfo);
							break;
						case 'h':
							ret.Append(uri.Host);
							break;
						case 'p':
							if (uri.Port == -1)
							{
								ret.Append(defaultPort);
							}
							else
							{
								ret.Append(uri.Port);
							}
							break;
						case 'q':
							ret.Append(uri.PathAndQuery);
							break;
						case 'r':
							break;
						case 't':
							break;
					}

					special = false;
				}
				else if (s[i] == '$')
				{
					special = true;
				}
				else
				{
					ret.Append(s[i]);
				}
			}

			return ret.ToString();
		}

		/// <summary>
		/// Shared by both Change menu items and listView1 double-click. On OK the row is removed
		/// and re-added so its comment is reread from the registry.
		/// </summary>
		private void changeMenuItem_Click(object sender, System.EventArgs e)
		{
			string protocol = listView1.SelectedItems[0].SubItems[0].Text;
			Form2 form = new Form2(protocol);
			form.ShowDialog();

			if (form.DialogResult == DialogResult.OK)
			{
				RemoveHandler(protocol);
				AddHandler(protocol);
			}
		}

		private void newMenuItem_Click(object sender, System.EventArgs e)
		{
			Form2 form = new Form2();
			form.ShowDialog();

			if (form.DialogResult == DialogResult.OK)
			{
				AddHandler(form.Protocol);
			}
		}

		/// <summary>
		/// Deletes the whole registry key tree of the protocol before removing its row.
		/// </summary>
		private void deleteMenuItem_Click(object sender, System.EventArgs e)
		{
			string protocol = listView1.SelectedItems[0].SubItems[0].Text;

			DialogResult res = MessageBox.Show("Do you really want to delete the handler for the " + protocol + " protocol?", "Delete confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

			if (res == DialogResult.Yes)
			{
				UrlProtocolHandlerConfig.DeleteURLProtocolHandler(protocol);
				RemoveHandler(protocol);
			}
		}

		/// <summary>
		/// The comment is the protocol key's default value. No duplicate check is made, so callers
		/// remove any existing row first.
		/// </summary>
		private void AddHandler(string protocol)
		{
			string comment = UrlProtocolHandlerConfig.GetComment(protocol);
			listView1.Items.Add(new ListViewItem(new string[] { protocol, comment }));
		}

		private void RemoveHandler(string protocol)
		{
			// Only the first matching row is removed. The break also ends the loop right after the
			// collection is modified.
			foreach (ListViewItem item in listView1.Items)
			{
				if (item.SubItems[0].Text == protocol)
				{
					listView1.Items.Remove(item);
					break;
				}
			}
		}

		private void exitMenuItem_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Change and Delete in both menus are enabled only on the Advanced tab with exactly one
		/// row selected. Returning to Basic rebuilds the checkboxes so edits made on Advanced show
		/// up.
		/// </summary>
		private void EnableEditMenuItems(object sender, System.EventArgs e)
		{
			menuItem5.Enabled = menuItem6.Enabled = menuItem8.Enabled = menuItem9.Enabled 
				= (tabControl1.SelectedIndex == 1 && listView1.SelectedItems.Count == 1);

			if (tabControl1.SelectedIndex == 0)
			{
				RefreshCheckedListBox();
			}
		}

		private void RefreshItems(object sender, System.EventArgs e)
		{
			RefreshItems();
		}

		/// <summary>
		/// A preset is listed only if its executable exists. If its protocol is already registered,
		/// it is listed only when the registered command equals its FullCommand. A protocol owned
		/// by another program is hidden so that unchecking cannot delete it.
		/// </summary>
		private void RefreshCheckedListBox()
		{
			// Detached so the handler cannot run while the items and shownHandlers are out of
			// step.
			checkedListBox1.ItemCheck -= checkedListBox1ItemCheckHandler;
			checkedListBox1.Items.Clear();

			ArrayList shownHandlersList = new ArrayList();

			for (int i = 0; i < handlers.Length; i++)
			{
				EasyUrlProtocolHandler handler = handlers[i];

				if (File.Exists(handler.Command))
				{
					bool isChecked = false;
					if (UrlProtocolHandlerConfig.IsURLProtocolHandler(handler.Protocol))
					{
						if (UrlProtocolHandlerConfig.GetShellOpenCommand(handler.Protocol) != handler.FullCommand)
						{
							continue;
						}

						isChecked = true;
					}

					checkedListBox1.Items.Add
						(
							"Use " + handler.Name
							+ " to handle the "
							+ handler.Protocol.ToUpper(System.Globalization.CultureInfo.InvariantCulture)
							+ " Protocol"
							,
							isChecked
						);
					shownHandlersList.Add(handler);
				}
			}

			shownHandlers = (EasyUrlProtocolHandler[])shownHandlersList.ToArray(typeof (EasyUrlProtocolHandler));

			checkedListBox1.ItemCheck += checkedListBox1ItemCheckHandler;
		}

		/// <summary>
		/// Shows a wait cursor because GetURLProtocolHandlers scans every class key.
		/// </summary>
		private void RefreshItems()
		{
			Cursor oldc = Cursor;
			Cursor = Cursors.WaitCursor;

			RefreshCheckedListBox();

			string[] protocols = UrlProtocolHandlerConfig.GetURLProtocolHandlers();
			listView1.Items.Clear();
			foreach (string protocol in protocols)
			{
				AddHandler(protocol);
			}

			Cursor = oldc;
		}

		/// <summary>
		/// Compares the registry with the box's state before the click. On a mismatch both views
		/// are reloaded and nothing is written. Otherwise checking registers the preset's comment
		/// and FullCommand, and unchecking deletes the protocol key tree.
		/// </summary>
		private void CheckedListBox1ItemCheck(object sender, ItemCheckEventArgs e)
		{
			EasyUrlProtocolHandler handler = shownHandlers[e.Index];
			bool wasChecked = (e.CurrentValue == CheckState.Checked);
			bool willBeChecked = (e.NewValue == CheckState.Checked);

			bool isChecked = UrlProtocolHandlerConfig.IsURLProtocolHandler(handler.Protocol);

			if (isChecked != wasChecked)
			{
				/* Another process changed the registry in the meantime? */
				RefreshItems();
				return;
			}

			if (willBeChecked)
			{
				UrlProtocolHandlerConfig.CreateURLProtocolHandler(handler.Protocol, handler.Comment, handler.FullCommand);
				AddHandler(handler.Protocol);
			}
			else
			{
				UrlProtocolHandlerConfig.DeleteURLProtocolHandler(handler.Protocol);
				RemoveHandler(handler.Protocol);
			}
		}

		/// <summary>
		/// Folds Path.Combine over the parts from left to right and returns null for no parts.
		/// </summary>
		private static string PathCombine(params string[] pathes)
		{
			if (pathes.Length == 0) return null;

			string result = pathes[0];
			for (int i = 1; i < pathes.Length; ++i)
			{
				result = Path.Combine(result, pathes[i]);
			}
			return result;
		}

		/// <summary>
		/// Acts only on the single argument "/uninstall". It deletes a preset's key only when the
		/// registered command equals FullCommand, which embeds this program's path, so handlers set
		/// up elsewhere remain.
		/// </summary>
		private static bool HandleUninstall(string[] args)
		{
			if (args.Length != 1 || args[0] != "/uninstall") return false;

			for (int i = 0; i < handlers.Length; i++)
			{
				EasyUrlProtocolHandler handler = handlers[i];

				if (UrlProtocolHandlerConfig.IsURLProtocolHandler(handler.Protocol))
				{
					if (UrlProtocolHandlerConfig.GetShellOpenCommand(handler.Protocol) == handler.FullCommand)
					{
						UrlProtocolHandlerConfig.DeleteURLProtocolHandler(handler.Protocol);
					}
				}
			}

			return true;
		}
	}
}
