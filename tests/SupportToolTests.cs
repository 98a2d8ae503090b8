using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using NUnit.Framework;
using PrineLix;
using PrineLix.Clasess;

namespace Tests
{
	/// <summary>
	/// The support tool's logic below its windows, under Mono, on folders in a temporary root
	/// (XDG_CONFIG_HOME and XDG_DATA_HOME are Mono's AppData and LocalAppData) and a local web server.
	/// </summary>
	public class SupportToolTests
	{
		/// <summary>Self-signed, subject "CN=user1.rosreestr.ru, SN=Иванов, G=Иван Иванович, O=Org".</summary>
		const string CertBase64 = "MIICqjCCAhOgAwIBAgIUXqXjBNWpLzmpB7Xu1HczIoJKeEwwDQYJKoZIhvcNAQELBQAwZjEMMAoGA1UECgwDT3JnMSIwIAYDVQQqDBnQmNCy0LDQvSDQmNCy0LDQvdC+0LLQuNGHMRUwEwYDVQQEDAzQmNCy0LDQvdC+0LIxGzAZBgNVBAMMEnVzZXIxLnJvc3JlZXN0ci5ydTAgFw0yNjEyMjUxNDIyMThaGA8yMTI2MTIwMTE0MjIxOFowZjEMMAoGA1UECgwDT3JnMSIwIAYDVQQqDBnQmNCy0LDQvSDQmNCy0LDQvdC+0LLQuNGHMRUwEwYDVQQEDAzQmNCy0LDQvdC+0LIxGzAZBgNVBAMMEnVzZXIxLnJvc3JlZXN0ci5ydTCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAlzaOx54Zrfvf0EVihSIJ17Y4T5plnTmbdYjutJhGj3M9Pozt2GydCvs3oyRVDBgo9EBFKxJHjUff1VxObEU0unKdIK4ZKMIOJ3+XznrQaVfiT7fMqA8zw5MSq2Fxgo6hg5hjQ2fvnbB7nJQkLpDbBlJ/yZbID78oF9glHAQDJ7kCAwEAAaNTMFEwHQYDVR0OBBYEFInXQgQvRvP3eenTpWOAGDsHcKiXMB8GA1UdIwQYMBaAFInXQgQvRvP3eenTpWOAGDsHcKiXMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAVq7dnF78nXeD2Qu9I6nfh5wvFWjBoTkM4tt4rWC5pHjAbex7tnzzGBEhueqJP30fBlzHsBxNkuoyJ9IbvPqERq6AO8KLwSFMTjyAyyTFMZtxiNaMvZ9YtiRS61LkQBxpZvV6H/+44+q6m7AFb96JhdXQrHMFVtZa3d+5uqgsVck=";
		const string UserId = "user1.rosreestr.ru";
		/// <summary>Editor data whose value names a type that editor data does not hold.</summary>
		internal const string ForeignTypeJson = "{ \"$type\": \"System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Object, mscorlib]], mscorlib\", "
			+ "\"A\": { \"$type\": \"System.Collections.Generic.List`1[[System.Int32, mscorlib]], mscorlib\", \"$values\": [ 1 ] } }";
		static string root;
		string express;
		Tools tools;
		List<string> messages;
		bool? completed;

		[OneTimeSetUp]
		public void Root()
		{
			root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
		}

		[SetUp]
		public void NewTools()
		{
			MetaData.Settings = new HelperSettings();
			express = Path.Combine(root, "config", "ObnoNia", "ObnoNia-Экспресс");
			Directory.CreateDirectory(express);
			Directory.CreateDirectory(MetaData.DownLoadDir);
			messages = new List<string>();
			completed = null;
			tools = new Tools { CurrentDispatcher = Dispatcher.CurrentDispatcher };
			tools.MessageText += (s, e) => messages.Add(e.Message);
			tools.ProcessCompleted += (s, e) => completed = e.Completed;
		}

