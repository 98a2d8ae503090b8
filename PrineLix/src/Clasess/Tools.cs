/*
 * Runs maintenance jobs for a desktop suite: removing a file association, cleaning install, cache
 * and temp folders, resetting user settings, checking web services, certificates and registry
 * settings, downloading and starting installers, and saving or restoring a user's data as a zip
 * archive. Jobs report through the MessageText, ProgressValue, ProcessCompleted and TestService
 * events rather than return values, so a host subscribes before calling. CleanAssociations,
 * ReInstall and ClearTemp first call CheckProcessesByName, which may ask the user through
 * CurrentDispatcher. Download addresses and folder names come from MetaData.Settings, which
 * GetSettings fills and never leaves null.
 */
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using PrineLix.Properties;
using SearchOption = System.IO.SearchOption;

namespace PrineLix.Clasess
{
	/// <summary>
	/// Instance state is only CurrentDispatcher and the event subscribers; the static Logger field
	/// is shared by all instances, and each use of it goes through ?. so leaving it null just turns
	/// that logging off.
	/// </summary>
	public class Tools
	{
		public static Logger Logger = null;
		/// <summary>
		/// Dispatcher of the UI thread; message boxes are raised through its Invoke, so it must be
		/// set before any path that may ask the user, or Invoke on null throws a
		/// NullReferenceException.
		/// </summary>
		public Dispatcher CurrentDispatcher { get; set; }

		/// <summary>
		/// Raised once per checked web item by TestServiceUpdate, with the status text and whether
		/// that item passed.
		/// </summary>
		public event EventHandler<TestServiceEventArgs> TestService;

		public class TestServiceEventArgs : EventArgs
		{
			public WebItem Item { get; set; }
			public string Response { get; set; }
			public bool Result { get; set; }
		}
		protected virtual void OnTestService(TestServiceEventArgs e)
		{
			TestService?.Invoke(this, e);
		}
		/// <summary>
		/// Reports one service check: the text goes out as a message graded Ok or Error, is traced,
		/// and TestService is raised. A null text becomes "" in the message but stays null in the
		/// event args. The flag is returned unchanged so TestServices can fold it into its overall
		/// result with &amp;=.
		/// </summary>
		private bool TestServiceUpdate(string _resp, bool _res, WebItem _item)
		{
			MessageTextUpdate(_resp ?? "", _res ? MessageLevel.Ok : MessageLevel.Error);
			Logger?.AddToLog(LogLevel.Trace, _resp);

			var l_TestServiceArgs = new TestServiceEventArgs()
			{
				Response = _resp,
				Result = _res,
				Item = _item
			};
			OnTestService(l_TestServiceArgs);

			return _res;
		}
		/// <summary>
		/// Exception form: reports the message as a failed check first, then logs the full
		/// exception at Error level.
		/// </summary>
		private void TestServiceUpdate(Exception _ex, WebItem _item)
		{
			TestServiceUpdate(_ex.Message, false, _item);
			Logger?.AddToLog(LogLevel.Error, _ex);
		}

		/// <summary>
		/// Carries every status line; the host shows it graded by Level.
		/// </summary>
		public event EventHandler<MessageTextEventArgs> MessageText;

		public class MessageTextEventArgs : EventArgs
		{
			public string Message { get; set; }
			public MessageLevel Level { get; set; }
		}
		/// <summary>
		/// Central reporting path: each status line is traced to the log and then raised as
		/// MessageText. The level defaults to None for plain progress notes.
		/// </summary>
		private void MessageTextUpdate(string _value, MessageLevel _level = MessageLevel.None)
		{
			Logger?.AddToLog(LogLevel.Trace, _value);

			var l_MessageTextArgs = new MessageTextEventArgs() { Message = _value, Level = _level };
			OnMessageText(l_MessageTextArgs);
		}
		private void MessageTextUpdate(Exception _ex)
		{
			MessageTextUpdate(_ex.Message, MessageLevel.Error);
			Logger?.AddToLog(LogLevel.Error, _ex);
		}
		protected virtual void OnMessageText(MessageTextEventArgs e)
		{
			MessageText?.Invoke(this, e);
		}
		/// <summary>
		/// Fed by download progress and by the fixed steps of RequiredProgramm;
		/// DownloadFileCallback resets it to 0.
		/// </summary>
		public event EventHandler<ProgressValueEventArgs> ProgressValue;

		public class ProgressValueEventArgs : EventArgs
		{
			public int ProgressPercentage { get; set; }
		}
		private void ProgressValueUpdate(int _value)
		{
			var l_ProgressValueArgs = new ProgressValueEventArgs() { ProgressPercentage = _value };
			OnProgressValue(l_ProgressValueArgs);
		}

		protected virtual void OnProgressValue(ProgressValueEventArgs e)
		{
			ProgressValue?.Invoke(this, e);
		}
		/// <summary>
		/// Raised with true when a downloaded file or the remote-access tool is started, and with
		/// TestServices' overall result; TestServices is the only source of false.
		/// </summary>
		public event EventHandler<ProcessCompletedEventArgs> ProcessCompleted;

		public class ProcessCompletedEventArgs : EventArgs
		{
			public bool Completed { get; set; }
		}
		/// <summary>
		/// Stops if the user cancels while a suite process is running; otherwise removes the
		/// per-user registration of the .tgeo extension.
		/// </summary>
		internal void CleanAssociations()
		{
			if (CheckProcessesByName())
			{
				MessageTextUpdate("Отменено пользователем.");
				return;
			}

			DeleteAssociation(".tgeo");

			MessageTextUpdate("Удаление связи проекта с программой завершено!");
		}
		/// <summary>
		/// Removes a per-user file association under HKCU\Software\Classes in two steps: first the
		/// class keys named by the default values of entries under the extension key, then the
		/// extension key itself. The second step runs even when the extension key is absent;
		/// DeleteSubKeyTree then throws, and the error is reported rather than propagated.
		/// </summary>
		private void DeleteAssociation(string _extension)
		{
			using (RegistryKey l_Key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + _extension))
			{
				if (l_Key != null)
				{
					var l_Subkeys = l_Key.GetValueNames();

					foreach (var item in l_Subkeys)
					{
						using (RegistryKey l_key1 = l_Key.OpenSubKey(item))
						{
							var val = l_key1?.GetValue(null).ToString();
							// Entries with no default value are skipped, so only those pointing at
							// another class name lead to a deletion.
							if (string.IsNullOrEmpty(val)) continue;

							// Each deletion has its own try, so one failing class key doesn't stop
							// the others or the final removal of the extension key.
							try
							{
								Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + val);
								MessageTextUpdate(string.Format(@"Удалено ..Software\Classes\{0}", val));
							}
							catch (Exception l_e)
							{
								MessageTextUpdate(l_e);
							}
						}
					}
				}
			}

