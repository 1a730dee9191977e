using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Thread = System.Threading.Thread;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.Win32;
using VsHost;
using Program = VsHost.Program;
using Xunit;

namespace ORiN2Menu.Tests
{
	// the add-in loaded by the Visual Studio stand-in, with its own registry key and TargetDir
	public class ConnectTests : IDisposable
	{
		const string Sdk = "Provider_Development";
		/// <summary>
		/// This is exactly what Program.Menu prints for Provider_Development: ten numbered buttons,
		/// with a "------" line wherever an entry sets BeginGroup.
		/// </summary>
		const string SdkMenu = "Menu bar:\nORiN2\n  1 CaoConfig\n  2 CaoTester\n    ------\n  3 CaoSQLConfig\n  4 CaoSQLLauncher\n  5 CaoSQLTester\n"
			+ "    ------\n  6 CaoOPCConfig\n  7 CaoOPCUAConfig\n    ------\n  8 CaoUPnPConfig\n    ------\n  9 ProcessCleaner\n    ------\n 10 Document Index (Provider Development)\n";
		/// <summary>
		/// The trailing slash lets the tests append relative paths such as "Doc\..." directly.
		/// </summary>
		readonly string targetDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
		readonly string xml = Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), "ORiN2Menu.xml");
		/// <summary>
		/// The data rows pair 127 with the _en documents and 1041 with the _ja documents.
		/// </summary>
		DTE2 ide = VsObject.NewIde(127);
		Array custom = new object[0];

		public void Dispose()
		{
			Registry.ClassesRoot.DeleteSubKeyTree(@"Software\ORiN2SDK", false);
			File.Delete(xml);
			if (Directory.Exists(targetDir))
				Directory.Delete(targetDir, true);
		}

		object Load(string productType, bool withTargetDir = true, ext_ConnectMode mode = ext_ConnectMode.ext_cm_Startup)
		{
			// A null productType writes no key. An empty string creates the key without a
			// ProductType. withTargetDir false leaves TargetDir out.
			if (productType != null)
			{
				RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"Software\ORiN2SDK");
				if (productType != "")
					key.SetValue("ProductType", productType);
				if (withTargetDir)
					key.SetValue("TargetDir", targetDir);
				key.Close();
			}
			return Program.Load(ide, mode);
		}

		// clicks a button whose program records its arguments; gives them
		string Started(object connect, int button, string program)
		{
			// The script is written at the slash form of the path, and its parent directories are
			// created first.
			program = program.Replace('\\', '/');
			Directory.CreateDirectory(Path.GetDirectoryName(program));
			// Writing to .tmp and then using mv makes the .args file appear complete, so the
			// polling loop never reads half a line.
			File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > \"$0.tmp\"; mv \"$0.tmp\" \"$0.args\"\n");
			System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
			Assert.EndsWith(": handled", Program.Click(connect, Program.Buttons(ide)[button - 1]));
			// Polls for up to 100 × 50 ms = 5 s. If the file never appears, ReadAllText throws and
			// the test fails.
			for (int i = 0; i < 100 && !File.Exists(program + ".args"); i++)
				Thread.Sleep(50);
			// echo adds a newline, which is trimmed here; a program started without arguments
			// gives "".
			return File.ReadAllText(program + ".args").TrimEnd('\n');
		}

		/// <summary>
		/// The empty ProductType row expects the same seven buttons as VALDERIA and its English
		/// document.
		/// </summary>
		[Theory]
		[InlineData("Runtime", 1041, 7, "runtime_ja")]
		[InlineData("Runtime_Utilities", 127, 10, "rtutl_en")]
		[InlineData(Sdk, 127, 10, "sdk_en")]
		[InlineData("VALDERIA", 1041, 7, "valderia_ja")]
		[InlineData("", 127, 7, "valderia_en")]
		public void LoadShowsTheProductsEntriesAndDocumentInTheIdesLanguage(string productType, int localeID, int buttons, string document)
		{
			ide = VsObject.NewIde(localeID);
			object connect = Load(productType);
			Assert.Equal(buttons, Program.Buttons(ide).Count);
			// The last button is the document index, started with no arguments.
			Assert.Equal("", Started(connect, buttons, targetDir + @"Doc\Doc_Index_" + document + ".htm"));
		}

		[Fact]
		public void ExtraEntriesFromTheXmlFollowAlwaysShownAndStartTheirPathAsItIs()
		{
			// The second entry has a relative path and an empty Args element.
			File.WriteAllText(xml, "<ORiN2Menu><Menu><Name>One</Name><Path>" + targetDir + "one</Path><Args>a b</Args></Menu>"
				+ "<Menu><Name>Two</Name><Path>two</Path><Args/></Menu></ORiN2Menu>");
			object connect = Load("Runtime");
			// XML entries follow Runtime's seven built-in entries after a separator, numbered 8
			// and 9.
			Assert.EndsWith("(Runtime)\n    ------\n  8 One\n  9 Two\n", Program.Menu(ide, connect));
			Assert.Equal("a b", Started(connect, 8, targetDir + "one"));
		}

		[Theory]
		[InlineData(ext_ConnectMode.ext_cm_Startup)]
		[InlineData(ext_ConnectMode.ext_cm_AfterStartup)]
		public void MenuIsBuiltOnStartupCompleteOrAtOnceAfterStartup(ext_ConnectMode mode)
		{
			// Program.Load calls OnStartupComplete only for ext_cm_Startup, so both modes must
			// build the same menu.
			Assert.Equal(SdkMenu, Program.Menu(ide, Load(Sdk, true, mode)));
		}

		[Fact]
		public void ASecondStartWithTheSameIdeFindsItsNamedCommandsAgain()
		{
			((IDTExtensibility2)Load(Sdk)).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
			// The first load's commands are still in the same IDE's Commands2, so Item finds them
			// instead of AddNamedCommand2 throwing "already exists".
			Assert.Equal(SdkMenu, Program.Menu(ide, Load(Sdk)));
		}

		[Theory]
		[InlineData(Sdk, true, vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled)]
		[InlineData(Sdk, false, vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusLatched)]
		[InlineData(null, false, vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusLatched)]
		public void CommandsAreEnabledOnlyWhenTargetDirIsFound(string productType, bool withTargetDir, vsCommandStatus expected)
		{
			object connect = Load(productType, withTargetDir);
			vsCommandStatus status = 0;
			object text = null;
			((IDTCommandTarget)connect).QueryStatus(Program.Buttons(ide)[0], vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			// Without TargetDir, the status is Supported|Latched with no Enabled bit.
			Assert.Equal(expected, status);
		}

		[Fact]
		public void ExecStartsTheEntrysProgramUnderTargetDirWithItsArgs()
		{
			// Button 7 is CaoOPCUAConfig in SdkMenu, and it runs CaoSQLConfig.exe with the
			// argument OPCUA.
			Assert.Equal("OPCUA", Started(Load(Sdk), 7, targetDir + @"CAOSQL\Bin\CaoSQLConfig.exe"));
		}

		[Theory]
		[InlineData("ORiN2Menu.Connect.ORiN2Menu", vsCommandExecOption.vsCommandExecOptionDoDefault)]
		[InlineData("ORiN2Menu.Connect.ORiN2Menu0", vsCommandExecOption.vsCommandExecOptionShowHelp)]
		public void ExecHandlesOnlyTheDefaultRunOfANumberedCommand(string command, vsCommandExecOption option)
		{
			object connect = Load(Sdk), varIn = null, varOut = null;
			// handled starts as true, so the assertion proves that Exec set it to false.
			bool handled = true;
			((IDTCommandTarget)connect).Exec(command, option, ref varIn, ref varOut, ref handled);
			Assert.False(handled);
		}

		[Theory]
		[InlineData(ext_DisconnectMode.ext_dm_HostShutdown, true)]
		[InlineData(ext_DisconnectMode.ext_dm_UserClosed, true)]
		[InlineData(ext_DisconnectMode.ext_dm_SolutionClosed, false)]
		public void UnloadRemovesTheMenuOnlyOnUserCloseOrHostShutdown(ext_DisconnectMode mode, bool removed)
		{
			object connect = Load(Sdk);
			((IDTExtensibility2)connect).OnDisconnection(mode, ref custom);
			// A removed popup leaves only the "Menu bar:" header.
			Assert.Equal(removed, Program.Menu(ide, connect) == "Menu bar:\n");
		}

		[Fact]
		public void EveryBuiltInEntrysIconIsInTheResources()
		{
			object connect = Load(Sdk);
			MethodInfo getResourceBitmap = typeof(Connect).GetMethod("GetResourceBitmap", BindingFlags.NonPublic | BindingFlags.Instance);
			// Reads the private list by reflection; entries with an empty Icon are skipped, and
			// menu.Name names the failing entry.
			foreach (Connect.MyMenu menu in (ArrayList)typeof(Connect).GetField("m_MenuList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connect))
				Assert.True(menu.Icon == "" || getResourceBitmap.Invoke(connect, new object[] { menu.Icon }) != null, menu.Name);
		}
	}
}
