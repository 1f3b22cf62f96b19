/*
 * xUnit tests for UrlConf's handler mode, /uninstall and MainForm's two tabs and dialogs, against
 * a private Mono registry under a per-run temp folder. They run one at a time because they share
 * that registry, environment variables, the current directory and the WinForms message loop. The
 * static constructor sets up the environment once, and the instance constructor empties the
 * registry's classes root before every test. Handler mode runs in a separate mono process whose
 * output is compared. The dialog tests hook Application.Idle to fill in and close the modal Form2
 * that a menu click opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UrlConf.Tests
{
	public class UrlConfTests
	{
		/// <summary>
		/// The Guid gives every run its own folder, so each run's registry starts empty.
		/// </summary>
		private static readonly string Temp = Path.Combine(Path.GetTempPath(), "UrlConf Tests " + Guid.NewGuid());

		static UrlConfTests()
		{
			// Before MainForm's client list and Mono's registry are first used: the stand-ins and a registry of our own.
			string stubs = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
			stubs = Path.Combine(stubs, "stubs");
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
			Environment.SetEnvironmentVariable("windir", stubs);
			// The child processes started by RunUrlConf inherit these variables and this
			// directory.
			Directory.SetCurrentDirectory(stubs);
		}

		public UrlConfTests()
		{
			// xUnit builds a new instance for each test, so every test starts with no classes-root
			// keys.
			foreach (string name in Registry.ClassesRoot.GetSubKeyNames())
			{
				Registry.ClassesRoot.DeleteSubKeyTree(name);
			}
		}

		[Fact]
		public void HandlerModeStartsTheClientWithTheUrlsParts()
		{
			// The expected output is the program's file name and the filled-in arguments, e.g.
			// $p→2222, $h→host.example, $u→bob, $s→ssh, $q→/a?b=1, $$→$. Without a port in the
			// URL, port=22 supplies it. A quoted URL containing " -- " is not split there, and its
			// spaces come out as %20.
			Assert.Equal("PuTTY.exe -P 2222 host.example bob ssh /a?b=1 $", RunUrlConf("ssh://bob@host.example:2222/a?b=1 port=22 -- PuTTY/PuTTY.exe -P $p $h $u $s $q $$"));
			Assert.Equal("PuTTY.exe -P 22 host.example", RunUrlConf("ssh://host.example port=22 -- PuTTY/PuTTY.exe -P $p $h"));
			Assert.Equal("PuTTY.exe -P 22 host.example /a%20--%20b", RunUrlConf("\"ssh://host.example/a -- b\" port=22 -- PuTTY/PuTTY.exe -P $p $h $q"));
		}

		[Fact]
		public void UninstallRemovesOnlyThisProgramsHandlers()
		{
			// ssh points at this executable and vnc at another program, so only ssh should go.
			UrlProtocolHandlerConfig.CreateURLProtocolHandler("ssh", "URL:SSH Protocol", PuTTYFullCommand());
			UrlProtocolHandlerConfig.CreateURLProtocolHandler("vnc", "URL:VNC Protocol", "\"/usr/bin/vncviewer\" %1");

			MainForm.Main(new string[] { "/uninstall" });

			Assert.Null(Registry.ClassesRoot.OpenSubKey("ssh"));
			Assert.Equal("\"/usr/bin/vncviewer\" %1", UrlProtocolHandlerConfig.GetShellOpenCommand("vnc"));
		}

		[Fact]
		public void BasicTabRegistersAndRemovesAClientHandler()
		{
			UrlProtocolHandlerConfig.CreateURLProtocolHandler("rdp", "URL:RDP Protocol", "\"/usr/bin/xfreerdp\" %1");

			using (MainForm form = new MainForm())
			{
				CheckedListBox list = (CheckedListBox)form.Controls.Find("checkedListBox1", true)[0];
				// Checking an item registers its handler immediately, and unchecking deletes the
				// whole key.
				Assert.Equal(new object[] { "Use PuTTY to handle the SSH Protocol", "Use RealVNC 4 to handle the VNC Protocol", "Use Explorer to handle the SMB Protocol" }, list.Items.Cast<object>());

				list.SetItemChecked(0, true);
				RegistryKey key = Registry.ClassesRoot.OpenSubKey("ssh");
				// The "URL Protocol" value is empty, the default value holds the comment, and
				// shell\open\command holds the full command.
				Assert.Equal("", key.GetValue("URL Protocol"));
				Assert.Equal("URL:SSH Protocol", key.GetValue(""));
				Assert.Equal(PuTTYFullCommand(), key.OpenSubKey(@"shell\open\command").GetValue(""));

				list.SetItemChecked(0, false);
				Assert.Null(Registry.ClassesRoot.OpenSubKey("ssh"));
			}
		}

		[Fact]
		public void AdvancedTabListsTheUrlProtocolKeys()
		{
			UrlProtocolHandlerConfig.CreateURLProtocolHandler("foo", "URL:Foo Protocol", "\"/opt/foo\" %1");
			// bar is listed with an empty comment. .txt has no "URL Protocol" value and must not
			// appear.
			Registry.ClassesRoot.CreateSubKey("bar").SetValue("URL Protocol", "");
			Registry.ClassesRoot.CreateSubKey(".txt").SetValue("", "txtfile");

			using (MainForm form = new MainForm())
			{
				Assert.Equal(new string[] { "bar ", "foo URL:Foo Protocol" }, Rows(form));
			}
		}

		[Fact]
		public void NewDialogSavesAHandlerOnlyOnceProtocolAndProgramAreFilledIn()
		{
			// Starts true, so the assertion below only passes if the button was really read as
			// disabled.
			bool okWithoutProtocol = true;

			using (MainForm form = new MainForm())
			{
				form.Show();
				// Hooked before the click, because ShowDialog blocks until the dialog closes.
				OnDialog(delegate(Form dialog)
				{
					// Program is filled first, so OK must still be off without a protocol.
					dialog.Controls["textBox3"].Text = "/opt/foo";
					okWithoutProtocol = dialog.Controls["button1"].Enabled;
					dialog.Controls["textBox1"].Text = "foo";
					dialog.Controls["textBox2"].Text = "URL:Foo Protocol";
					dialog.Controls["textBox4"].Text = "-h $h";
					((Button)dialog.Controls["button1"]).PerformClick();
				});
				// Second top-level menu, first item: opens an empty Form2.
				form.Menu.MenuItems[1].MenuItems[0].PerformClick();

				Assert.False(okWithoutProtocol);
				Assert.Equal(new string[] { "foo URL:Foo Protocol" }, Rows(form));
				Assert.Equal("\"/opt/foo\" -h $h", UrlProtocolHandlerConfig.GetShellOpenCommand("foo"));
			}
		}

		[Fact]
		public void ChangeDialogShowsAndSavesAnExistingHandler()
		{
			UrlProtocolHandlerConfig.CreateURLProtocolHandler("foo", "Foo", "\"/opt/My Programs/foo\" -h $h");
			string[] shown = null;

			using (MainForm form = new MainForm())
			{
				form.Show();
				((TabControl)form.Controls.Find("tabControl1", true)[0]).SelectedIndex = 1;
				((ListView)form.Controls.Find("listView1", true)[0]).Items[0].Selected = true;
				// Captures what the dialog showed before anything is changed, then changes only
				// the comment.
				OnDialog(delegate(Form dialog)
				{
					shown = new string[] { dialog.Controls["textBox3"].Text, dialog.Controls["textBox4"].Text, dialog.Controls["textBox2"].Text };
					dialog.Controls["textBox2"].Text = "URL:Foo Protocol";
					((Button)dialog.Controls["button1"]).PerformClick();
				});
				// Second item of the same menu edits the selected row.
				form.Menu.MenuItems[1].MenuItems[1].PerformClick();

				Assert.Equal(new string[] { "/opt/My Programs/foo", "-h $h", "Foo" }, shown);
				Assert.Equal(new string[] { "foo URL:Foo Protocol" }, Rows(form));
				Assert.Equal("\"/opt/My Programs/foo\" -h $h", UrlProtocolHandlerConfig.GetShellOpenCommand("foo"));
			}
		}

		[Fact]
		public void SplitCommandFindsTheProgram()
		{
			string program = Path.Combine(Temp, "My Programs", "foo");
			Directory.CreateDirectory(Path.GetDirectoryName(program));
			File.WriteAllText(program, "");

			Assert.Equal(new string[] { "/opt/My Programs/foo", "-h $h" }, UrlProtocolHandlerConfig.SplitCommand("\"/opt/My Programs/foo\" -h $h"));
			// An unquoted path containing spaces is split after the existing file's full path. A
			// missing file such as "/opt/foo" is still returned whole with empty parameters.
			Assert.Equal(new string[] { program, "-h $h" }, UrlProtocolHandlerConfig.SplitCommand(program + " -h $h"));
			Assert.Equal(new string[] { program, "" }, UrlProtocolHandlerConfig.SplitCommand(program));
			Assert.Equal(new string[] { "/opt/foo", "" }, UrlProtocolHandlerConfig.SplitCommand("/opt/foo"));
		}

		private static string PuTTYFullCommand()
		{
			// "%1" is quoted so the URL reaches the program as one argument.
			return "\"" + Application.ExecutablePath + "\" \"%1\" port=22 -- \"PuTTY/PuTTY.exe\" -P $p $h";
		}

		private static string RunUrlConf(string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				// Output is read to the end before WaitForExit, so a full pipe cannot block the
				// child.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output.Trim();
			}
		}

		private static string[] Rows(MainForm form)
		{
			ListView list = (ListView)form.Controls.Find("listView1", true)[0];
			// Each row reads "name comment", e.g. "bar " for an empty comment.
			return list.Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[1].Text).ToArray();
		}

		// Runs act on the Form2 that MainForm shows next, and closes it if act did not.
		private static void OnDialog(Action<Form> act)
		{
			EventHandler idle = null;
			idle = delegate
			{
				// Idle fires many times, so this waits until a visible Form2 exists.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is Form2 && form.Visible);
				if (dialog == null) return;

				// Unhooked before act runs, so act runs once even if it lets more idle events
				// through.
				Application.Idle -= idle;
				act(dialog);
				// Setting DialogResult closes a modal form, so ShowDialog returns and the test
				// does not hang.
				if (dialog.DialogResult == DialogResult.None) dialog.DialogResult = DialogResult.Cancel;
			};
			Application.Idle += idle;
		}
	}
}