		static X509Certificate2 Cert() { return new X509Certificate2(Convert.FromBase64String(CertBase64)); }
		object Call(string name, params object[] args)
		{
			return typeof(Tools).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(tools, args);
		}
		static string Make(params string[] parts)
		{
			string path = Path.Combine(new[] { root }.Concat(parts).ToArray());
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "x");
			return path;
		}
		/// <summary>An executable script that leaves a marker file when it runs.</summary>
		static string Script(string path)
		{
			string marker = path + ".ran";
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "#!/bin/sh\ntouch '" + marker + "'\n");
			System.Diagnostics.Process.Start("chmod", "+x '" + path + "'").WaitForExit();
			return marker;
		}
		static bool Appears(string path)
		{
			for (int i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
			return File.Exists(path);
		}

		/// <summary>Serves fixed pages at http://localhost:8765/, the address the settings name; others get 404.</summary>
		sealed class LocalWeb : IDisposable
		{
			readonly HttpListener listener = new HttpListener();
			public readonly Dictionary<string, Tuple<int, byte[]>> Pages = new Dictionary<string, Tuple<int, byte[]>>();
			public LocalWeb()
			{
				listener.Prefixes.Add("http://localhost:8765/");
				listener.Start();
				listener.BeginGetContext(OnContext, null);
			}
			public void Add(string path, int status, byte[] body = null) { Pages[path] = Tuple.Create(status, body ?? new byte[0]); }
			void OnContext(IAsyncResult ar)
			{
				HttpListenerContext c;
				try { c = listener.EndGetContext(ar); } catch { return; }
				listener.BeginGetContext(OnContext, null);
				Tuple<int, byte[]> page;
				if (!Pages.TryGetValue(c.Request.Url.AbsolutePath, out page)) page = Tuple.Create(404, new byte[0]);
				c.Response.StatusCode = page.Item1;
				c.Response.OutputStream.Write(page.Item2, 0, page.Item2.Length);
				c.Response.Close();
			}
			public void Dispose() { listener.Close(); }
		}

		[Test]
		public void SettingsAreLoadedFromTheSettingsAddressAndListTheServices()
		{
			string shipped = Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "..", "..", "PrineLix", "src", "Settings.json");
			using (LocalWeb web = new LocalWeb())
			{
				web.Add("/upload/PrineLix/Settings.json", 200, File.ReadAllBytes(shipped));
				MetaData.Settings = null;
				Call("GetSettings");
			}
			CollectionAssert.AreEqual(new[] { "http://localhost:8765/DocSend/Transport.asmx", "http://localhost:8765/Register", "http://localhost:8765/update" },
				MetaData.Settings.GetWebLinks().Select(u => u.ToString()));
			Assert.AreEqual("http://localhost:8765/upload/Certificates.zip", MetaData.Settings.CertificateInfo.ArchiveUrl);
		}

		[Test]
		public void UnreachableSettingsLeaveTheDefaults()
		{
			File.Delete(Path.Combine(MetaData.DownLoadDir, "Settings.json"));
			using (new LocalWeb())
			{
				MetaData.Settings = null;
				Call("GetSettings");
			}
			Assert.That(messages, Has.Some.StartsWith("Не удалось получить файл"));
			Assert.AreEqual(3, MetaData.Settings.GetWebLinks().Count);
		}

		[Test]
		public void MemoryIsShownInBinaryUnits()
		{
			Assert.AreEqual("512 Мб", Tools.GetMemoryText(512UL << 20));
			Assert.AreEqual(string.Format("{0} Гб", 1.5), Tools.GetMemoryText(3UL << 29));
		}

		[Test]
		public void ReInstallRemovesTheCachesKeepsTheNewestReleaseAndStartsTheLauncher()
		{
			Make("data", "apps", "2.0", "app.dll");
			string launcher = Path.Combine(root, "ElteVo", "Launcher");
			Directory.CreateDirectory(Path.Combine(launcher, "TGeo.Release.1.0"));
			Directory.CreateDirectory(Path.Combine(launcher, "TGeo.Release.2.0"));
			string ran = Script(Path.Combine(launcher, "TXLauncher.exe"));
			string cwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = root;
			try { tools.ReInstall(); }
			finally { Environment.CurrentDirectory = cwd; }
			Assert.IsFalse(Directory.Exists(Path.Combine(root, "data", "apps", "2.0")));
			Assert.IsFalse(Directory.Exists(Path.Combine(launcher, "TGeo.Release.1.0")));
			Assert.IsTrue(Directory.Exists(Path.Combine(launcher, "~TGeo.Release.2.0")));
			Assert.IsTrue(Appears(ran), string.Join("\n", messages));
		}

		[Test]
		public void ClearSettingsDeletesTheProfileFilesOnly()
		{
			string file = Make("profile", "settings.xml");
			string kept = Make("profile", "sub", "kept.xml");
			tools.ClearSettings(new UserInfo { Id = UserId, Name = "n", UserPath = Path.GetDirectoryName(file) });
			Assert.IsFalse(File.Exists(file));
			Assert.IsTrue(File.Exists(kept));
		}

		[Test]
		public void ClearCacheRecyclesCacheFilesAndFolders()
		{
			string cache = Make("config", "ObnoNia", "ObnoNia-Экспресс", "ai.cache");
			string kept = Make("config", "ObnoNia", "ObnoNia-Экспресс", "kept.xml");
			string folder = Path.GetDirectoryName(Make("config", "ObnoNia", "ObnoNia-Экспресс", "FiasCache", "f"));
			string other = Path.GetDirectoryName(Make("data", "ObnoNia", "o"));
			tools.ClearCache();
			Assert.IsFalse(File.Exists(cache));
			Assert.IsFalse(Directory.Exists(folder));
			Assert.IsFalse(Directory.Exists(other), "localappdata%/ObnoNia");
			Assert.IsTrue(File.Exists(kept));
		}

		[Test]
		public void ClearTempRecyclesTheUsersTempFolders()
		{
			string temp = Path.GetDirectoryName(Make("config", "ObnoNia", "ObnoNia-Экспресс", "a@eltevo.rosreestr.ru", "$", "t"));
			string kept = Make("config", "ObnoNia", "ObnoNia-Экспресс", "a@eltevo.rosreestr.ru", "kept.xml");
			tools.ClearTemp();
			Assert.IsFalse(Directory.Exists(temp));
			Assert.IsTrue(File.Exists(kept));
		}

		[Test]
		public void CleanAssociationsDeletesTheExtensionAndItsProgId()
		{
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.tgeo"))
				k.SetValue("", "PrineLixTest.Project");
			Registry.CurrentUser.CreateSubKey(@"Software\Classes\PrineLixTest.Project\shell").Dispose();
			Call("CleanAssociations");
			Assert.IsNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.tgeo"));
			Assert.IsNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\PrineLixTest.Project"), string.Join("\n", messages));
		}

		[Test]
		public void TestServicesCountsOkAndForbiddenAsReachable()
		{
			var items = new ObservableCollection<WebItem> { new WebItem { Name = "http://localhost:8765/ok" }, new WebItem { Name = "http://localhost:8765/forbidden" } };
			var test = new TestServices { User = new UserInfo { Certificate = Cert() }, WebItems = items };
			using (LocalWeb web = new LocalWeb())
			{
				web.Add("/ok", 200);
				web.Add("/forbidden", 403);
				tools.TestServices(test);
				Assert.AreEqual(true, completed, string.Join("\n", messages));
				items.Add(new WebItem { Name = "http://localhost:8765/missing" });
				tools.TestServices(test);
				Assert.AreEqual(false, completed);
			}
		}

		[Test, Apartment(ApartmentState.STA)]
		public void UserDataIsSavedToAZipAndRecovered()
		{
			string profile = Make("config", "ObnoNia", "ObnoNia-Экспресс", UserId, "settings.xml");
			string editor = Make("config", "ObnoNia", "ObnoNia-Экспресс", "EditorData", UserId, "editor.json");
			string zip = Path.Combine(root, UserId + ".zip");
			UserInfo user = new UserInfo { Id = UserId, Name = "n", UserPath = Path.GetDirectoryName(profile), EditorDataPath = Path.GetDirectoryName(editor), DataPath = express };
			Dialogs.Play(() => Call("SaveRecoverData", new SaveRecovery { User = user, Result = SaveRecoveryResult.Save }), Dialogs.ChooseFile(zip));
			File.Delete(profile);
			File.Delete(editor);
			Action recover = () => Dialogs.Play(() => Call("SaveRecoverData", new SaveRecovery { User = user, Result = SaveRecoveryResult.Recovery }), Dialogs.ChooseFile(zip));
			recover();
			Assert.IsTrue(File.Exists(profile), string.Join("\n", messages));
			Assert.IsTrue(File.Exists(editor));

			File.WriteAllText(zip, "not a zip");
			recover();
			Assert.AreEqual("Восстановление не выполнено.", messages.Last());
			File.Delete(zip);
			using (ZipArchive za = ZipFile.Open(zip, ZipArchiveMode.Create))
				za.CreateEntry("../outside.txt").Open().Dispose();
			recover();
			Assert.IsFalse(File.Exists(Path.Combine(Path.GetDirectoryName(express), "outside.txt")));
		}

		[Test]
		public void RemoteAccessStartsTheDownloadedProgram()
		{
			string ran = Script(Path.Combine(MetaData.DownLoadDir, MetaData.Settings.RemoteAccessName));
			tools.RemoteAccess();
			Assert.AreEqual(true, completed);
			Assert.IsTrue(Appears(ran));
		}

		[Test]
		public void RequiredProgramsAreCheckedAndTheRootCertificateInstalled()
		{
			const string products = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\PrineLixTest";
			const string oids = @"SOFTWARE\Microsoft\Cryptography\OID\EncodingType 0\CryptDllFindOIDInfo";
			string[] names = { "ОГРН", "СНИЛС", "ОГРНИП" };
			try
			{
				foreach (var p in new[] { Tuple.Create("Csp", "КриптоПро CSP", "5.0.12500"), Tuple.Create("Plugin", "КриптоПро ЭЦП Browser plug-in", "2.0.1") })
					using (RegistryKey k = Registry.LocalMachine.CreateSubKey(products + @"\Products\" + p.Item1 + @"\InstallProperties"))
					{
						k.SetValue("DisplayName", p.Item2);
						k.SetValue("DisplayVersion", p.Item3);
						k.SetValue("InstallDate", "20240115");
					}
				for (int i = 0; i < names.Length; i++)
					using (RegistryKey k = Registry.LocalMachine.CreateSubKey(oids + @"\PrineLixTest." + i))
					{
						k.SetValue("Name", names[i]);
						k.SetValue("CPExtraInfo", (2 * i + 1).ToString());
					}
				X509Certificate2 cert = Cert();
				MemoryStream zip = new MemoryStream();
				using (ZipArchive za = new ZipArchive(zip, ZipArchiveMode.Create, true))
				using (Stream s = za.CreateEntry("root.cer").Open())
					s.Write(cert.RawData, 0, cert.RawData.Length);
				MetaData.Settings.CertificateInfo = new CertificatesInfo
				{
					ArchiveUrl = "http://localhost:8765/upload/Certificates.zip",
					Certificates = new List<CertItem> { new CertItem { SerialNumber = cert.SerialNumber.ToLower(), StoreName = (int)StoreName.CertificateAuthority, Name = "root.cer" } }
				};
				using (LocalWeb web = new LocalWeb())
				{
					web.Add("/upload/Certificates.zip", 200, zip.ToArray());
					Call("RequiredProgramm");
				}
				Assert.That(messages, Has.Member("Установлена версия: КриптоПро CSP 5.0.12500"));
				Assert.That(messages, Has.Member("Статус лицензии КриптоПро: Истекла"), "the licence stand-in refuses");
				Assert.That(messages, Has.Member("Настройка реестра не требуется"));
				Assert.AreEqual("Проверка завершена.", messages.Last(), string.Join("\n", messages));
				using (X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
				{
					store.Open(OpenFlags.ReadOnly);
					Assert.AreEqual(1, store.Certificates.Find(X509FindType.FindBySerialNumber, cert.SerialNumber, false).Count);
				}
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(products, false);
				for (int i = 0; i < names.Length; i++)
					Registry.LocalMachine.DeleteSubKeyTree(oids + @"\PrineLixTest." + i, false);
			}
		}

		[Test]
		public void UsersAreListedFromTheDataFolder()
		{
			Directory.CreateDirectory(Path.Combine(express, UserId));
			using (X509Store store = new X509Store("MY", StoreLocation.CurrentUser))
				store.Open(OpenFlags.ReadWrite);
			UserInfo user = tools.GetListUserInfo().Single(u => u.Id == UserId);
			Assert.AreEqual(Path.Combine(express, UserId), user.UserPath);
			Assert.AreEqual(Path.Combine(express, "EditorData", UserId), user.EditorDataPath);
		}

		/// <summary>Mono empties a store's certificates when it closes, so the name is set here directly.</summary>
		[Test]
		public void UserNameIsSurnameAndGivenNameFromTheCertificate()
		{
			UserInfo user = new UserInfo();
			Call("SetCerificate", UserId, user, Cert());
			Assert.AreEqual("Иванов Иван Иванович", user.Name);
		}

		[Test]
		public void LogHoldsEachInnerExceptionOnceAndCloses()
		{
			Logger log = new Logger(Path.Combine(root, "log"), "Test_", true);
			log.AddToLog(LogLevel.Error, new Exception("a", new Exception("b", new Exception("c", new Exception("d")))));
			log.Dispose();
			Assert.IsNull(Logger.Current);
			string text = File.ReadAllText(log.LogFile);
			Assert.AreEqual(4, text.Split(new[] { "=== Exception begin ===" }, StringSplitOptions.None).Length - 1, text);
			StringAssert.Contains("завершен", text);
		}

		[Test]
		public void EditorDataRoundTrip()
		{
			var dir = Path.Combine(root, Path.GetRandomFileName());
			var data = new Dictionary<string, object> { { "A", "1" }, { "ACL$x", new List<string> { "a", "b" } } };
			tools.SaveEditorData(dir, data);
			var back = tools.GetEditorData(dir, "editor.json");
			Assert.AreEqual("1", back["A"]);
			CollectionAssert.AreEqual(new[] { "a", "b" }, (List<string>)back["ACL$x"]);

			File.WriteAllText(Path.Combine(dir, "editor.json"), ForeignTypeJson);
			Assert.IsFalse(tools.GetEditorData(dir, "editor.json").Values.OfType<List<int>>().Any(), "only editor data types");
		}

		[Test]
		public void DamagedEditorDataIsReadFromTheBackup()
		{
			var dir = Path.Combine(root, Path.GetRandomFileName());
			tools.SaveEditorData(dir, new Dictionary<string, object> { { "A", "1" } });
			tools.SaveEditorData(dir, new Dictionary<string, object> { { "A", "2" } });
			File.WriteAllText(Path.Combine(dir, "editor.json"), "{ broken");
			Assert.AreEqual("1", tools.GetEditorData(dir, "editor.json")["A"]);
		}
	}
}
