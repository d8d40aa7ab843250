/*
 * Runs the main window, which lists transfer profiles and turns menu and taskbar-thumbnail actions
 * into calls on a TransferManager. The transfer-information grid's columns come from the display
 * settings, and they are rebuilt whenever the column-list setting changes. The manager's
 * TransferInformationList feeds the profile list view, so every profile command acts on the items
 * currently selected there and shows any exception in a message box. When the window closes, the
 * manager saves and then disconnects every profile.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using jp.torlatix.app.tunnel.setting;
using jp.torlatix.app.tunnel.data;
using jp.torlatix.ui;

namespace jp.torlatix.app.tunnel
{
    /// <summary>
    /// PrilaNorWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PrilaNorWindow : EWindow
    {
		public TransferManager Manager
		{
			get;
			set;
		}

		/// <summary>
		/// Columns are added in the order the enum declares them, not in the order of the settings
		/// list. Each column is looked up as a resource named by getTemplateResourceName.
		/// </summary>
		public void refreshTransferInformationColumnList()
		{
			TransferInformationGridView.Columns.Clear();
			var list = PrilaNorSettingManager.Instance.DisplaySetting.TransferInformationDisplayColumnList;
			foreach(TransferInformationDisplayColumn column in Enum.GetValues(typeof(TransferInformationDisplayColumn)))
			{
				// An empty settings list means every column is shown.
				if(list.Count == 0 || list.Contains(column))
				{
					TransferInformationGridView.Columns.Add((GridViewColumn)TryFindResource(column.getTemplateResourceName()));
				}
			}
		}	

		public PrilaNorWindow()
        {
            InitializeComponent();

			refreshTransferInformationColumnList();
			var displaySetting = PrilaNorSettingManager.Instance.DisplaySetting;
			displaySetting.PropertyChanged += (sender, e) =>
			{ 
				// The property is matched by its name as a string, so other setting changes leave
				// the grid alone.
				if (e.PropertyName == "TransferInformationDisplayColumnList")
				{ 
					refreshTransferInformationColumnList();
				}
			};

			Manager = new TransferManager();
			TransferProfileListView.ItemsSource = Manager.TransferInformationList;

			//接続失敗はライブラリの方が判断する
			Manager.ConnectionFailed += (ti, message) => MessageBox.Show(string.Format("{0}の接続に失敗しました。{1}", ti.Name, message));
			// Both callbacks come from the manager's own failure and cancel handling, so these
			// handlers only display the message.
			Manager.OperationStopped += (ti, message) => MessageBox.Show(string.Format("{0}の操作をキャンセルしました。{1}", ti.Name, message));

			Title = Title + " " + PrilaNorSettingManager.Instance.Version;

			this.Loaded += (e, o) =>
			{
				//MenuBarの高さ分Marginを設定してテキストを隠さないようにしてる。
				this.TaskbarThumbnail.ThumbnailClipMargin = new Thickness(0, this.MainMenu.ActualHeight, 0, 0);
			};
			this.Closed += (e, o) =>
			{
				// The profiles are saved before any connection is torn down.
				Manager.save();
				Manager.disconnectAll();
			};
		}

		private void AddTransferProfileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			try
			{
				Manager.add();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		private void ModifyTransferProfileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var tis = TransferProfileListView.SelectedItems;
			if (tis.Count == 0)
			{
				string message = "転送プロファイルが選択されていません。";
				MessageBox.Show(message);
				return;
			}
			// A failure on one profile shows its message and the loop goes on to the next selected
			// profile.
			foreach (TransferInformation ti in tis)
			{
				try
				{
					Manager.edit(ti);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		private void RemoveTransferProfileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var tis = TransferProfileListView.SelectedItems;
			if (tis.Count == 0)
			{
				string message = "転送プロファイルが選択されていません。";
				MessageBox.Show(message);
				return;
			}
			// The selection is copied first because removing a profile from the bound list also
			// changes SelectedItems, which is being enumerated.
			var tmp = new List<TransferInformation>();
			foreach (TransferInformation ti in tis)
			{
				tmp.Add(ti);
			}
			foreach (TransferInformation ti in tmp)
			{
				// A connected profile is skipped with a message, and the rest of the selection is
				// still removed.
				if(ti.State.isConnected())
				{
					MessageBox.Show(string.Format("{0}は接続中なので削除できません。", ti.Name));
					continue;
				}
				Manager.remove(ti);
			}
		}

		private void ConnectTransferProfileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var tis = TransferProfileListView.SelectedItems;
			// There is no empty-selection check here, so with nothing selected the command does
			// nothing.
			foreach (TransferInformation ti in tis)
			{
				try
				{
					Manager.connect(ti);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		private void DisconnectTransferProfileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var tis = TransferProfileListView.SelectedItems;
			foreach (TransferInformation ti in tis)
			{
				try
				{
					Manager.disconnect(ti);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		private void DisplaySettingFolderCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			//最初に選択するディレクトリは自動的に作る
			try
			{
				var directoryName = PrilaNorSettingManager.Instance.SettingFileDirectory;
				if (directoryName != null)
				{
					var directory = new DirectoryInfo(directoryName);
					if (!directory.Exists)
					{
						directory.Create();
					}
				}

				// Starting a process on a directory path opens it in the shell, and only the
				// Win32Exception this can raise is caught.
				Process.Start(directoryName);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				MessageBox.Show("フォルダーの表示に失敗しましたっ。" + ex.Message);
			}
		}

		private void DisplaySettingWindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var window = new jp.torlatix.ui.SettingWindow();
			// The dialog edits a copy, and the live settings change only when SettingCommited
			// merges that copy back, so cancelling leaves them untouched.
			window.SettingObject = PrilaNorSettingManager.Instance.copy();
			window.SettingCommited += o => PrilaNorSettingManager.Instance.merge((PrilaNorSettingManager)window.SettingObject);
			window.Definition = Properties.Resources.SettingTree;
			window.Title = "設定";
			window.ShowInTaskbar = false;
			window.ShowDialog();
		}

		private void SelectPreviousThumbButton_Click(object sender, EventArgs e)
		{
			// Selection wraps around: with 3 items, an index of 0 becomes 2, and no selection (-1)
			// becomes 0.
			var index = this.TransferProfileListView.SelectedIndex;
			if (index == -1)
			{
				this.TransferProfileListView.SelectedIndex = 0;
			}
			else if (index == 0)
			{
				this.TransferProfileListView.SelectedIndex = this.TransferProfileListView.Items.Count - 1;
			}
			else
			{
				this.TransferProfileListView.SelectedIndex = this.TransferProfileListView.SelectedIndex - 1;
			}
		}

		private void SelectNextThumbButton_Click(object sender, EventArgs e)
		{
			// With 3 items, an index of 2 wraps to 0, and no selection (-1) also starts at 0.
			var index = this.TransferProfileListView.SelectedIndex;
			if (index == -1)
			{
				this.TransferProfileListView.SelectedIndex = 0;
			}
			else if (index == this.TransferProfileListView.Items.Count - 1)
			{
				this.TransferProfileListView.SelectedIndex = 0;
			}
			else
			{
				this.TransferProfileListView.SelectedIndex = this.TransferProfileListView.SelectedIndex + 1;
			}
		}

		private void Test2_Click(object sender, RoutedEventArgs e)
		{

		}
	}

	public static class TransferInformationDisplayColumnExtensionMethods
	{
		public static string getTemplateResourceName(this TransferInformationDisplayColumn column)
		{
			// The enum member's name gets "GridViewColumn" appended, so a member X maps to the
			// resource key "XGridViewColumn".
			return Enum.GetName(typeof(TransferInformationDisplayColumn), column) + typeof(GridViewColumn).Name;
		}
	}
}
