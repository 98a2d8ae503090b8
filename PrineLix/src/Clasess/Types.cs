using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrineLix.Clasess
{
	/// <summary>
	/// The console tools MainWindow starts and ConsoleWindow.StartProc runs.
	/// </summary>
	public enum ToolName
	{
		ReInstal,
		ClearSettings,
		RemoteAccess,
		ClearCache,
		ClearTemp,
		TestServices,
		CleanAssociations,
		SaveRecoverData,
		RequiredProgramm
	}

	public enum MessageLevel
	{
		None,
		Ok,
		Error
	}

	public enum LogLevel
	{
		Trace,
		Debug,
		Info,
		Warning,
		Error
	}

	public interface ILogger
	{
		void AddToLog(LogLevel level, Exception ex);
		void AddToLog(LogLevel level, string info);
	}

	public enum SaveRecoveryResult
	{
		None,
		Save,
		Recovery
	}

	/// <summary>
	/// One user profile folder of the data directory and the certificate found for it.
	/// </summary>
	public class UserInfo
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Date { get; set; }
		public string UserPath { get; set; }
		public string EditorDataPath { get; set; }
		public string DataPath { get; set; }
		public X509Certificate2 Certificate { get; set; }
	}

	/// <summary>
	/// Operating system facts read from WMI Win32_OperatingSystem.
	/// </summary>
	public class WindowsInfo
	{
		public string buildNumber;

		public static WindowsInfo GetInfo()
		{
			var l_info = new WindowsInfo();
			try
			{
				using (var l_searcher = new ManagementObjectSearcher("SELECT BuildNumber FROM Win32_OperatingSystem"))
					foreach (var l_os in l_searcher.Get())
						l_info.buildNumber = l_os["BuildNumber"]?.ToString();
			}
			catch
			{
				l_info.buildNumber = System.Environment.OSVersion.Version.Build.ToString();
			}
			return l_info;
		}
	}

	/// <summary>
	/// Lets editor.json name only the types editor data holds, so a file from elsewhere creates no other type.
	/// </summary>
	sealed class EditorDataBinder : DefaultSerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = base.BindToType(assemblyName, typeName);
			if (type == typeof(Dictionary<string, object>) || type == typeof(Dictionary<string, Dictionary<string, string>>)
				|| type == typeof(Dictionary<string, string>) || type == typeof(List<string>))
				return type;
			throw new JsonSerializationException("Недопустимый тип в данных редактора: " + typeName);
		}
	}
}
