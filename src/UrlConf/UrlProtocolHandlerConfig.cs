/*
 * Static helpers over HKEY_CLASSES_ROOT. A protocol key that has a "URL Protocol" value is a
 * handler, its default value is the comment, and shell\open\command holds the command line.
 * SplitCommand separates a command line into executable and parameters by probing the file system.
 * EasyUrlProtocolHandler describes a preset and builds the command line that points back at this
 * program.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using System.Collections;
using System.IO;

namespace UrlConf
{
	public sealed class UrlProtocolHandlerConfig
	{
		private UrlProtocolHandlerConfig()
		{
		}

		static private char[] whitespace = new char[] { ' ', '\t' };
		static private char[] quote = new char[] { '"' };

		/// <summary>
		/// The marker value may be an empty string; only its absence makes this false.
		/// </summary>
		static public bool IsURLProtocolHandler(string protocol)
		{
			RegistryKey key = Registry.ClassesRoot.OpenSubKey(protocol);
			return key != null && key.GetValue("URL Protocol") != null;
		}

		static public string[] GetURLProtocolHandlers()
		{
			string[] protocols = Registry.ClassesRoot.GetSubKeyNames();
			ArrayList handlerProtocols = new ArrayList();

			foreach (string protocol in protocols)
			{
				if (IsURLProtocolHandler(protocol))
				{
					handlerProtocols.Add(protocol);
				}
			}

			return (string[])handlerProtocols.ToArray(typeof(string));
		}

		/// <summary>
		/// Grows the executable candidate one token at a time until File.Exists succeeds. For
		/// C:\Program Files\App\app.exe -x, "C:\Program" fails, "C:\Program Files\App\app.exe"
		/// exists, and the parameters become "-x". If no prefix exists, the first token is used.
		/// Quotes are removed from the file part.
		/// </summary>
		public static string[] SplitCommand(string command)
		{
			int beg = SkipWhile(command, whitespace, 0);
			int end = SkipComponent(command, beg);
			int first = end;
			string file = command.Substring(0, end).TrimStart(whitespace).Replace("\"", "");
			while (end < command.Length && !File.Exists(file))
			{
				end = SkipWhile(command, whitespace, end);

				end = SkipComponent(command, end);

				file = command.Substring(0, end).TrimStart(whitespace).Replace("\"", "");
			}

			if (end >= command.Length && !File.Exists(file))
			{
				end = first;
				file = command.Substring(0, end).TrimStart(whitespace).Replace("\"", "");
			}

			string parameters = "";

			if (end < command.Length)
			{
				// The +1 skips one separator before any further whitespace is trimmed.
				parameters = command.Substring(end + 1).TrimStart(whitespace);
			}

			return new string[] { file, parameters };
		}

		/// <summary>
		/// Walks protocol\shell\open\command. Returns null if any level is missing, and "" if the
		/// command key has no default value.
		/// </summary>
		public static string GetShellOpenCommand(string protocol)
		{
			RegistryKey key = Registry.ClassesRoot.OpenSubKey(protocol);
			if (key != null)
			{
				key = key.OpenSubKey("shell");
			}
			if (key != null)
			{
				key = key.OpenSubKey("open");
			}
			if (key != null)
			{
				key = key.OpenSubKey("command");
			}
			if (key != null)
			{
				return key.GetValue("", "").ToString();
			}

			return null;
		}

		/// <summary>
		/// CreateSubKey opens existing keys or creates missing ones at each level.
		/// </summary>
		public static void SetShellOpenCommand(string protocol, string command)
		{
			RegistryKey key = Registry.ClassesRoot.CreateSubKey(protocol);
			key = key.CreateSubKey("shell");
			key = key.CreateSubKey("open");
			key = key.CreateSubKey("command");
			key.SetValue("", command);
		}

		public static string GetComment(string protocol)
		{
			RegistryKey key = Registry.ClassesRoot.OpenSubKey(protocol);
			if (key != null)
			{
				return key.GetValue("", "").ToString();
			}

			return null;
		}

		public static void SetComment(string protocol, string comment)
		{
			RegistryKey key = Registry.ClassesRoot.CreateSubKey(protocol);
			key.SetValue("", comment);
		}

		/// <summary>
		/// Writes the marker, then the comment, then the command, all under the same protocol key.
		/// </summary>
		public static void CreateURLProtocolHandler(string protocol, string comment, string command)
		{
			RegistryKey key = Registry.ClassesRoot.CreateSubKey(protocol);

			key.SetValue("URL Protocol", "");

			SetComment(protocol, comment);

			SetShellOpenCommand(protocol, command);
		}

		/// <summary>
		/// DeleteSubKeyTree removes the key with all subkeys and throws ArgumentException if it
		/// does not exist.
		/// </summary>
		public static void DeleteURLProtocolHandler(string protocol)
		{
			Registry.ClassesRoot.DeleteSubKeyTree(protocol);
		}

		/// <summary>
		/// Returns the index just past one token. A quoted run counts as part of the token, spaces
		/// included, so "C:\a b\x.exe" -y scanned from 0 stops after the closing quote.
		/// </summary>
		private static int SkipComponent(string s, int pos)
		{
			while (pos < s.Length && !IsIn(s[pos], whitespace))
			{
				if (s[pos] == '"')
				{
					pos++;
					pos = SkipUntil(s, quote, pos);
					pos++;
				}
				else
				{
					pos = SkipUntil(s, whitespace, pos);
				}
			}

			return pos;
		}

		private static bool IsIn(char c, char[] chars)
		{
			for (int i = 0; i < chars.Length; i++)
			{
				if (c == chars[i])
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the first index at or after pos whose character is not in chars, or s.Length.
		/// </summary>
		private static int SkipWhile(string s, char[] chars, int pos)
		{
			for (; pos < s.Length; pos++)
			{
				if (!IsIn(s[pos], chars))
				{
					break;
				}
			}

			return pos;
		}

		/// <summary>
		/// Returns the first index at or after pos whose character is in chars, or s.Length.
		/// </summary>
		private static int SkipUntil(string s, char[] chars, int pos)
		{
			for (; pos < s.Length; pos++)
			{
				if (IsIn(s[pos], chars))
				{
					break;
				}
			}

			return pos;
		}
	}

	public struct EasyUrlProtocolHandler
	{
		private string myProtocol;
		private string myName;
		private string myCommand;
		private string myParameters;
		private string myDefaultPort;

		public EasyUrlProtocolHandler(string protocol, string name, string command, string parameters, string defaultPort)
		{
			myProtocol = protocol;
			myName = name;
			myCommand = command;
			myParameters = parameters;
			myDefaultPort = defaultPort;
		}

		public string Protocol 
		{
			get
			{
				return myProtocol;
			}
		}

		public string Command 
		{
			get
			{
				return myCommand;
			}
		}

		public string Name 
		{
			get
			{
				return myName;
			}
		}

		/// <summary>
		/// For protocol "ssh" this yields "URL:SSH Protocol".
		/// </summary>
		public string Comment
		{
			get
			{
				return "URL:" + myProtocol.ToUpper(CultureInfo.InvariantCulture) + " Protocol";
			}
		}

		/// <summary>
		/// The shell replaces %1 with the clicked URL, so StartHandler receives it as args[0]. For
		/// rdp the result is "&lt;this exe&gt;" "%1" port=3389 -- "&lt;mstsc path&gt;" /v:$h:$p. An
		/// empty default port, as for smb, still emits "port=", which makes the default port an
		/// empty string.
		/// </summary>
		public string FullCommand
		{
			get
			{
				return
					Quote(System.Windows.Forms.Application.ExecutablePath)
					+ " "
					+ Quote("%1")
					+ " "
					+ (myDefaultPort == null ? "" : "port=" + myDefaultPort + " ")
					+ "-- "
					+ Quote(myCommand)
					+ " "
					+ myParameters;
			}
		}

		private string Quote(String s)
		{
			return "\"" + s + "\"";
		}
	}
}
