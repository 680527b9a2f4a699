/*
 * Installs or uninstalls a desktop app under the roaming AppData folder, and picks the mode from
 * whether its executable is already there. Setup creates a unique temp folder, then runs a
 * background chain of steps: a connection check, a download of every key listed under the remote
 * prefix, a copy into the install folder, a check of the copy against the listing, and a launch.
 * Uninstall chains stopping the running process, deleting files, and removing the shortcuts. In
 * both chains each step returns a bool, and a false skips the steps after it. Progress, status
 * text and enabled flags are reactive properties for the XAML to bind, and a converter maps bools
 * to Visibility.
 */
using System;
using System.Windows;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using Reactive.Bindings;
using BelrorixNetwork;

namespace FenveVex
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Built in Initialize with the update bucket type; it handles the connection checks, key
		/// listings and downloads.
		/// </summary>
		private S3Network _s3Network;
		/// <summary>
		/// Set once in Initialize, before InitializeComponent, so bindings created from XAML see
		/// the final mode.
		/// </summary>
		public bool IsInstallMode { get; set; }
		private Log _log = new Log();
		/// <summary>
		/// Filled by CreateTempFolder for each setup run and removed in Setup_Click's finally
		/// block.
		/// </summary>
		private string _tempFolderPath = string.Empty;
		/// <summary>
		/// Set by CheckIsInstall during construction and again in Setup; IsFileDelete deletes under
		/// this path.
		/// </summary>
		private string _installPath = string.Empty;
		/// <summary>
		/// Listed keys start with this prefix. DownloadFile replaces it to build local paths and
		/// Setup strips it to compare, so "install/lib/a.dll" becomes temp\BelrorixApp/lib/a.dll on
		/// download and "lib/a.dll" in the comparison.
		/// </summary>
		private string s3Folder = "install/";

        /// <summary>
        /// Shared by the download and the uninstall progress; both steps set the maximum to an item
        /// count, not a percentage.
        /// </summary>
        public ReactivePropertySlim<double> DownloadBarValue { get; set; } = new ReactivePropertySlim<double>(0);
		public ReactivePropertySlim<double> DownloadBarMaximumValue { get; set; } = new ReactivePropertySlim<double>(0);
		public ReactivePropertySlim<string> StatusText { get; set; } = new ReactivePropertySlim<string>(string.Empty);
		public ReactivePropertySlim<bool> IsDownload { get; set; } = new ReactivePropertySlim<bool>(false);
		public ReactivePropertySlim<bool> IsDownloadEnabled { get; set; } = new ReactivePropertySlim<bool>(true);
		public ReactivePropertySlim<bool> IsComplete { get; set; } = new ReactivePropertySlim<bool>(false);
		public ReactivePropertySlim<bool> IsUninstall { get; set; } = new ReactivePropertySlim<bool>(false);
		public ReactivePropertySlim<bool> IsUninstallEnabled { get; set; } = new ReactivePropertySlim<bool>(true);

		/// <summary>
		/// Initialize runs first so the reactive properties already hold their start values when
		/// the XAML bindings attach.
		/// </summary>
		public MainWindow()
		{
			Initialize();
            InitializeComponent();
        }

		private void Initialize()
		{
			LogSetup();
			IsInstallMode = !CheckIsInstall();

			// Created in both modes, although only the install path uses it.
			_s3Network = new S3Network(_log, S3Network.BucketType.UPDATE);
			DownloadBarValue.Value = 0;
			DownloadBarMaximumValue.Value = 100;

			if (IsInstallMode)
			{
				StatusText.Value = "通信チェック中・・・";
				// The download button stays disabled until OnContentRendered finishes its
				// connection check.
				IsDownloadEnabled.Value = false;
			}
		}

		/// <summary>
		/// Runs after the first render, so the status text shows while connect blocks the UI
		/// thread.
		/// </summary>
		private void OnContentRendered(object sender, EventArgs args)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			// Falls back to the assembly name when no title attribute exists; the version becomes
			// empty if missing.
			string title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name;
			string version = assembly.GetName().Version?.ToString() ?? string.Empty;
			Title = title + " - " + version;

			if (IsInstallMode)
			{
				StatusText.Value = "通信チェック中・・・";
				IsDownloadEnabled.Value = false;
				_log.WriteLine("Start S3 Connect Check");
				// The result is not checked, so the status is cleared and the button re-enabled
				// whatever connect does.
				_s3Network.connect(S3Network.AccessMode.NONE, false);
				StatusText.Value = string.Empty;
				IsDownloadEnabled.Value = true;
			}
		}

		/// <summary>
		/// Also sets _installPath as a side effect, which the uninstall steps depend on.
		/// </summary>
		private bool CheckIsInstall()
		{
			_installPath = Path.Combine (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelrorixApp");
			if (File.Exists(Path.Combine(_installPath, "BelrorixApp.exe")) == true)
			{
				return true;
			}
			return false;
		}

		private void LogSetup()
		{
			// The log sits beside the executable and grows across runs because IsAppend is set.
			_log.FileName = AppDomain.CurrentDomain.BaseDirectory + "FenveVex.log";
			_log.IsAppend = true;
			_log.Encoding = System.Text.Encoding.UTF8;
		}

		private async void Setup_Click(object sender, RoutedEventArgs e)
		{
			_log.WriteLine("Setup Click");

			// Created on the UI thread before the task starts, so DownloadFile has a target
			// folder.
			CreateTempFolder();

			IsDownload.Value = true;
			IsDownloadEnabled.Value = false;

			try
			{
				// The lambda captures result; after a false, each later step is skipped and the
				// failing step's status message gets an error suffix.
				bool result = true;
				// The steps block on network calls, file IO and Thread.Sleep, so they run on a
				// pool thread.
				await System.Threading.Tasks.Task.Run(() => {
					if (result == true) result = IsS3Online();
					if (result == true) result = DownloadFile();
					if (result == true) result = Setup();
					if (result == true) result = ExecuteBelrorixApp();
					if (result == true)
					{
						StatusText.Value = "セットアップ完了";
						IsComplete.Value = true;
						_log.WriteLine("Setup Complite");
						return;
					}
					else
					{
						StatusText.Value = StatusText.Value + " エラーが発生しました";
						IsComplete.Value = true;
						_log.WriteLine("Setup Error");
						return;
					}
				});

			}
			catch (Exception ex)
			{
				_log.WriteLine("Exception: " + ex.Message + " -> " + ex.StackTrace);
				// Exceptions thrown inside the task surface at the await, are logged with their
				// stack trace, and are shown as a warning box.
				Dispatcher.Invoke(() => {
					MessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
				});
			}
			finally
			{
				// The temp folder is removed after success, failure or exception alike.
				DeleteTempFolder();
			}
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			_log.WriteLine("Close Click");
			Close();
		}

		/// <summary>
		/// Uses the same chained-result pattern as Setup_Click, with no temp folder and no finally
		/// block.
		/// </summary>
		private async void Uninstall_Click(object sender, RoutedEventArgs e)
		{
			_log.WriteLine("Uninstall Click");

			IsUninstall.Value = true;
			IsUninstallEnabled.Value = false;

			try
			{
				bool result = true;
				await System.Threading.Tasks.Task.Run(() => {
					// The process must be stopped first, or its files could stay locked during
					// deletion.
					if (result == true) result = IsExecute();
					if (result == true) result = IsFileDelete();
					if (result == true) result = IsStartuplinkDelete();
					if (result == true) result = IsStartMenulinkDelete();
					if (result == true)
					{
						StatusText.Value = "アンインストール完了";
						IsComplete.Value = true;
						_log.WriteLine("Uninstall Complite");
					}
					else
					{
						StatusText.Value = StatusText.Value + " エラーが発生しました";
						IsComplete.Value = true;
						_log.WriteLine("Uninstall Error");
					}
				});

			}
			catch (Exception ex)
			{
				_log.WriteLine("Exception: " + ex.Message + " -> " + ex.StackTrace);
				Dispatcher.Invoke(() => {
					MessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
				});
			}
		}
		private bool IsS3Online()
		{
			StatusText.Value = "ファイルサーバーと通信中…";

			HttpStatusCode code = _s3Network.getHttpStatusConnectCheck();
			// Any status other than 200 counts as unreachable and stops the setup chain.
			if (code != HttpStatusCode.OK)
			{
				StatusText.Value = "ファイルサーバーと通信できませんでした";
				return false;
			}
			return true;
		}

		private bool DownloadFile()
		{
			StatusText.Value = "ダウンロード中…";

			List<string> paths = _s3Network.getS3List(s3Folder);

			// The bar counts downloaded keys: with 40 keys, the value climbs from 1 to 40 against
			// a maximum of 40.
			DownloadBarMaximumValue.Value = paths.Count;

			int cnt = 0;
			foreach (string path in paths)
			{
				cnt++;
				string outPath = Path.Combine (_tempFolderPath, path.Replace (s3Folder, "BelrorixApp/"));

				_s3Network.downloadBucket(path, outPath);

				DownloadBarValue.Value = cnt;
			}

			return true;
		}

		private bool Setup()
		{
			StatusText.Value = "セットアップ中…";
			Thread.Sleep(2000);
			_installPath = Path.Combine (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelrorixApp");

			// Copies the whole downloaded tree over the install folder and overwrites existing
			// files.
			FolderCopy(Path.Combine (_tempFolderPath, "BelrorixApp"), _installPath);
			_log.WriteLine("FolderCopy Path:" + _installPath);

			//ファイルの差分検査
			string[] di_paths = Directory.GetFiles(_installPath, "*", SearchOption.AllDirectories);
			List<string> downloaded_paths = new List<string>();

			// Turns each absolute path into a slash-separated relative path, such as
			// ...\BelrorixApp\lib\a.dll into lib/a.dll, so it can match the listed keys.
			foreach (var di_path in di_paths)
			{
				string relative_path = di_path.Replace(_installPath + "\\", "");
				relative_path = relative_path.Replace(@"\", "/");
				//ローカルデータベースファイルほかは除外
				if (relative_path != "BelrorixDB.db")
				{
					downloaded_paths.Add(relative_path);
				}
			}

			// The listing is fetched again instead of reusing the one DownloadFile received.
			List<string> s3_paths = _s3Network.getS3List(s3Folder);
			bool match = false;
			foreach (var s3_path in s3_paths)
			{
				string s3_relative_path = s3_path.Replace(s3Folder, "");
				// A key equal to the prefix itself becomes empty and is ignored.
				if (s3_relative_path == string.Empty) continue;
				foreach (var downloaded_path in downloaded_paths)
				{
					if (s3_relative_path == downloaded_path)
					{
						match = true;
						break;
					}
				}
				// The flag is reset for the next key. The first key with no local counterpart is
				// logged, reported in a message box, and ends the step with false.
				if (match == true)
				{
					match = false;
					continue;
				}
				string exe_folder = System.IO.Directory.GetCurrentDirectory();
				_log.WriteLine("[" + s3_relative_path + "] ダウンロードに失敗.");
				MessageBox.Show("セットアップ中にエラーが発生しました。\n BelrorixAppに必要なファイルがファイヤーウォール等によって正常にダウンロードされていない可能性があります。貴社情報システム部門までご確認ください。ダウンロードに失敗したファイルについては [" + exe_folder + @"\FenveVex.log] に出力されています。","セットアップエラー");
				StatusText.Value = "セットアップエラー";
				return false;
			}
			return true;
		}

		private bool ExecuteBelrorixApp()
		{
			// Changes the process-wide current directory so the relative executable name resolves
			// inside the install folder.
			Environment.CurrentDirectory = _installPath;
			Process.Start("BelrorixApp.exe");
			_log.WriteLine("BelrorixApp Start");
			return true;
		}

		private void CreateTempFolder()
		{
			// The GUID suffix gives every run its own folder.
			_tempFolderPath = Path.Combine(Path.GetTempPath(), "BelrorixApp" + Guid.NewGuid().ToString());
			Directory.CreateDirectory(_tempFolderPath);
			_log.WriteLine("CreateTempFolder Path:" + _tempFolderPath);
		}

		private void DeleteTempFolder()
		{
			if (Directory.Exists(_tempFolderPath))
			{
				Directory.Delete(_tempFolderPath, true);
			}
			_log.WriteLine("DeleteTempFolder");

		}

		/// <summary>
		/// Recurses through subfolders. A destination directory takes the source attributes only
		/// when newly created. A copy failure on the hook DLL is ignored, and any other failure
		/// propagates to Setup_Click's catch.
		/// </summary>
		static void FolderCopy(string sourcePath, string destinationPath)
		{
			DirectoryInfo sourceDirectory = new DirectoryInfo(sourcePath);
			DirectoryInfo destinationDirectory = new DirectoryInfo(destinationPath);

			//コピー先のディレクトリがなければ作成する
			if (destinationDirectory.Exists == false)
			{
				destinationDirectory.Create();
				destinationDirectory.Attributes = sourceDirectory.Attributes;
			}

			//ファイルのコピー
			foreach (FileInfo fileInfo in sourceDirectory.GetFiles())
			{
				//同じファイルが存在していたら、常に上書きする
				try
				{
					fileInfo.CopyTo(destinationDirectory.FullName + @"\" + fileInfo.Name, true);
				}
				catch (Exception e)
				{
					// IndexOf above -1 means the file name contains that text.
					if (fileInfo.Name.IndexOf("BelrorixWMHook.dll") > -1)
					{
					}
					else{
						throw e;
					}
				}
			}

			//ディレクトリのコピー（再帰を使う）
			foreach (DirectoryInfo directoryInfo in sourceDirectory.GetDirectories())
			{
				FolderCopy(directoryInfo.FullName, destinationDirectory.FullName + @"\" + directoryInfo.Name);
			}
		}
		private bool IsExecute()
		{
			StatusText.Value = "起動確認中…";

			Thread.Sleep(1000);

			// Only the first matching process is killed, and the wait lasts at most five seconds
			// before the failure message.
			Process[] ProcessArray = Process.GetProcessesByName("BelrorixApp");
			if (ProcessArray.Count() == 0)
			{
				return true;
			}
			else
			{
				Process BelrorixAppProcess = ProcessArray[0];
				BelrorixAppProcess.Kill ();
				BelrorixAppProcess.WaitForExit(5000);
				if (BelrorixAppProcess.HasExited == true)
				{
					return true;
				}
			}

			_log.WriteLine("IsExecute Error");
			StatusText.Value = "BelrorixAppが終了できませんでした" + Environment.NewLine + "タスクトレイからLiteraAppを終了した後に再度実行してください";
			return false;
		}

		private bool IsFileDelete()
		{
			StatusText.Value = "アンインストール中…";

			Thread.Sleep(1000);

			DirectoryInfo rootfolderinfo = new DirectoryInfo(_installPath);
			FileInfo[] fileinfos = rootfolderinfo.GetFiles();

			// cnt counts every root file, including the skipped database, so the bar value tracks
			// the file's position in the array.
			DownloadBarMaximumValue.Value = fileinfos.Count() - 1;

			int cnt = 0;
			//ファイルの削除
			foreach (FileInfo info in fileinfos)
			{
				cnt++;
				Thread.Sleep(20);
				//BelrorixDBは削除しない
				if (info.Name == "BelrorixDB.db") continue;

				DownloadBarValue.Value = cnt;
				// Per-file failures are only logged, and the method still returns true.
				try
				{
					info.Delete();
					_log.WriteLine("FileDelete " + info.Name);
				}
				catch (Exception)
				{
					_log.WriteLine("FileDeleteError FileName:" + info.Name);
				}

			}
			// Subfolders are deleted recursively; the database file is only kept when it sits in
			// the root folder.
			foreach (DirectoryInfo info in rootfolderinfo.GetDirectories())
			{
				try
				{
					info.Delete(true);
					_log.WriteLine("FolderDelete \\" + info.Name);
				}
				catch (Exception e)
				{
					_log.WriteLine("FolderDelete FileName:" + info.Name);
					_log.WriteLine(e.Message);
				}
			}

			return true;
		}

		private bool IsStartuplinkDelete()
		{
			StatusText.Value = "スタートアップから削除中…";

            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
			string filePath = folderPath+ @"\BelrorixApp.lnk";
			Thread.Sleep(1000);
			// A missing shortcut is not an error; the step returns true either way.
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
				_log.WriteLine("Startuplink Delete");
			}
			return true;
		}

		private bool IsStartMenulinkDelete()
		{
			StatusText.Value = "スタートメニューから削除中…";

			string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
			string filePath = folderPath + @"\BelrorixApp.lnk";

			Thread.Sleep(1000);

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
				_log.WriteLine("StartMenulink Delete");
			}
			return true;
		}
	}

	/// <summary>
	/// Maps a bool to configurable Visibility values; both TrueTo and FalseTo must be set before
	/// any conversion.
	/// </summary>
	public class BoolToAnyVisibilityConverter : System.Windows.Data.IValueConverter
	{
		public Visibility? TrueTo { get; set; }
		public Visibility? FalseTo { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (!TrueTo.HasValue) throw new System.InvalidOperationException("TrueToにVisibilityが設定されていません");
			if (!FalseTo.HasValue) throw new System.InvalidOperationException("FalseToにVisibilityが設定されていません");
			// Returns UnsetValue for non-bool input, so WPF falls back to the binding's fallback
			// or default value.
			if (!(value is bool)) return System.Windows.DependencyProperty.UnsetValue;
			return (bool)value ? TrueTo : FalseTo;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The converter supports only one-way bindings.
			throw new NotSupportedException();
		}
	}
}
