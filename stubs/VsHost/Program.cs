// A stand-in for Visual Studio, the host that loads the add-in: it reads ORiN2Menu.AddIn beside it, creates
// the add-in's class, prints the menu bar, clicks the buttons whose numbers are given, then shuts down.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VsHost
{
	public static class Program
	{
		static void Main(string[] args)
		{
			DTE2 ide = VsObject.NewIde(CultureInfo.CurrentUICulture.LCID);
			object connect = Load(ide, ext_ConnectMode.ext_cm_Startup);
			Console.Write(Menu(ide, connect));
			List<string> buttons = Buttons(ide);
			foreach (int number in args.Select(int.Parse))
				Console.WriteLine(number <= buttons.Count ? Click(connect, buttons[number - 1]) : "no button " + number);
			Array custom = new object[0];
			((IDTExtensibility2)connect).OnBeginShutdown(ref custom);
			((IDTExtensibility2)connect).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
			Console.Write(Menu(ide, connect));
		}

		// loads the add-in that ORiN2Menu.AddIn names, as Visual Studio does
		public static object Load(DTE2 ide, ext_ConnectMode mode)
		{
			string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
			XmlDocument addIn = new XmlDocument();
			addIn.Load(Path.Combine(dir, "ORiN2Menu.AddIn"));
			string fullClassName = addIn.GetElementsByTagName("FullClassName")[0].InnerText;
			IDTExtensibility2 connect = (IDTExtensibility2)Assembly.LoadFrom(Path.Combine(dir, addIn.GetElementsByTagName("Assembly")[0].InnerText)).CreateInstance(fullClassName);
			Array custom = new object[0];
			// The AddIn given here answers only ProgID, and any other property throws
			// NotImplementedException. Visual Studio's AddIn also answers Name and Description.
			connect.OnConnection(ide, mode, VsObject.Make<AddIn>("ProgID", fullClassName), ref custom);
			if (mode == ext_ConnectMode.ext_cm_Startup)
				connect.OnStartupComplete(ref custom);
			return connect;
		}

		// each popup of the menu bar, then its buttons
		static IEnumerable<VsObject> Controls(DTE2 ide)
		{
			foreach (VsObject popup in VsObject.ControlsOf(VsObject.Of(ide.CommandBars).Items["MenuBar"]).Controls)
				foreach (VsObject control in VsObject.ControlsOf(popup.Values["CommandBar"]).Controls.Prepend(popup))
					yield return control;
		}

		// the commands of the menu bar's buttons, in order
		public static List<string> Buttons(DTE2 ide) => Controls(ide).Where(c => c.Values.ContainsKey("Command")).Select(c => (string)c.Values["Command"]).ToList();

		// the menu bar as a user sees it: popups, numbered buttons, separators
		public static string Menu(DTE2 ide, object connect)
		{
			StringBuilder text = new StringBuilder("Menu bar:\n");
			int number = 0;
			foreach (VsObject control in Controls(ide))
			{
				if (!control.Values.ContainsKey("Command"))
					text.Append(control.Values["Caption"] + "\n");
				else
					text.AppendFormat("{0}{1,3} {2}{3}\n", Equals(control.Values["BeginGroup"], true) ? "    ------\n" : "", ++number,
						control.Values["Caption"], Enabled(connect, (string)control.Values["Command"]) ? "" : " (disabled)");
			}
			return text.ToString();
		}

		public static bool Enabled(object connect, string command)
		{
			vsCommandStatus status = 0;
			object text = null;
			((IDTCommandTarget)connect).QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			return (status & vsCommandStatus.vsCommandStatusEnabled) != 0;
		}

		// a click on a button: Exec where QueryStatus enables it, its error shown as the IDE shows it
		public static string Click(object connect, string command)
		{
			if (!Enabled(connect, command))
				return command + ": disabled";
			object varIn = null, varOut = null;
			bool handled = false;
			try
			{
				((IDTCommandTarget)connect).Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			}
			catch (Exception ex)
			{
				return command + ": " + ex.Message;
			}
			return command + (handled ? ": handled" : ": not handled");
		}
	}
}
