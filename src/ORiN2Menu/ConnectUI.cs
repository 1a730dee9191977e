/*
 * Adds a temporary ORiN2 popup at the end of the IDE's menu bar with one button for each
 * m_MenuList entry whose ShowLevel does not exceed m_iORiN2Level. Each button is bound to a named
 * command whose name ends in the entry's index. m_ORiN2Button uses the same index, so skipped
 * entries leave null slots.
 */
using System;
using System.Drawing;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace ORiN2Menu
{
	public partial class Connect
	{
		// メニューバーにORiN2のPopupとボタン群を一時的に作成する
		private void AddTemporaryUI()
		{
			CommandBar menuBar = ((CommandBars)_applicationObject.CommandBars)["MenuBar"];
			m_ORiN2Popup = (CommandBarPopup)menuBar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, menuBar.Controls.Count + 1, true);
			m_ORiN2Popup.Caption = "ORiN2";
			m_ORiN2Button = new CommandBarButton[m_MenuList.Count];

			Commands2 commands = (Commands2)_applicationObject.Commands;
			object[] contextGUIDS = new object[] { };
			// iPos counts only the buttons actually added, so they sit at positions 1, 2, 3 in the
			// popup even when i skips entries.
			int iPos = 1;
			for (int i = 0; i < m_MenuList.Count; i++)
			{
				MyMenu menu = (MyMenu)m_MenuList[i];
				if (menu.ShowLevel > m_iORiN2Level)
				{	// 提供されていない
					continue;
				}

				// コマンド名の末尾は要素番号。VSに残っているコマンドは再利用する
				Command command;
				try
				{
					command = commands.Item(_addInInstance.ProgID + ".ORiN2Menu" + i);
				}
				catch (ArgumentException)
				{
					// Reached when Commands.Item throws ArgumentException because no command has
					// this name yet.
					command = commands.AddNamedCommand2(_addInInstance, "ORiN2Menu" + i, menu.Name, menu.ToolTip, true, 59, ref contextGUIDS,
						(int)m_status, (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
				}
				m_ORiN2Button[i] = (CommandBarButton)command.AddControl(m_ORiN2Popup.CommandBar, iPos++);
				m_ORiN2Button[i].BeginGroup = menu.SplitLine;

				Bitmap bitmap = GetResourceBitmap(menu.Icon);
				if (bitmap != null)
				{
					try
					{
						m_ORiN2Button[i].Picture = (stdole.StdPicture)ImageConverter.GetIPictureDispFromImage(bitmap);
					}
					catch (NotImplementedException)
					{	// Monoでは画像を作れないので名前だけ表示する
					}
				}
			}
		}
	}
}