			try
			{
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + _extension);
				MessageTextUpdate(string.Format(@"Удалено ..Software\Classes\{0}", _extension));
			}
			catch (Exception l_e)
			{
				MessageTextUpdate(l_e);
			}
		}
		private void ProcessCompletedUpdate(bool _value)
		{
			var l_ProcessCompletedArgs = new ProcessCompletedEventArgs() { Completed = _value };
			OnProcessCompleted(l_ProcessCompletedArgs);
		}

		protected virtual void OnProcessCompleted(ProcessCompletedEventArgs e)
		{
			ProcessCompleted?.Invoke(this, e);
		}

		/// <summary>
		/// Formats a byte count in binary units: 2^30 bytes or more gives gigabytes rounded to two
		/// decimals, anything smaller gives whole megabytes by integer division. Example:
		/// 1610612736 gives "1.5 Гб" (separator per current culture), 524288000 gives "500 Мб", and
		/// 0 gives "0 Мб".
		/// </summary>
		public static string GetMemoryText(ulong _memory)
		{
			if (_memory / 1073741824ul >= 1)
				return string.Format("{0} Гб", Math.Round(_memory / 1073741824d, 2));
			else
				return string.Format("{0} Мб", _memory / 1048576ul);
		}
		/// <summary>
		/// Forces a clean reinstall: after the running-process check it deletes the per-user
		/// apps\2.0 folder under LocalApplicationData, clears the check-module folders of the
		/// suite's data directories, and hands off to DeleteLinksAndExe, which prunes old program
		/// versions and starts or downloads the launcher.
		/// </summary>
		public void ReInstall()
		{
			if (CheckProcessesByName())
			{
				MessageTextUpdate("Отменено пользователем.");
				return;
			}

			var l_apps_2_0 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\apps\2.0";

			if (Directory.Exists(l_apps_2_0))
			{
				try
				{
					DelRekurs(l_apps_2_0);
					MessageTextUpdate(string.Format(@"Удален каталог apps\2.0"));
				}
				catch (IOException e)
				{
					MessageTextUpdate(e);
				}
			}
			else
				MessageTextUpdate(string.Format(@"Каталог apps\2.0 не обнаружен"));

			var l_pathTC = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ТехноКад";

			if (Directory.Exists(l_pathTC))
			{
				// The DataPath from the custom settings file wins; if it names no existing folder
				// (including the empty string returned when the base folder is missing), the
				// default folder under the roaming path is used. When the configured one exists,
				// the default folder is cleared as well, so both locations get cleaned.
				var l_dataPath = GetDataProgramm("ObnoNia-Экспресс", true);

				if (!Directory.Exists(l_dataPath))
					l_dataPath = l_pathTC + @"\ТехноКад-Экспресс";
				else
					DeleteFormatCheck(l_pathTC + @"\ТехноКад-Экспресс");

				MessageTextUpdate(@"Каталог данных : " + l_dataPath);

				DeleteFormatCheck(l_dataPath);
			}

			DeleteLinksAndExe();
		}
		/// <summary>
		/// Finds the launcher install folder from the working directory of a Start-menu shortcut
		/// and falls back to a fixed folder under Program Files (x86). In that folder it keeps only
		/// the newest release directory of each of two programs, then starts the launcher
		/// executable or, if it is missing or empty, downloads its setup to be started when the
		/// download completes.
		/// </summary>
		private void DeleteLinksAndExe()
		{
			var l_programPath = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Programs) + @"\ТехноКад");
			var l_programPathCommon = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) + @"\ТехноКад");

			// Launcher
			var l_launcherFile =
				l_programPath.Exists ?
				l_programPath.GetFiles().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == "ObnoNia-Обновление") : null;
			var l_launcherFileCommon =
				l_programPathCommon.Exists ?
				l_programPathCommon.GetFiles().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == "ObnoNia-Обновление") : null;
			// A shortcut in the all-users Start menu takes precedence over the per-user one.
			if (l_launcherFileCommon != null) l_launcherFile = l_launcherFileCommon;

			var l_combinePath = string.Empty;
			if (l_launcherFile != null)
			{
				// The WSH COM object loads the existing .lnk file; only its WorkingDirectory is
				// read, and the shortcut is never saved.
				var l_shell = new IWshRuntimeLibrary.WshShell();
				var l_shortCut = (IWshRuntimeLibrary.WshShortcut)l_shell.CreateShortcut(l_launcherFile.FullName);

				l_combinePath = l_shortCut.WorkingDirectory;
			}
			else
			{
				l_combinePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ElteVo", "Launcher");
			}
			MessageTextUpdate("Каталог ПО: " + l_combinePath);

			if (Directory.Exists(l_combinePath))
			{
				// Release folders are named <prefix>.Release.<version>; removing
				// "<prefix>.Release." leaves the part parsed by System.Version, e.g.
				// "TGeo.Release.3.2.1" gives 3.2.1.
				const string l_tGeo = "TGeo";
				const string l_tExpress = "TExpress";

				// Starting at Version 0.0 means any parsed version compares greater, so the first
				// folder found becomes the initial newest.
				Version l_lastV1 = new Version();
				var l_v1Dir = new Dictionary<Version, string>();
				Version l_lastV2 = new Version();
				var l_v2Dir = new Dictionary<Version, string>();
				foreach (var item in Directory.GetDirectories(l_combinePath, "*.Release.*"))
				{
					// Folders with a leading ~ are the ones DelProgDir renamed on a previous run;
					// they are removed here so that this run's rename to the same name does not
					// clash.
					if (Path.GetFileName(item).StartsWith("~"))
					{
						DelRekurs(item);
						continue;
					}

					string l_prog = Path.GetFileName(item);
					if (l_prog.StartsWith(l_tGeo))
					{
						var l_version = new Version(l_prog.Replace(l_tGeo + ".Release.", ""));
						if (l_lastV1 < l_version) l_lastV1 = l_version;
						l_v1Dir.Add(l_version, item);
					}
					else if (l_prog.StartsWith(l_tExpress))
					{
						var l_version = new Version(l_prog.Replace(l_tExpress + ".Release.", ""));
						if (l_lastV2 < l_version) l_lastV2 = l_version;
						l_v2Dir.Add(l_version, item);
					}
				}

				// Each call keeps only that program's newest version; an empty dictionary leaves
				// the folder untouched.
				DelProgDir(l_combinePath, l_lastV1, l_v1Dir);
				DelProgDir(l_combinePath, l_lastV2, l_v2Dir);
			}

			var l_launcher = new FileInfo(Path.Combine(l_combinePath, "TXLauncher.exe"));

			// A zero-length launcher counts as missing: the empty file is deleted and a fresh
			// setup is fetched.
			if (l_launcher.Exists && l_launcher.Length > 0)
			{
				ProcessStart(l_launcher.FullName);
			}
			else
			{
				if (l_launcher.Exists) l_launcher.Delete();
				// The download is asynchronous; starting the setup and raising ProcessCompleted
				// happen later in DownloadFileCallback, which gets the local path through
				// UserState.
				DowloadFileAsyncAndStart(Path.Combine(MetaData.Settings.CommonUri, MetaData.Settings.LauncherSetupName));
			}
		}
		/// <summary>
		/// Keeps the newest release directory by renaming it with a ~ prefix in the same folder and
		/// recursively deletes every other one. Example: with folders for 1.0 and 1.2 and _version
		/// 1.2, the 1.2 folder becomes "~TGeo.Release.1.2" and the 1.0 folder is deleted.
		/// </summary>
		private void DelProgDir(string _workDir, Version _version, Dictionary<Version, string> _dirs)
		{
			foreach (var l_dir in _dirs)
			{
				if (l_dir.Key == _version)
					Directory.Move(l_dir.Value, Path.Combine(_workDir, "~" + Path.GetFileName(l_dir.Value)));
				else
					DelRekurs(l_dir.Value);
			}
		}
		/// <summary>
		/// Synchronous download into MetaData.DownLoadDir, named after the last segment of the
		/// address and replacing any file of that name. It uses the current Windows credentials for
		/// both the server and the system proxy. Returns true on success and optionally starts the
		/// file. Any failure, including a null or malformed address, is reported and gives false.
		/// </summary>
		private bool WebDownLoadFile(string _address, bool _start = false)
		{
			using (WebClient client = new WebClient())
			{
				try
				{
					var l_uri = new System.Uri(_address);
					var l_fileName = Path.GetFileName(_address);
					var locPath = Path.Combine(MetaData.DownLoadDir, l_fileName);

					client.Credentials = CredentialCache.DefaultCredentials;
					client.Proxy = WebRequest.GetSystemWebProxy();
					client.Proxy.Credentials = CredentialCache.DefaultCredentials;

					client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
					client.DownloadFile(l_uri, locPath);

					MessageTextUpdate("Скачивание завершено: " + locPath);

					if (_start)
					{
						MessageTextUpdate("Запуск: " + locPath);
						ProcessStart(locPath);
					}

					return true;
				}
				catch (Exception e)
				{
					MessageTextUpdate(e);
				}
				return false;
			}
		}
		private void WebClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
		{
			ProgressValueUpdate(e.ProgressPercentage);
		}
		/// <summary>
		/// Deletes each direct subfolder whose name contains "Check", each in its own try so that
		/// one locked folder doesn't stop the rest. The "will be updated" message follows whenever
		/// at least one such folder was found, even if some deletes failed.
		/// </summary>
		private void DeleteFormatCheck(string _dataPath)
		{
			if (!Directory.Exists(_dataPath))
				return;

			var l_checkDirs = Directory.GetDirectories(_dataPath, "*Check*");

			if (l_checkDirs.Length != 0)
			{
				foreach (var l_checkDir in l_checkDirs)
				{
					var directoryInfo = new DirectoryInfo(l_checkDir);
					try
					{
						directoryInfo.Delete(true);
						MessageTextUpdate("Удален каталог: " + directoryInfo.FullName);
					}
					catch (Exception e)
					{
						MessageTextUpdate(e);
					}
				}

				MessageTextUpdate("Модуль контроля будет обновлен");
			}
			else
			{
				MessageTextUpdate("Модуль контроля отсутствует " + _dataPath);
			}
		}
		/// <summary>
		/// Deletes a folder tree bottom-up: files first, then subfolders recursively, then the
		/// folder itself. The single catch covers the whole level, so a file that can't be deleted
		/// stops the rest of this level, while a failing subfolder is handled by its own call and
		/// doesn't stop its siblings.
		/// </summary>
		private void DelRekurs(string _dir)
		{
			try
			{
				var directoryInfo = new DirectoryInfo(_dir);
				if (!directoryInfo.Exists)
					return;

				var dirs = directoryInfo.GetDirectories();
				var files = directoryInfo.GetFiles();

				foreach (var file in files)
				{
					file.Delete();
					MessageTextUpdate("Удален файл: " + file.FullName);
				}

				foreach (var dir in dirs)
				{
					DelRekurs(dir.FullName);
				}

				// The folder is listed again because a child may have survived; it is removed only
				// when it is really empty, so a partial failure leaves the remaining tree in place
				// instead of throwing.
				if (directoryInfo.GetDirectories().Length == 0 && directoryInfo.GetFiles().Length == 0)
				{
					directoryInfo.Delete();
					MessageTextUpdate("Удален каталог: " + directoryInfo.FullName);
				}
			}
			catch (Exception e)
			{
				MessageTextUpdate(e);
			}
		}
		/// <summary>
		/// Resolves a program's data folder under roaming AppData\ObnoNia; it returns an empty
		/// string when that base folder is missing. With _useCS it reads the custom settings XML
		/// and returns the text of the first element under the root's Global child whose name
		/// attribute is DataPath. Example: &lt;r&gt;&lt;Global&gt;&lt;v
		/// name="DataPath"&gt;D:\Data&lt;/v&gt;&lt;/Global&gt;&lt;/r&gt; gives "D:\Data". Without
		/// _useCS, or if the file, node or element is missing or unreadable, it returns the base
		/// folder. The returned DataPath is not checked for existence.
		/// </summary>
		private string GetDataProgramm(string _poName, bool _useCS)
		{
			var l_newPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoNia", _poName);
			if (Directory.Exists(l_newPath))
			{
				if (_useCS)
				{
					var l_customSettings = Path.Combine(l_newPath, "TExpress_CustomSettings.xml");
					if (File.Exists(l_customSettings))
					{
						try
						{
							var l_xml = new XmlDocument();
							l_xml.Load(l_customSettings);
							var l_rslt = l_xml?.DocumentElement?.SelectSingleNode("Global");
							if (l_rslt != null)
							{
								foreach (var l_element in l_rslt.ChildNodes)
								{
									// Non-element children such as comments or text are skipped by
									// the type test.
									if ((l_element is XmlElement) && (l_element as XmlElement).GetAttribute("name") == "DataPath")
										return (l_element as XmlElement).InnerText;
								}
							}
							l_xml = null;
						}
						catch (Exception el)
						{
							MessageTextUpdate(el);
						}
					}
				}
				return l_newPath;
			}
			else
				return string.Empty;
		}
		/// <summary>
		/// Starts an asynchronous download into MetaData.DownLoadDir and returns at once. The local
		/// path doubles as the user state, so DownloadFileCallback knows which file to start.
		/// </summary>
		private void DowloadFileAsyncAndStart(string _address)
		{
			string l_fileName = Path.GetFileName(_address);

			var l_uri = new System.Uri(_address);
			var locPath = Path.Combine(MetaData.DownLoadDir, l_fileName);

			MessageTextUpdate(string.Format("Скачивание: {0}", l_uri), MessageLevel.None);

			using (WebClient myWebClient = new WebClient())
			{
				myWebClient.Credentials = CredentialCache.DefaultCredentials;
				myWebClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
				myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCallback);
				myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(myWebClient_DownloadProgressChanged);
				myWebClient.DownloadFileAsync(l_uri, locPath, locPath);
			}
		}
		void myWebClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
		{
			ProgressValueUpdate(e.ProgressPercentage);
		}
		/// <summary>
		/// Handles the end of an asynchronous download. On an error it reports the error, plus the
		/// file that won't be started when a path was given; on cancel it only reports. On success
		/// with a path it starts the file through the shell and raises ProcessCompleted(true). The
		/// progress bar is reset to 0 on every outcome.
		/// </summary>
		void DownloadFileCallback(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				MessageTextUpdate("Ошибка при скачивании: " + e.Error.Message);
				if (e.UserState != null)
					MessageTextUpdate(string.Format("Не удалось запустить файл: {0}", e.UserState));
			}
			else if (!e.Cancelled)
			{
				if (e.UserState != null)
				{
					var f = (string)e.UserState;

					MessageTextUpdate("Скачивание завершено: " + f);
					Process.Start(f);
					ProcessCompletedUpdate(true);
				}
				else
					MessageTextUpdate("Скачивание завершено.");
			}
			else
				MessageTextUpdate("Скачивание отменено пользователем.");

			ProgressValueUpdate(0);
		}
		/// <summary>
		/// Resets a user's settings by deleting the files directly inside UserPath; subfolders are
		/// left alone. Each delete is tried separately, so locked files are only reported. A null
		/// user does nothing.
		/// </summary>
		public void ClearSettings(UserInfo _userInfo)
		{
			if (_userInfo != null)
			{
				MessageTextUpdate(string.Format("Сброс настроек для пользователя: {0}({1})", _userInfo.Name, _userInfo.Id));

				DirectoryInfo l_UserDir = new DirectoryInfo(_userInfo.UserPath);

				foreach (FileInfo item in l_UserDir?.GetFiles())
				{
					try
					{
						item.Delete();
						MessageTextUpdate(string.Format("Удален файл: {0}", item));
					}
					catch (Exception e)
					{
						MessageTextUpdate(e);
					}
				}

				MessageTextUpdate("Сброс завершен");
			}
		}

		/// <summary>
		/// Loads a JSON dictionary and recovers from backups when it can't. A missing folder or
		/// file gives an empty dictionary. After a good load it writes at most one dated backup per
		/// day and trims older ones. If loading fails it tries the backups and restores the main
		/// file from the first one that parses. Only if none parses does the outer catch log the
		/// error and return an empty dictionary, so the result is never null.
		/// </summary>
		public Dictionary<string, object> GetEditorData(string _editorDataPath, string _editorDataName)
		{
			Dictionary<string, object> l_rslt = new Dictionary<string, object>();
			try
			{
				if (!Directory.Exists(_editorDataPath))
					return new Dictionary<string, object>();

				string l_editorDataPath = Path.Combine(_editorDataPath, _editorDataName);

				try
				{
					if (File.Exists(l_editorDataPath))
					{
						// jss uses TypeNameHandling.All, so the JSON carries $type entries that
						// EditorDataBinder maps to types. A JSON null deserializes to null and is
						// turned into an exception so that the backup path runs.
						l_rslt = (Dictionary<string, object>)JsonConvert.DeserializeObject(File.ReadAllText(l_editorDataPath), jss);
						if (l_rslt == null)
							throw new Exception("Файл пуст");

						// Backup name pattern: <name>.<yyyyMMdd>.bak; it is written only if
						// today's file does not exist yet, so repeated loads on one day keep the
						// first good copy.
						string bakName = Path.Combine(_editorDataPath, string.Format("{0}.{1:yyyyMMdd}.bak", _editorDataName, DateTime.Now));
						if (!File.Exists(bakName))
						{
							try
							{
								File.Copy(l_editorDataPath, bakName, false);
								// Descending string order puts the newest date first, and Skip(5)
								// deletes all but the five newest matching backups, including the
								// one just written.
								foreach (var fi in Directory.GetFiles(_editorDataPath, _editorDataName + ".*.bak").OrderByDescending(a => a).Skip(5))
								{
									// Backup upkeep is best-effort: any copy or delete failure is
									// ignored and never affects the loaded data.
									try { File.Delete(fi); } catch { }
								}
							}
							catch
							{ }
						}
					}
					else
						l_rslt = new Dictionary<string, object>();
				}
				catch
				{
					// Recovery order: the plain <name>.bak is tried first, then the dated backups
					// newest first.
					var l_bakList = new List<string>(Directory.GetFiles(_editorDataPath, _editorDataName + ".*.bak").OrderByDescending(a => a));
					l_bakList.Insert(0, l_editorDataPath + ".bak");

					bool l_edataLoad = false;
					foreach (var f in l_bakList)
					{
						if (File.Exists(f))
						{
							try
							{
								l_rslt = (Dictionary<string, object>)JsonConvert.DeserializeObject(File.ReadAllText(f), jss);
								if (l_rslt == null)
									throw new Exception("Файл пуст");

								// Writing the recovered content back over the main file is
								// attempted, but a failure there still returns the recovered data.
								try { File.Copy(f, l_editorDataPath, true); } catch { }

								l_edataLoad = true;
								break;
							}
							catch
							{

							}
						}
					}
					// When no backup parses, the original exception is rethrown to the outer
					// catch, which logs it and returns an empty dictionary.
					if (!l_edataLoad) throw;
				}
			}
			catch (Exception e)
			{
				Logger?.AddToLog(LogLevel.Error, "Ошибка загрузки " + _editorDataName, e);
				// Debug.Assert only acts in DEBUG builds; release builds just log and go on with
				// an empty dictionary.
				Debug.Assert(false, "Ошибка загрузки " + _editorDataName + ": " + e.Message);
				l_rslt = new Dictionary<string, object>();
			}

			if (l_rslt == null) l_rslt = new Dictionary<string, object>();
			return l_rslt;
		}
		/// <summary>
		/// Writes the dictionary as indented JSON with type names to &lt;path&gt;\editor.json
		/// through a temp file. The current editor.json is first copied to editor.json.bak, then
		/// the temp file is copied over it. If that copy fails, the new content is kept as
		/// editor.json.&lt;yyyyMMddHHmmss&gt;.bak instead, and the temp file is removed in every
		/// case. An empty or null path returns without writing.
		/// </summary>
		public void SaveEditorData(string EditorDataStorePath, Dictionary<string, object> _dEditorData)
		{
			// Ошибка сохранения статистики не может приводить к ошибке выполнения команды
			try
			{
				if (string.IsNullOrEmpty(EditorDataStorePath))
				{
					return;
				}

				Directory.CreateDirectory(EditorDataStorePath);
				// GetTempFileName creates an empty file in the user temp folder. Serializing there
				// first means a serialization error leaves editor.json untouched.
				var l_tempEditorDataData = Path.GetTempFileName();
				try
				{
					File.WriteAllText(l_tempEditorDataData, JsonConvert.SerializeObject(_dEditorData, jss));
				}
				catch
				{
					try { File.Delete(l_tempEditorDataData); } catch { }
					throw;
				}

				string l_editorDataPath = Path.Combine(EditorDataStorePath, "editor.json");

				try { if (File.Exists(l_editorDataPath)) File.Copy(l_editorDataPath, l_editorDataPath + ".bak", true); } catch { }

				try
				{
					try
					{
						File.Copy(l_tempEditorDataData, l_editorDataPath, true);
					}
					catch
					{
						var bakName = string.Format("{0}.{1:yyyyMMddHHmmss}.bak", l_editorDataPath, DateTime.Now);
						// If even the fallback copy fails, the partly written backup is deleted,
						// and the original error is rethrown to the outer catch.
						try { File.Copy(l_tempEditorDataData, bakName, true); } catch { try { File.Delete(bakName); } catch { } }

						throw;
					}
				}
				finally
				{
					try { File.Delete(l_tempEditorDataData); } catch { }
				}
			}
			catch (Exception ex)
			{
				Debug.Assert(false, "Ошибка сохранения editor.json: " + ex.Message);
			}
		}
		/// <summary>
		/// Builds the user profile list from per-user folders whose names carry a fixed domain
		/// suffix, taken first from the configured data folder and then from the default folder
		/// where the name is not already present. Each profile is matched by subject name to a
		/// certificate in the current user's personal store; a valid one is preferred, otherwise
		/// the last expired match. Profiles with no match keep the placeholder name. EditorDataPath
		/// and DataPath always point at the configured folder, even for profiles found only in the
		/// default one.
		/// </summary>
		public List<UserInfo> GetListUserInfo()
		{
			var l_rslt = new List<UserInfo>();

			string l_dataPath = GetDataProgramm("ObnoNia-Экспресс", true);
			string l_defaultDataPath = GetDataProgramm("ObnoNia-Экспресс", false);

			var l_newDir = Directory.Exists(l_dataPath) ? Directory.GetDirectories(l_dataPath, "*.rosreestr.ru").ToList() : new List<string>();
			var l_oldDir = Directory.Exists(l_defaultDataPath) ? Directory.GetDirectories(l_defaultDataPath, "*.rosreestr.ru") : new string[0];
			foreach (var l_uDir in l_oldDir)
				if (!l_newDir.Any(a => a.EndsWith(Path.GetFileName(l_uDir)))) l_newDir.Add(l_uDir);

			var x509CertStore = new X509Certificate2Collection();
			using (var store = new X509Store("MY", StoreLocation.CurrentUser))
			{
				// "MY" is the personal store; OpenExistingOnly opens it without creating it.
				store.Open(OpenFlags.OpenExistingOnly);
				x509CertStore = store.Certificates;
			}

			foreach (var item in l_newDir)
			{
				var l_userId = new DirectoryInfo(item).Name;

				var l_item = new UserInfo
				{
					Id = l_userId,
					UserPath = item,
					EditorDataPath = Path.Combine(l_dataPath, "EditorData", l_userId),
					DataPath = l_dataPath,
					Name = "Сертификат отсутствует"
				};

				if (!l_rslt.Any(u => u.Id == l_userId))
				{
					// FindBySubjectName matches the user id as a substring of the subject, and
					// validOnly false returns every match regardless of validity.
					var l_find = x509CertStore.Find(X509FindType.FindBySubjectName, l_userId, false);
					if (l_find.Count > 0)
					{
						// validOnly true also requires the certificate to pass chain validation,
						// not only to be inside its validity period.
						var l_findValidOne = l_find.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
						if (l_findValidOne.Count > 0)
							SetCerificate(l_userId, l_item, l_findValidOne[0]);
						else
						{
							var l_findByTimeExpired = l_find.Find(X509FindType.FindByTimeExpired, DateTime.Now, false);
							// Among expired matches, the last in store order is taken.
							if (l_findByTimeExpired.Count > 0)
								SetCerificate(l_userId, l_item, l_findByTimeExpired[l_findByTimeExpired.Count - 1]);
						}
					}
				}

				l_rslt.Add(l_item);
			}

			return l_rslt;
		}
		/// <summary>
		/// Attaches the certificate and its NotBefore date as text. When the user id appears in the
		/// subject at an index above zero, it builds a display name from the subject fields.
		/// Example: "CN=u, SN=Surname, G=Given Names, C=RU" gives "Surname Given Names". Each value
		/// is read up to the next comma.
		/// </summary>
		private void SetCerificate(string _userId, UserInfo _userInfo, X509Certificate2 _x509Cert)
		{
			_userInfo.Certificate = _x509Cert;
			_userInfo.Date = _x509Cert.NotBefore.ToString();

			if (_x509Cert.Subject.IndexOf(_userId) > 0)
			{
				int start = _x509Cert.Subject.IndexOf("SN=");
				if (start < 0)
				{
					start += 4;
					var finish = _x509Cert.Subject.IndexOf(",", start);

					_userInfo.Name = _x509Cert.Subject.Substring(start, finish - start);
				}
				else
				{
					start += 3;
					var finish = _x509Cert.Subject.IndexOf(",", start);

					_userInfo.Name = _x509Cert.Subject.Substring(start, finish - start);

					start = _x509Cert.Subject.IndexOf("G=", finish) + 2;
					finish = _x509Cert.Subject.IndexOf(",", start);

					_userInfo.Name += " " + _x509Cert.Subject.Substring(start, finish - start);
				}
			}
		}

		/// <summary>
		/// Starts the remote-access tool from the download folder if a non-empty copy exists and
		/// raises ProcessCompleted(true). Otherwise it deletes any empty leftover and downloads the
		/// tool asynchronously, so DownloadFileCallback starts it when it arrives.
		/// </summary>
		public void RemoteAccess()
		{
			FileInfo l_remoteAccess = new FileInfo(Path.Combine(MetaData.DownLoadDir, MetaData.Settings.RemoteAccessName));

			if (l_remoteAccess.Exists && l_remoteAccess.Length > 0)
			{
				MessageTextUpdate("Файл " + l_remoteAccess.Name + " существует.");
				MessageTextUpdate("Запуск " + l_remoteAccess.FullName + ".");
				Process.Start(l_remoteAccess.FullName);
				ProcessCompletedUpdate(true);
			}
			else
			{
				if (l_remoteAccess.Exists) l_remoteAccess.Delete();
				DowloadFileAsyncAndStart(Path.Combine(MetaData.Settings.CommonUri, MetaData.Settings.RemoteAccessName));
			}
		}
		/// <summary>
		/// Moves cache items of both the default and the configured data folder to the Recycle Bin.
		/// Without a custom DataPath both names are the same folder, so the second pass finds
		/// little or nothing left.
		/// </summary>
		public void ClearCache()
		{
			string l_defaultDataPath = GetDataProgramm("ObnoNia-Экспресс", false);
			string l_dataPath = GetDataProgramm("ObnoNia-Экспресс", true);

			DeleteCacheFiles(l_defaultDataPath);
			DeleteCacheFiles(l_dataPath);

			MessageTextUpdate("Перемещение в корзину завершено!");
		}
		/// <summary>
		/// Within an existing data folder, this sends to the Recycle Bin the top-level *.cache
		/// files, top-level files and folders matching the patterns from settings, and then the
		/// extra folders from settings. If the data folder is missing, nothing is touched, the
		/// extra folders included.
		/// </summary>
		private void DeleteCacheFiles(string l_path)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(l_path);
			if (directoryInfo.Exists)
			{
				var l_fileInfo = directoryInfo.GetFiles("*.cache", SearchOption.TopDirectoryOnly);
				l_fileInfo.ToList().ForEach(f =>
				{
					DeleteFile(f.FullName);
				});

				foreach (var l_file in MetaData.Settings.GetCacheFiles())
				{
					l_fileInfo = directoryInfo.GetFiles(l_file, SearchOption.TopDirectoryOnly);
					l_fileInfo.ToList().ForEach(f =>
					{
						DeleteFile(f.FullName);
					});
				}

				foreach (var l_folder in MetaData.Settings.GetCacheFolders())
				{
					var l_dirInfo = directoryInfo.GetDirectories(l_folder, SearchOption.TopDirectoryOnly);
					l_dirInfo.ToList().ForEach(d =>
					{
						DeleteDirectory(d.FullName);
					});
				}
				foreach (var l_otherFolder in MetaData.Settings.GetOtherCacheFolders())
				{
					string l_otherPath = l_otherFolder;

					// An entry written with exactly one %, as name%rest, is expanded against a
					// known folder, with the name matched without regard to case. Example:
					// "LocalAppData%\Temp\X" becomes <LocalApplicationData>\Temp\X, and
					// "appdata%/Y" becomes <ApplicationData>\Y. Any other name, or more than one
					// %, leaves the entry as a literal path.
					if (l_otherFolder.Contains('%'))
					{
						var l_splitVar = l_otherFolder.Split('%');
						if (l_splitVar.Length == 2)
						{
							switch (l_splitVar[0].ToLower())
							{
								case "localappdata":
									l_otherPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), l_splitVar[1].TrimStart('/', '\\'));
									break;
								case "appdata":
									l_otherPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), l_splitVar[1].TrimStart('/', '\\'));
									break;
							}
						}
					}

					DirectoryInfo l_otherDir = new DirectoryInfo(l_otherPath);
					if (l_otherDir.Exists)
						DeleteDirectory(l_otherDir.FullName);
				}
			}
		}
		/// <summary>
		/// The Visual Basic FileSystem call sends the file to the Recycle Bin instead of erasing it
		/// and shows only error dialogs. Any exception is reported and swallowed, so one file never
		/// stops the cleanup.
		/// </summary>
		private void DeleteFile(string _path)
		{
			try
			{
				MessageTextUpdate("Удаление: " + _path);
				FileSystem.DeleteFile(_path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
			}
			catch (Exception e)
			{
				MessageTextUpdate(e);
			}
		}
		private void DeleteDirectory(string _path)
		{
			try
			{
				MessageTextUpdate("Удаление: " + _path);
				FileSystem.DeleteDirectory(_path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
			}
			catch (Exception e)
			{
				MessageTextUpdate(e);
			}
		}
		/// <summary>
		/// After the running-process check, sends the "$" folders inside each per-user profile
		/// folder of both data folders to the Recycle Bin.
		/// </summary>
		public void ClearTemp()
		{
			if (CheckProcessesByName())
			{
				MessageTextUpdate("Отменено пользователем.");
				return;
			}

			string l_defaultDataPath = GetDataProgramm("ObnoNia-Экспресс", false);
			string l_dataPath = GetDataProgramm("ObnoNia-Экспресс", true);

			DeleteTempData(l_defaultDataPath);
			DeleteTempData(l_dataPath);

			MessageTextUpdate("Перемещение в корзину завершено!");
		}
		private void DeleteTempData(string l_path)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(l_path);
			if (directoryInfo.Exists)
			{
				var l_uDirs = directoryInfo.GetDirectories("*@eltevo.rosreestr.ru", SearchOption.TopDirectoryOnly);
				l_uDirs.ToList().ForEach(u =>
				{
					if (u.Exists)
					{
						// "$" has no wildcard, so only subfolders named exactly $ match.
						var l_tDirs = u.GetDirectories("$", SearchOption.TopDirectoryOnly);
						l_tDirs.ToList().ForEach(d =>
						{
							if (d.Exists)
								DeleteDirectory(d.FullName);
						});
					}
				});
			}
		}
		/// <summary>
		/// Returns true when the caller should abort. The second program is checked only if the
		/// first check returned false.
		/// </summary>
		public bool CheckProcessesByName()
		{
			return CheckProcessesByName("TExpress") || CheckProcessesByName("PlanEditor");
		}
		/// <summary>
		/// For each running process of that name, it asks the process to close, or kills it if it
		/// is not responding, and then asks the user on the UI thread whether to continue. OK
		/// re-runs the whole check for that name, so the user is asked again while such a process
		/// remains; Cancel makes it return true. With no matching process it returns false without
		/// asking.
		/// </summary>
		private bool CheckProcessesByName(string _processName)
		{
			bool answer = false;

			// Only the text shown to the user is mapped; an unknown process name is shown as
			// given.
			string l_processNameRus = _processName;
			switch (_processName)
			{
				case "TExpress":
					l_processNameRus = "ObnoNia-Экспресс";
					break;
				case "PlanEditor":
					l_processNameRus = "ObnoNia-Гео";
					break;
				case "TXSupport":
					l_processNameRus = "ObnoNia-Поддержка";
					break;
			}

			foreach (var process in Process.GetProcessesByName(_processName))
			{
				try
				{
					MessageTextUpdate("Запущена программа " + l_processNameRus + ". Дождитесь закрытия программы или закройте ее сами");
					if (process.Responding) process.CloseMainWindow();
					else process.Kill();
				}
				catch (Exception e)
				{
					MessageTextUpdate(e);
				}

				var l_answer = false;
				CurrentDispatcher.Invoke(new Action(() =>
				{
					l_answer = MessageBox.Show("Продолжить?", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
				}));

				if (l_answer) answer = CheckProcessesByName(_processName);
				else answer = true;
			}

			return answer;
		}
		/// <summary>
		/// Sends one request per web item, presenting the chosen user's certificate as the client
		/// certificate together with Windows credentials, and reports each item through
		/// TestServiceUpdate. A 200 response passes, a 403 counts as reachable and passes, and any
		/// other failure fails the item. ProcessCompleted then carries true only if every item
		/// passed.
		/// </summary>
		public void TestServices(TestServices _testServices)
		{
			bool result = true;

			for (int l_i = 0; l_i < _testServices.WebItems.Count; l_i++)
			{
				WebItem l_item = _testServices.WebItems[l_i];

				MessageTextUpdate("Проверка " + l_item.Name);
				MessageTextUpdate("Ожидание ответа");

				System.Net.HttpWebRequest l_httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(l_item.Name);
				try
				{
					l_httpWebRequest.ClientCertificates.Add(_testServices.User.Certificate);
					l_httpWebRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;
					l_httpWebRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;

					System.Net.HttpWebResponse l_httpWebResponse = (System.Net.HttpWebResponse)l_httpWebRequest.GetResponse();

					result &= TestServiceUpdate(l_httpWebResponse.StatusDescription, l_httpWebResponse.StatusCode == System.Net.HttpStatusCode.OK, l_item);
					l_httpWebResponse.Close();
				}
				catch (Exception e)
				{
					// GetResponse throws a WebException for error statuses, so a 403 is recognized
					// here from the exception's Response.
					if (e is System.Net.WebException && (e as System.Net.WebException).Response is System.Net.HttpWebResponse && ((e as System.Net.WebException).Response as System.Net.HttpWebResponse).StatusCode == System.Net.HttpStatusCode.Forbidden)
						result &= TestServiceUpdate("Ресурс доступен. Должно работать", true, l_item);
					else
					{
						result = false;
						TestServiceUpdate(e, l_item);
					}
				}

				// The request is aborted after every item, whether it passed or failed, so its
				// connection is released.
				l_httpWebRequest.Abort();
			}

			MessageTextUpdate("Проверка завершена!");

			ProcessCompletedUpdate(result);
		}
		/// <summary>
		/// Sends one ICMP echo to the item's Name. The item's Image becomes the Ok icon only on
		/// Success; any other status, or an exception, gives the Error icon.
		/// </summary>
		private void TestPing(WebItem l_item)
		{
			try
			{
				Ping l_ping = new Ping();
				PingReply l_reply = l_ping.Send(l_item.Name);

				l_item.Image = (l_reply.Status == IPStatus.Success) ? ToBitmapImage(Resources.Ok, ImageFormat.Png) : ToBitmapImage(Resources.Error, ImageFormat.Png);

				MessageTextUpdate(string.Format("{0} = {1}", l_item.Name, l_reply.Status), MessageLevel.Ok);
			}
			catch (Exception e)
			{
				MessageTextUpdate("Ошибка: " + l_item.Name, MessageLevel.Error);
				MessageTextUpdate(e);
				l_item.Image = ToBitmapImage(Resources.Error, ImageFormat.Png);
			}
		}
		/// <summary>
		/// Converts a GDI+ bitmap to a WPF image by encoding it into a memory stream. The position
		/// is rewound because Save leaves it at the end. OnLoad makes EndInit read the whole
		/// stream, so the image stays usable after the using disposes the stream, and Freeze lets
		/// other threads read it.
		/// </summary>
		public static BitmapImage ToBitmapImage(Bitmap bitmap, ImageFormat _format)
		{
			using (var memory = new System.IO.MemoryStream())
			{
				bitmap.Save(memory, _format);
				memory.Position = 0;

				var bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memory;
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
				bitmapImage.Freeze();

				return bitmapImage;
			}
		}

		/// <summary>
		/// Compares this assembly's last write time with the Last-Modified header of the helper's
		/// download URL; equal times mean up to date and end the check. A different time, a non-200
		/// answer or any error leaves l_res true, and a fresh copy is downloaded asynchronously for
		/// Client_DownloadFileCompleted to compare versions.
		/// </summary>
		public void CheckUpdate()
		{
			bool l_res = true;
			System.Uri l_uri = new System.Uri(Path.Combine(MetaData.Settings.CommonUri, MetaData.Settings.PomoschnikUrl));
			try
			{
				string l_location = Assembly.GetExecutingAssembly().Location;
				var l_dateStamp = System.IO.File.GetLastWriteTime(l_location);

				HttpWebRequest l_httpWebRequest = (HttpWebRequest)WebRequest.Create(l_uri);
				using (HttpWebResponse l_httpWebResponse = (System.Net.HttpWebResponse)l_httpWebRequest.GetResponse())
				{
					if (l_httpWebResponse.StatusCode == HttpStatusCode.OK)
						l_res = DateTime.Compare(l_dateStamp, l_httpWebResponse.LastModified) != 0;

					Logger.Current?.AddToLog(LogLevel.Trace, string.Format("Дата локально {0} - на сайте {1}", l_dateStamp, l_httpWebResponse.LastModified));
				}

			}
			catch (Exception l_ex)
			{
				Logger.Current?.AddToLog(LogLevel.Error, l_ex);
			}

			if (!l_res) return;

			using (WebClient l_webClient = new WebClient())
			{
				// GetTempFileName creates an empty file in the temp folder; only its name is
				// reused, which gives a unique *.tmp name inside DownLoadDir that the completion
				// handler later cleans up.
				string l_file = Path.Combine(MetaData.DownLoadDir, Path.GetFileName(Path.GetTempFileName()));
				l_webClient.DownloadFileAsync(l_uri, l_file, l_file);
				l_webClient.DownloadFileCompleted += Client_DownloadFileCompleted;
			}
		}
		/// <summary>
		/// Handles the finished update download, whose local path arrives as UserState. If its file
		/// version is higher than this assembly's version, the user may save it under a chosen
		/// name, which moves it out of the download folder. Afterwards every *.tmp file in that
		/// folder is deleted, including the downloaded copy when it was not moved.
		/// </summary>
		private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			string l_file = e.UserState.ToString();
			if (!File.Exists(l_file))
				return;

			try
			{
				FileVersionInfo l_versionInfo = FileVersionInfo.GetVersionInfo(l_file);

				if (l_versionInfo.FileVersion == null)
					return;

				Version l_currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
				// Versions compare component by component, e.g. 1.2.10 is newer than 1.2.9; a
				// version text that Version can't parse throws and is logged by the outer catch.
				if (l_currentVersion < new Version(l_versionInfo?.FileVersion))
				{
					if (MessageBoxCouldNotGetFile("Доступна новая версия. Сохранить?", "Проверка обновлений"))
					{
						Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog() { FileName = "ObnoNia Помощник", DefaultExt = "exe" };
						if (dialog.ShowDialog().Value)
							File.Move(l_file, dialog.FileName);
					}
				}

				foreach (var f in Directory.GetFiles(Path.GetDirectoryName(l_file), "*.tmp"))
				{
					try
					{
						File.Delete(f);
					}
					catch (Exception e0)
					{
						Logger.Current?.AddToLog(LogLevel.Error, e0);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Current?.AddToLog(LogLevel.Error, ex);
			}
		}

		/// <summary>
		/// Backs up or restores one user's profile as a zip. Save zips the profile folder and its
		/// editor-data folder with entry names relative to DataPath, after removing any file
		/// already at the chosen path. Recovery extracts the chosen zip into DataPath, so entries
		/// return to the same relative places. A null user or another Result only reports.
		/// </summary>
		internal void SaveRecoverData(SaveRecovery _value)
		{
			if (_value.User != null)
			{
				MessageTextUpdate("Выбран пользователь " + _value.User.Name + "(" + _value.User.Id + ")");
				if (_value.Result == SaveRecoveryResult.Save)
				{
					MessageTextUpdate("Укажите каталог и имя файла для сохранения архива");
					Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog() { FileName = _value.User.Id, DefaultExt = ".zip", Filter = "Архив (.zip)|*.zip" };
					if (dialog.ShowDialog().Value)
					{
						MessageTextUpdate("Указан архив " + dialog.FileName);
						// ZipFile.Open in Create mode refuses an existing file, so any file at the
						// chosen path is deleted first.
						while (File.Exists(dialog.FileName))
						{
							MessageTextUpdate("Архив " + dialog.FileName + " существует");
							File.Delete(dialog.FileName);
							MessageTextUpdate("Архив " + dialog.FileName + " удалён");
						}
						AddFoldersToZip(dialog.FileName, new string[] { _value.User.UserPath, _value.User.EditorDataPath }, _value.User.DataPath + @"\");

						MessageTextUpdate("Сохранение успешно завершено.");
					}
					else
						MessageTextUpdate("Сохранение отменено пользователем.");
				}
				else if (_value.Result == SaveRecoveryResult.Recovery)
				{
					MessageTextUpdate("Укажите ранее сохраненный архив для распаковки");
					Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog() { FileName = _value.User.Id, DefaultExt = ".zip", CheckFileExists = true, Filter = "Архив (.zip)|*.zip" };
					if (dialog.ShowDialog().Value)
					{
						if (ExtractToDirectory(dialog.FileName, _value.User.DataPath))
							MessageTextUpdate("Восстановление успешно завершено.");
						else
							MessageTextUpdate("Восстановление не выполнено.", MessageLevel.Error);
					}
					else
						MessageTextUpdate("Восстановление отменено пользователем.");
				}
				else
				{
					MessageTextUpdate("Ничего не произошло.");
				}
			}
		}

		/// <summary>
		/// Adds every file of each listed folder, recursively, naming each entry by removing
		/// _replacePath from its full path. Missing folders are reported and skipped, which still
		/// leaves an archive with the remaining folders.
		/// </summary>
		private void AddFoldersToZip(string _zipPath, string[] _folders, string _replacePath)
		{
			using (ZipArchive archive = ZipFile.Open(_zipPath, ZipArchiveMode.Create))
			{
				MessageTextUpdate("Архив " + _zipPath + " создан");

				foreach (var item in _folders)
				{
					if (!Directory.Exists(item))
					{
						MessageTextUpdate("Каталог " + item + " не существует");
					}
					else
					{
						var files = Directory.GetFiles(item, "*", SearchOption.AllDirectories);
						foreach (var f in files)
						{
							FileInfo l_f = new FileInfo(f);

							var l_name = l_f.FullName.Replace(_replacePath, "");

							MessageTextUpdate("Добавление в архив: " + l_name);

							archive.CreateEntryFromFile(l_f.FullName, l_name);
						}
					}
				}
			}
		}
		/// <summary>
		/// Extracts every entry under _folderPath, overwriting existing files and creating parent
		/// folders as needed. Any failure is logged and gives false; entries extracted before the
		/// failure stay on disk.
		/// </summary>
		private bool ExtractToDirectory(string _zipPath, string _folderPath)
		{
			try
			{
				MessageTextUpdate("Указан архив " + _zipPath);

				using (ZipArchive archive = ZipFile.Open(_zipPath, ZipArchiveMode.Read))
				{
					// Each destination is resolved to a full path and must start with the root
					// plus a separator. An entry such as "..\x" resolves outside and aborts with
					// an IOException. The added separator keeps a sibling like C:\Data2 from
					// matching the root C:\Data.
					var l_root = Path.GetFullPath(_folderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					foreach (var file in archive.Entries)
					{
						var l_dest = Path.GetFullPath(Path.Combine(_folderPath, file.FullName));
						if (!l_dest.StartsWith(l_root, StringComparison.OrdinalIgnoreCase))
							throw new IOException("Файл вне каталога распаковки: " + file.FullName);

						var dpath = Path.GetDirectoryName(l_dest);
						if (!Directory.Exists(dpath))
						{
							Directory.CreateDirectory(dpath);
							MessageTextUpdate("Создан каталог " + dpath);
						}

						// An entry ending in a separator names a folder; its path was just created
						// as the parent above, so it is skipped here.
						if (Directory.Exists(l_dest))
						{
							continue;
						}
						else
						{
							MessageTextUpdate("Копирование файла: " + file.FullName);
							file.ExtractToFile(l_dest, true);
						}
					}
				}

				MessageTextUpdate("Копирование завершено");
				return true;
			}
			catch (Exception ex)
			{
				Logger.Current?.AddToLog(LogLevel.Error, ex);
				return false;
			}
		}

		/// <summary>
		/// Runs the prerequisite checks in a fixed order and raises progress 0, 30, 60, 80 and 100
		/// between them; the crypto step also reports 10 at its start. The steps return nothing and
		/// report their findings through MessageText.
		/// </summary>
		internal void RequiredProgramm()
		{
			ProgressValueUpdate(0);

			CriptoProInstall();
			ProgressValueUpdate(30);

			TestCertificate();
			ProgressValueUpdate(60);

			SettingsIETest();
			ProgressValueUpdate(80);

			InstallPlugins();
			ProgressValueUpdate(100);

			MessageTextUpdate("Проверка завершена.");
		}
		/// <summary>
		/// Looks up the installed crypto provider by its installer display name. When it is found,
		/// the license status is reported, and versions below 5.0.12000 are flagged when the
		/// Windows build number is above 22000. Example: version 4.0.9975 on build 22621 gives the
		/// error message.
		/// </summary>
		private void CriptoProInstall()
		{
			MessageTextUpdate("Поиск установленного криптопровайдера КриптоПро CSP");
			ProgressValueUpdate(10);

			var l_version = Install_PO("КриптоПро CSP");
			if (!string.IsNullOrWhiteSpace(l_version))
			{
				var l_status = TestImport.GetLicenseStatus();
				MessageTextUpdate("Статус лицензии КриптоПро: " + GetCspStatus(l_status), l_status ? MessageLevel.Ok : MessageLevel.Error);
			}

			var winOSInfo = WindowsInfo.GetInfo();
			double winBuildNumber;
			// If the build number does not parse, the version check is skipped without a message.
			if (double.TryParse(winOSInfo.buildNumber, out winBuildNumber))
				if (winBuildNumber > 22000d && !string.IsNullOrWhiteSpace(l_version))
					if (new Version(l_version) < new Version("5.0.12000"))
						MessageTextUpdate("Данная версия КриптоПро не поддерживается на вашей ОС: " + l_version, MessageLevel.Error);
		}

		/// <summary>
		/// Searches the Windows Installer data in the registry view matching the OS bitness for an
		/// InstallProperties key whose DisplayName equals the given name exactly. The first match
		/// reports its version and install date (stored as yyyyMMdd) and returns DisplayVersion.
		/// With no match it reports an error and returns an empty string, which callers test with
		/// IsNullOrWhiteSpace.
		/// </summary>
		private string Install_PO(string _displayName)
		{
			//HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Installer\UserData\{product_code}\Products\{upgrade_code}\InstallProperties
			using (RegistryKey localMachine64StartPath = Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			{
				using (RegistryKey openSubKey = localMachine64StartPath.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
				{
					foreach (var product_code in openSubKey.GetSubKeyNames())
					{
						using (RegistryKey product_codeSubKey = openSubKey.OpenSubKey(product_code))
						{
							using (RegistryKey productsSubKey = product_codeSubKey.OpenSubKey("Products"))
							{
								foreach (var upgrade_code in productsSubKey.GetSubKeyNames())
								{
									using (RegistryKey upgrade_codeSubKey = productsSubKey.OpenSubKey(upgrade_code))
									{
										using (RegistryKey installPropertiesSubKey = upgrade_codeSubKey.OpenSubKey("InstallProperties"))
										{
											// Products without InstallProperties give null here,
											// and Convert.ToString(null) is an empty string, which
											// matches no display name.
											var l_displayName = Convert.ToString(installPropertiesSubKey?.GetValue("DisplayName", " "));

											if (l_displayName == _displayName)
											{
												var l_displayVersion = Convert.ToString(installPropertiesSubKey.GetValue("DisplayVersion", " "));

												MessageTextUpdate("Установлена версия: " + _displayName + " " + l_displayVersion);

												var l_installDate = DateTime.ParseExact(
													installPropertiesSubKey.GetValue("InstallDate", " ").ToString(),
													"yyyyMMdd",
													System.Globalization.CultureInfo.InvariantCulture);

												MessageTextUpdate(string.Format("Дата установки: {0:D}", l_installDate));

												return l_displayVersion;
											}
										}
									}
								}
							}
						}
					}

					MessageTextUpdate(_displayName + " не установлено", MessageLevel.Error);
					return string.Empty;
				}
			}
		}
		private string GetCspStatus(bool _status)
		{
			return _status ? "Действительна" : "Истекла";
		}
		/// <summary>
		/// Downloads and unpacks the certificate archive named in settings, then checks each
		/// configured certificate by serial number in its store. A missing certificate whose file
		/// was unpacked is installed on the UI thread. A failed download does not stop the check,
		/// since files from earlier runs may be present. The closing warning appears only when an
		/// installation failed.
		/// </summary>
		private void TestCertificate()
		{
			if (WebDownLoadFile(MetaData.Settings.CertificateInfo?.ArchiveUrl))
			{
				var l_archiveName = Path.GetFileName(MetaData.Settings.CertificateInfo?.ArchiveUrl);
				var l_archivePath = Path.Combine(MetaData.DownLoadDir, l_archiveName);
				ExtractToDirectory(l_archivePath, MetaData.DownLoadDirCerts);
			}

			bool l_isAlright = true;
			foreach (var cert in MetaData.Settings.CertificateInfo?.Certificates)
			{
				MessageTextUpdate("Проверка корневого сертификата " + cert.Name);
				// The configured serial is upper-cased to match the hex text of
				// X509Certificate2.SerialNumber.
				if (ScanCert(cert.SerialNumber.ToUpper(), (StoreName)cert.StoreName))
				{
					MessageTextUpdate("Cертификат " + cert.Name + " установлен - УСПЕХ", MessageLevel.Ok);
				}
				else if (File.Exists(Path.Combine(MetaData.DownLoadDirCerts, cert.Name)))
				{
					CurrentDispatcher.Invoke(new Action(() =>
					{
						l_isAlright &= InstalCertificate(cert);
					}));
				}
			}
			if (!l_isAlright)
				MessageTextUpdate("!!! Не все сертификаты были успешно установлены !!!", MessageLevel.Error);
		}
		/// <summary>
		/// Adds the certificate file from the certificates folder to the given current-user store.
		/// It returns true once a certificate with the configured serial is seen in that store; a
		/// missing file, a store error or no matching serial gives false.
		/// </summary>
		private bool InstalCertificate(CertItem _cert)
		{
			try
			{
				var l_path = Path.Combine(MetaData.DownLoadDirCerts, _cert.Name);

				if (!File.Exists(l_path))
				{
					MessageTextUpdate("Файл сертификата " + _cert.Name + " по пути " + l_path + " не найден");
					MessageTextUpdate("Cертификата " + _cert.Name + " не установлен", MessageLevel.Error);
					return false;
				}

				using (X509Store l_store = new X509Store((StoreName)_cert.StoreName, StoreLocation.CurrentUser))
				{
					l_store.Open(OpenFlags.ReadWrite);
					using (X509Certificate2 l_x509cert = new X509Certificate2(l_path))
					{
						l_store.Add(l_x509cert);
						var l_certs = l_store.Certificates.GetEnumerator();
						while (l_certs.MoveNext())
						{
							if (l_certs.Current.SerialNumber == _cert.SerialNumber.ToUpper())
								return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageTextUpdate("Ошибка добавления сертификата " + _cert.Name + " (" + _cert.SerialNumber.ToUpper() + ")", MessageLevel.Error);
				MessageTextUpdate(ex);
			}
			return false;
		}
		/// <summary>
		/// Returns true if any certificate in the current-user store has exactly this serial.
		/// OpenExistingOnly turns a missing store into an error that is reported and gives false.
		/// </summary>
		private bool ScanCert(string SerialNumber_CA, StoreName Repository)
		{
			try
			{
				using (X509Store store = new X509Store(Repository, StoreLocation.CurrentUser))
				{
					store.Open(OpenFlags.OpenExistingOnly);
					var l_certs = store.Certificates.GetEnumerator();
					while (l_certs.MoveNext())
						if (l_certs.Current.SerialNumber == SerialNumber_CA)
							return true;
				}
			}
			catch (Exception ex)
			{
				MessageTextUpdate("Ошибка поиска сертификата:", MessageLevel.Error);
				MessageTextUpdate(ex);
			}
			return false;
		}

		/// <summary>
		/// Two independent checks, each in its own try. The first looks in the 32-bit machine
		/// registry for three OID entries with the expected CPExtraInfo values; if any is missing,
		/// it downloads and unpacks the extra-files archive and opens each file of the configured
		/// subfolder with the shell. The second ensures the per-user Internet Settings for zone 2
		/// and two domain mappings, writing the full set only when a marker value differs.
		/// </summary>
		private void SettingsIETest()
		{
			try
			{
				var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
				// && stops at the first entry that is missing or differs. Example: if the СНИЛС
				// entry lacks CPExtraInfo "3", the ОГРНИП lookup is skipped and the repair path
				// runs.
				if (DNTypes_ON(localMachine32, "ОГРН", "CPExtraInfo", "1") &&
					DNTypes_ON(localMachine32, "СНИЛС", "CPExtraInfo", "3") &&
					DNTypes_ON(localMachine32, "ОГРНИП", "CPExtraInfo", "5"))
				{
					MessageTextUpdate("Настройка реестра не требуется", MessageLevel.Ok);
				}
				else
				{
					if (WebDownLoadFile(MetaData.Settings.AnyFiles?.ArchiveUrl))
					{
						var l_archiveName = Path.GetFileName(MetaData.Settings.AnyFiles?.ArchiveUrl);
						var l_archivePath = Path.Combine(MetaData.DownLoadDir, l_archiveName);
						ExtractToDirectory(l_archivePath, MetaData.DownLoadDirFiles);
					}

					if (Directory.Exists(Path.Combine(MetaData.DownLoadDirFiles, MetaData.Settings.DirectoryRegFilesForIE)))
					{
						foreach (var item in Directory.GetFiles(Path.Combine(MetaData.DownLoadDirFiles, MetaData.Settings.DirectoryRegFilesForIE)))
							ProcessStart(item);
					}
				}
			}
			catch (Exception e)
			{
				MessageTextUpdate("Ошибка при работе с DNTyeps.reg", MessageLevel.Error);
				MessageTextUpdate(e);
			}

			try
			{
				using (RegistryKey https = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\eltevo.ru\private"))
				{
					using (RegistryKey InternetSettingsZones = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2"))
					{
						// Two values act as markers: when both already hold their target values
						// nothing is written; otherwise every value below is rewritten, so a
						// partly configured zone is fully reset. DWORD values come back as ints,
						// and Convert.ToString(2) gives "2".
						if (Convert.ToString(https.GetValue("https", " ")) == "2" && Convert.ToString(InternetSettingsZones.GetValue("2201", " ")) == "0")
						{
							MessageTextUpdate("Настройка свойств обозревателя не требуется", MessageLevel.Ok);
						}
						else
						{
							InternetSettingsZones.SetValue("1001", 0);
							InternetSettingsZones.SetValue("1004", 0);
							InternetSettingsZones.SetValue("1200", 0);
							InternetSettingsZones.SetValue("1201", 0);
							InternetSettingsZones.SetValue("120B", 3);
							InternetSettingsZones.SetValue("1208", 0);
							InternetSettingsZones.SetValue("1209", 0);
							InternetSettingsZones.SetValue("1405", 0);
							InternetSettingsZones.SetValue("1406", 0);
							InternetSettingsZones.SetValue("1609", 0);
							InternetSettingsZones.SetValue("120A", 0);
							InternetSettingsZones.SetValue("2201", 0);//ActiveX
							InternetSettingsZones.SetValue("2000", 0);
							InternetSettingsZones.SetValue("270C", 0);
							InternetSettingsZones.SetValue("2702", 3);

							https.SetValue("https", 2);

							using (RegistryKey httpsRosreestr = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\rosreestr.ru\portal"))
							{
								httpsRosreestr.SetValue("https", 2);

								using (RegistryKey InternetSettings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
								{
									// The SecureProtocols value written depends only on whether
									// the OS major version is above 5.
									if (Environment.OSVersion.Version.Major > 5)
										InternetSettings.SetValue("SecureProtocols", 2688);
									else
										InternetSettings.SetValue("SecureProtocols", 128);
								}
							}
						}
					}
				}

			}
			catch (Exception e)
			{
				MessageTextUpdate("Ошибка при настройке свойств обозревателя", MessageLevel.Error);
				MessageTextUpdate(e);
			}

		}
		/// <summary>
		/// Ensures a non-empty copy of the file exists in the download folder, downloading it from
		/// CommonUri when absent, and then starts it. After a failed attempt the empty file is
		/// removed, and on the next pass the user is asked whether to retry; No returns false
		/// without starting anything. Example: a 0-byte result is deleted, then Yes downloads
		/// again.
		/// </summary>
		private bool DownloadAndStart(string _fileName)
		{
			bool l_repeat = false;
			FileInfo l_file;
			while (true)
			{
				if (l_repeat)
					if (!MessageBoxCouldNotGetFile("Не удалось получить файл " + _fileName + ". Повторить?", "Внимание")) return false;

				if (!File.Exists(Path.Combine(MetaData.DownLoadDir, _fileName)))
					WebDownLoadFile(Path.Combine(MetaData.Settings.CommonUri, _fileName));

				l_repeat = true;

				l_file = new FileInfo(Path.Combine(MetaData.DownLoadDir, _fileName));
				if (l_file.Exists && l_file.Length > 0)
				{
					MessageTextUpdate("Файл " + l_file.Name + " найден");
					break;
				}
				else
				{
					if (l_file.Exists) l_file.Delete();
				}
			}

			ProcessStart(l_file.FullName);
			return true;
		}
		/// <summary>
		/// Scans the OID info subkeys and returns true as soon as a key whose Name equals _name has
		/// _param equal to _value as text. A key with the right name but another value does not end
		/// the scan; false comes only after every key has been checked.
		/// </summary>
		private bool DNTypes_ON(RegistryKey localMachine32, string _name, string _param, string _value)
		{
			using (RegistryKey OIDSubKey = localMachine32.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\OID\EncodingType 0\CryptDllFindOIDInfo"))
			{
				foreach (var OID in OIDSubKey.GetSubKeyNames())
				{
					using (RegistryKey l_oidKey = OIDSubKey.OpenSubKey(OID))
					{
						var l_name = Convert.ToString(l_oidKey.GetValue("Name", " "));
						var l_value = Convert.ToString(l_oidKey.GetValue(_param, null));

						if (l_name == _name)
						{
							if (l_value == _value)
								return true;
						}
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Opens the file with its default shell action, so installers, archives and registry files
		/// all open, and does not wait for the process. A missing file or a launch error is only
		/// reported.
		/// </summary>
		private void ProcessStart(string _file)
		{
			if (File.Exists(_file))
			{
				try
				{
					Process l_process = new Process();
					l_process.StartInfo.UseShellExecute = true;
					l_process.StartInfo.FileName = _file;
					l_process.StartInfo.CreateNoWindow = true;
					l_process.Start();
				}
				catch (Exception e)
				{
					MessageTextUpdate("Не удалось запустить процесс: " + Path.GetFileName(_file), MessageLevel.Error);
					MessageTextUpdate(e);
				}
			}
			else
				MessageTextUpdate("Файл " + _file + " не существует");
		}

		/// <summary>
		/// When the browser plug-in is not found by its display name, the user is asked on the UI
		/// thread. Yes downloads and starts its installer through DownloadAndStart; No reports it
		/// as not working.
		/// </summary>
		private void InstallPlugins()
		{
			if (string.IsNullOrWhiteSpace(Install_PO("КриптоПро ЭЦП Browser plug-in")))
			{
				var l_answer = false;
				CurrentDispatcher.Invoke(new Action(() =>
				{
					l_answer = MessageBox.Show("КриптоПро ЭЦП Browser plug-in не установлен.\r\nЗапустить установку сейчас?", "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
				}));

				if (l_answer)
					DownloadAndStart(MetaData.Settings.CryptoPlugin);
				else
					MessageTextUpdate("КриптоПро ЭЦП Browser plug-in, не работает!", MessageLevel.Error);
			}
		}

		/// <summary>
		/// Downloads the settings JSON from the address in MetaData.SettingsFileName and
		/// deserializes it into MetaData.Settings. Errors are reported; on failure any earlier
		/// value is kept, and the finally block ensures MetaData.Settings is never left null.
		/// </summary>
		internal void GetSettings()
		{
			try
			{
				try
				{
					if (!WebDownLoadFile(MetaData.SettingsFileName))
						MessageTextUpdate("Не удалось получить файл " + MetaData.SettingsFileName + ".");

					FileInfo l_file = new FileInfo(Path.Combine(MetaData.DownLoadDir, Path.GetFileName(MetaData.SettingsFileName)));
					// A failed download still goes on to read a non-empty copy left from an
					// earlier run, if one exists.
					if (l_file.Exists && l_file.Length > 0)
						MessageTextUpdate("Файл " + l_file.Name + " найден");
					else
					{
						if (l_file.Exists)
							l_file.Delete();
					}

					MetaData.Settings = JsonConvert.DeserializeObject<HelperSettings>(File.ReadAllText(l_file.FullName));
				}
				catch (Exception e)
				{
					MessageTextUpdate(e);
				}
			}
			finally
			{
				if (MetaData.Settings == null) MetaData.Settings = new HelperSettings();
			}
		}

		/// <summary>
		/// Shows a Yes/No question on the UI thread through CurrentDispatcher.Invoke and blocks
		/// until it is answered; returns true only for Yes.
		/// </summary>
		private bool MessageBoxCouldNotGetFile(string messageBoxText, string caption)
		{
			var l_repeat = MessageBoxResult.None;
			CurrentDispatcher.Invoke(new Action(() =>
			{
				l_repeat = MessageBox.Show(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
			}));
			return l_repeat == MessageBoxResult.Yes;
		}

		/// <summary>
		/// JSON settings shared by GetEditorData and SaveEditorData: indented output and
		/// TypeNameHandling.All, so objects carry $type names that EditorDataBinder maps both ways.
		/// Both methods must use these same settings for the file to read back as written.
		/// </summary>
		readonly JsonSerializerSettings jss = new JsonSerializerSettings() { Formatting = Newtonsoft.Json.Formatting.Indented, TypeNameHandling = TypeNameHandling.All, SerializationBinder = new EditorDataBinder() };
	}
}
