/*
 * Holds program-wide paths and settings: the download root under roaming AppData, Certificates and
 * Files folders rebuilt from it on each read, and one static settings object shared across the
 * program.
 */
using System;
using System.IO;
using static System.Windows.Application;

namespace PrineLix
{
	public partial class App
	{ }

	public static class MetaData
	{
		/// <summary>
		/// Root for downloaded files and logs, under the roaming AppData folder, e.g.
		/// "...\AppData\Roaming\ObnoNia\ObnoNia-Помощник".
		/// </summary>
		public static string DownLoadDir
		{
			get => Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "ObnoNia", "ObnoNia-Помощник" );
		}

		public static string DownLoadDirCerts
		{
			get => Path.Combine( DownLoadDir, "Certificates" );
		}

		public static string DownLoadDirFiles
		{
			get => Path.Combine( DownLoadDir, "Files" );
		}

		public static string SettingsFileName
		{
			// A missing SettingsFileName key in the config gives null, so the built-in remote
			// address is used instead.
			get => System.Configuration.ConfigurationManager.AppSettings["SettingsFileName"] ?? "https://vendor.example/upload/PrineLix/Settings.json";
		}

		public static HelperSettings Settings { get; set; }
	}
}
