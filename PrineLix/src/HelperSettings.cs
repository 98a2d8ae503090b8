/*
 * Describes what the helper cleans, checks and downloads: cache file patterns, cache folders,
 * service addresses and download names. Each list is a settable property that stays null until
 * something assigns it. Its Get method fills in a built-in default on the first call, so callers
 * should read through the Get methods, because the raw property can still be null. Certificate and
 * file details have no default and stay null unless set.
 */
using System;
using System.Collections.Generic;
using PrineLix.Clasess;

namespace PrineLix
{
	public class HelperSettings
	{
		#region [ Public Fields ]

		#region [+] CacheFiles.
		public List< string >  CacheFiles { get; set; }
		/// <summary>
		/// Builds a new list on every read, so each default handed out is a separate instance.
		/// </summary>
		private List< string > mCacheFiles
		{
			get => new List<string>( 5 ) { "ai.cache", "ci.cache", "filegrp.cache", "firlite.cache", "OnlineInfoCache*.json" };
		}

		public List< string > GetCacheFiles()
		{
			// Stores the default back into CacheFiles, so later calls and the property return that
			// same list; an assigned empty list is kept, not replaced.
			return CacheFiles ?? (CacheFiles = mCacheFiles);
		}

		#endregion [+] CacheFiles.

		#region [+] CacheFolders.
		public List< string > CacheFolders { get; set; }
		private List< string > mCacheFolders
		{
			get => new List<string>( 4 ) { "FiasCache", "GarCache", "MapCache", "StimulSoft" };
		}

		public List< string > GetCacheFolders()
		{
			return CacheFolders ?? (CacheFolders = mCacheFolders);
		}

		#endregion [+] CacheFolders.

		#region [+] OtherCacheFolders.
		public List< string > OtherCacheFolders { get; set; }
		private List< string > mOtherCacheFolders
		{
			get => new List<string>( 1 ) { "localappdata%/ObnoNia" };
		}

		public List< string > GetOtherCacheFolders()
		{
			return OtherCacheFolders ?? ( OtherCacheFolders = mOtherCacheFolders );
		}

		#endregion [+] OtherCacheFolders.

		#region [+] WebLinks.
		public List< Uri > WebLinks { get; set; }
		private List< Uri > mWebLinks
		{
			get => new List<Uri>( 3 ) {
				new Uri(@"https://services.vendor.example/DocSend/Transport.asmx" ),
				new Uri(@"https://Register.vendor.example" ),
				new Uri(@"http://update.vendor.example" ) };
		}

		public List<Uri> GetWebLinks()
		{
			return WebLinks ?? ( WebLinks = mWebLinks );
		}
		#endregion [+] WebLinks.

		#region [+] CertificateInfo.
		public CertificatesInfo CertificateInfo { get; set; }
		#endregion [+] CertificateInfo.

		#region [+] AnyFiles.
		public AnyFiles AnyFiles { get; set; }
		#endregion [+] AnyFiles.

		public string CommonUri { get; set; } = @"https://vendor.example/upload/";
		public string RemoteAccessName { get; set; } = @"Udalennyj_Dostup.exe";
		public string LauncherSetupName { get; set;} = @"www/load/LauncherSetup.msi";
		public string CryptoPlugin { get; set; } = @"cadesplugin.exe";
		public string PomoschnikUrl { get; set; } = @"PrineLix/PrineLix.exe";
		public string EditorDataName { get; set; } = @"editor.json";
		public string DirectoryRegFilesForIE { get; set; } = @"IE";
		#endregion [ Public Fields ]
	}
}
