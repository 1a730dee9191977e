using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace ORiN2Menu
{
	/// <summary>Object that implements the <code>IDTExtensibility2</code> interface.</summary>
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		// リボンと一緒に格納する情報
		public struct MyMenu
		{
			public string Name;				// メニューに表示する名前(ボタンには表示しない)
			public string ToolTip;			// ヘルプ(ボタンのみ)
			public string Path;				// FileName
			public string Args;				// 引数
			public string Icon;				// ボタンに使用するアイコンファイル名
			public bool SplitLine;			// 区切り線
			public int ShowLevel;			// 表示条件。この値より提供可能が小さいときに表示。-1はいつでも表示する。

			public MyMenu( string Name, string ToolTip, string Path, string Args, string Icon, bool SplitLine, int ShowLevel )
			{
				this.Name = Name;
				this.ToolTip = ToolTip;
				this.Path = Path;
				this.Args = Args;
				this.Icon = Icon;
				this.SplitLine = SplitLine;
				this.ShowLevel = ShowLevel;
			}
		};

		private DTE2 _applicationObject;
		private AddIn _addInInstance;
		private string m_strORiN2Path;					// ORiN2のインストールディレクトリのフルパス(ex C:\Program Files\ORiN2\)
														// 終わりに\\がつけられることに注意
		private int m_iORiN2Level;						// ORiN2を提供可能かどうか
														// 0:Not Install 1:Runtime 2:Runtime + Utilities 3:SDK フル
		private vsCommandStatus m_status;				// 有効かどうか 有効は常に固定
		private ArrayList m_MenuList;					// メニューとして表示させるリスト
		private CommandBarPopup m_ORiN2Popup;			// 作成したPopup
		private CommandBarButton[] m_ORiN2Button;		// 作成したボタン群

		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
			m_strORiN2Path = "";
			m_iORiN2Level = 0;
			// Starts without Enabled, so the commands stay disabled unless the install directory
			// is read from the registry below.
			m_status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusLatched;
			m_MenuList = new ArrayList();
		}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;

			// ドキュメントのアドレス。ボタンのstructureはコメントを参考
			MyMenu Doc = new MyMenu(
				"Document Index (VALDERIA Products)",		// ボタン名：後で更新！
				"",										// ヘルプ
				@"Doc\Doc_Index_valderia_ja.htm",			// 開くファイル位置：後で更新！
				"",										// 引数
				"",										// アイコンファイル名
				true,									// 前に区切り線を入れるかどうか
				0 );									// 表示条件

			// ORiN2がインストールされているかどうか
			RegistryKey regkey = Registry.ClassesRoot.OpenSubKey(@"Software\ORiN2SDK");
			// With no ORiN2SDK key, the level stays 0, the commands stay disabled, and the menu
			// list is still built.
			if (regkey != null)
			{
				m_strORiN2Path = (string)regkey.GetValue("TargetDir");		// ORiN2のインストールディレクトリ取得
				// Locale 1041 (Japanese) picks the _ja document index; every other locale gets
				// _en.
				int iLcid = _applicationObject.LocaleID;					// VisualStudioが日本語かどうか
				// The "" default means a missing ProductType falls through to the unknown branch
				// instead of calling CompareTo on null.
				string strProd = (string)regkey.GetValue("ProductType", "");	// ORiN2(Reg)から提供している製品かどうかを読み出し

				if (strProd.CompareTo("Runtime") == 0)
				{	// ランタイム
					m_iORiN2Level = 1;
					Doc.Name = "Document Index (Runtime)";
					// The path is relative to the install directory, e.g. Runtime under locale
					// 1041 gives Doc\Doc_Index_runtime_ja.htm.
					Doc.Path = @"Doc\Doc_Index_runtime_" + (iLcid == 1041 ? "ja" : "en") + ".htm";
				}
				else if (strProd.CompareTo("Runtime_Utilities") == 0)
				{	// ランタイム+ユーティリティ
					m_iORiN2Level = 2;
					Doc.Name = "Document Index (Runtime + Utilities Set)";
					Doc.Path = @"Doc\Doc_Index_rtutl_" + (iLcid == 1041 ? "ja" : "en") + ".htm";
				}
				else if (strProd.CompareTo("Provider_Development") == 0)
				{	// SDKフル
					m_iORiN2Level = 3;
					Doc.Name = "Document Index (Provider Development)";
					Doc.Path = @"Doc\Doc_Index_sdk_" + (iLcid == 1041 ? "ja" : "en") + ".htm";
				}
				else
				{	// 不明
					m_iORiN2Level = 0;
					Doc.Name = "Document Index (VALDERIA Products)";
					Doc.Path = @"Doc\Doc_Index_valderia_" + (iLcid == 1041 ? "ja" : "en") + ".htm";
				}
				regkey.Close();

				// GetValue returns null when TargetDir is absent, and then the commands remain
				// disabled.
				if (m_strORiN2Path != null)
				{	// ORiN2のディレクトリ確定後、有効にする
					m_status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
				}
			}

			// メニューリストの作成
			m_MenuList.Add(new MyMenu("CaoConfig", "", @"CAO\Tools\CaoConfig\Bin\CaoConfig.exe", "", "CaoConfig", false, 0));
			m_MenuList.Add(new MyMenu("CaoTester", "", @"CAO\Tools\CaoTester\Bin\CaoTester.exe", "", "CaoTester", false, 0));
			m_MenuList.Add(new MyMenu("CaoSQLConfig", "", @"CAOSQL\Bin\CaoSQLConfig.exe", "", "CaoSQLConfig", true, 0));
			m_MenuList.Add(new MyMenu("CaoSQLLauncher", "", @"CAOSQL\Bin\CaoSQLLauncher.exe", "", "CaoSQLRun", false, 0));
			m_MenuList.Add(new MyMenu("CaoSQLTester", "", @"CAOSQL\Bin\CaoSQLTester.exe", "", "CaoSQLTester", false, 0));
			// The OPC, OPC UA and UPnP entries start the same CaoSQLConfig.exe and differ only in
			// the argument passed.
			m_MenuList.Add(new MyMenu("CaoOPCConfig", "", @"CAOSQL\Bin\CaoSQLConfig.exe", "OPC", "CaoOPC", true, 2));
			m_MenuList.Add(new MyMenu("CaoOPCUAConfig", "", @"CAOSQL\Bin\CaoSQLConfig.exe", "OPCUA", "CaoOPC", false, 2));
			m_MenuList.Add(new MyMenu("CaoUPnPConfig", "", @"CAOSQL\Bin\CaoSQLConfig.exe", "UPNP", "UPnP", true, 2));
			m_MenuList.Add(new MyMenu("ProcessCleaner", "", @"Tools\ProcessClean\Bin\ProcessCleaner.exe", "", "Process_CleanB", true, 0));
			// The position in m_MenuList is the number Exec parses from the command name.
			// Inserting or reordering entries shifts every later number, including the XML entries
			// appended after this one.
			m_MenuList.Add(Doc);	// ドキュメント参照は一番下へ
			
			// ORiN2Menu.xmlファイルを呼んで追加リストを追加する
			ReadAdditionalXML();

			// VS起動中にプラグインが起動した時にはUIを動的に変更する
			if (connectMode == ext_ConnectMode.ext_cm_AfterStartup )
			{
				// When loaded after the IDE has started, OnStartupComplete is not raised, so the
				// UI is built here instead.
				AddTemporaryUI();
			}
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			try
			{
				// Only user close and host shutdown remove the buttons and popup. Other disconnect
				// modes leave them in place.
				switch (disconnectMode)
				{
					case ext_DisconnectMode.ext_dm_UserClosed:
					case ext_DisconnectMode.ext_dm_HostShutdown:
						// VS終了後、使用終了になったら動的に作成したボタンを削除する
						if (m_ORiN2Button != null)
						{
							for (int i=0; i<m_ORiN2Button.Length; i++)
							{
								if (m_ORiN2Button[i] != null)
								{
									m_ORiN2Button[i].Delete(true);
								}
							}
						}
						if (m_ORiN2Popup != null)
						{
							m_ORiN2Popup.Delete(true);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// Failures are shown to the user rather than thrown back into the host.
				MessageBox.Show( ex.ToString() );
			}
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification that the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
			AddTemporaryUI();
		}

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

		// Bitmapをリソースから取り出す
		private Bitmap GetResourceBitmap(string strBitmapName)
		{
			try
			{
				// A missing resource name makes GetObject return null, and the catch below turns
				// that into a null bitmap.
				ResourceManager rm = new ResourceManager("ORiN2Menu.IconImage", Assembly.GetExecutingAssembly());
				Icon icon = (Icon)rm.GetObject(strBitmapName);
				return icon.ToBitmap();
			}
			catch
			{
				return null;
			}
		}

		// ORiN2Menu.xmlのファイルを所得して、メニューリストに格納する
		private void ReadAdditionalXML()
		{
			// マニフェストファイルが存在する場所を探す
			string strManifestPath = Assembly.GetExecutingAssembly().Location;
			// The XML file is looked for next to the add-in assembly.
			strManifestPath = Path.Combine(Path.GetDirectoryName(strManifestPath), "ORiN2Menu.xml");

			if (!File.Exists(strManifestPath))
			{
				// A missing file just means no extra entries.
				return;
			}

			try
			{
				XmlDocument obXmlDoc = new XmlDocument();
				// External resources referenced by the file are not resolved while loading.
				obXmlDoc.XmlResolver = null;
				obXmlDoc.Load(strManifestPath);
				XmlElement xmlRoot = obXmlDoc.DocumentElement;
				XmlNodeList MenuNodeList = xmlRoot.GetElementsByTagName("Menu");
				int i;

				for (i = 0; i < MenuNodeList.Count; i++)
				{
					MyMenu addMenu = default(MyMenu);
					XmlElement MenuElement = (XmlElement)MenuNodeList.Item(i);
					// Each Menu needs Name, Path and Args children. A missing one throws, and
					// entries already added stay in the list.
					addMenu.Name = MenuElement.GetElementsByTagName("Name").Item(0).InnerText;
					addMenu.Path = MenuElement.GetElementsByTagName("Path").Item(0).InnerText;
					addMenu.Args = MenuElement.GetElementsByTagName("Args").Item(0).InnerText;
					addMenu.Icon = "";
					// Only the first XML entry gets a separator, which splits the XML entries from
					// the built-in ones.
					addMenu.SplitLine = (i == 0);
					// -1 marks an XML entry. Exec then uses its Path as written instead of
					// prefixing the ORiN2 directory.
					addMenu.ShowLevel = -1;
					m_MenuList.Add(addMenu);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show( ex.ToString() );
			}
		}

		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				// Status is reported only when no text is requested, and it is the same for every
				// command.
				status = m_status;
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled) 
		{
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				// コマンド名から要素番号を取り出す
				string strNum = commandName.Substring(commandName.LastIndexOf("u") + 1);
				int iNum;
				// Names without a numeric suffix are left unhandled.
				if (Int32.TryParse(strNum, out iNum))
				{
					MyMenu SelMenu = (MyMenu)m_MenuList[iNum];
					System.Diagnostics.Process.Start(
						(SelMenu.ShowLevel == -1 ? "" : m_strORiN2Path)
						 + SelMenu.Path, SelMenu.Args);
					handled = true;
				}
			}
		}
	}
}
