/*
 * Writes one timestamped UTF-8 log file per run into a data directory and keeps in-memory copies
 * of the written lines. The constructor builds the file name from the prefix and start time, opens
 * the file, optionally records version, OS, .NET, registry and culture details, then tries to
 * delete older logs with the same prefix, and finally registers itself as Current if none is set.
 * Every public AddToLog overload ends in the private four-argument one, which serializes access to
 * the writer and lists through the mutex in mx. Dispose writes a closing line, closes the writer,
 * stream and mutex, and clears Current when it points here.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net;
using System.Reflection;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;
using System.Deployment.Application;
using Newtonsoft.Json;

namespace PrineLix.Clasess
{
    public class Logger : IDisposable, ILogger
    {
        private readonly string m_sDataPath;
        /// <summary>
        /// swLog wraps fLog; both stay null when the data path is empty or opening the file fails.
        /// </summary>
        private readonly StreamWriter swLog;
        private readonly FileStream fLog;
        private string LogFilePrefix { get; set; }
        public string LogFile { get; set; }
        /// <summary>
        /// Created unnamed and unowned, so it only coordinates threads of this process that share
        /// this instance.
        /// </summary>
        public Mutex mx { get; set; }

        /// <summary>
        /// Holds only Debug-level lines; ClearDebugInfo empties it.
        /// </summary>
        private readonly List<string> aDebugLog = new List<string>();
        /// <summary>
        /// Holds every written line plus the stack trace of each Error line; nothing in this class
        /// clears it, so it grows for the logger's lifetime.
        /// </summary>
        private readonly List<string> aInternalDebugLog = new List<string>();
        private readonly string softwareName;

        /// <summary>
        /// Set by the first constructor that gets past the empty-path check, even if opening the
        /// file then fails; cleared by that instance's Dispose.
        /// </summary>
        public static ILogger Current { get; private set; }

        public Logger(string sDataPath, string prefix, bool DontPrintInitialInfo = false)
        {
            // Created before the early return so AddToLog and Dispose can still wait on and close
            // it when no file is opened.
            mx = new Mutex(false);

            LogFilePrefix = prefix;
            m_sDataPath = sDataPath;
            // With no path there is no file and Current is not set; later AddToLog calls hit the
            // null fLog, the exception is swallowed, and nothing is written or kept in memory.
            if (string.IsNullOrEmpty(m_sDataPath))
                return;

            // For path "C:\Data" and prefix "run" this gives "C:\Data\runYYYYMMDDhhmmss.log"; the
            // fixed-width timestamp makes name order match creation order, which the cleanup below
            // relies on.
            LogFile = string.Format(@"{0}\{1}{2:yyyyMMddHHmmss}.log", sDataPath, LogFilePrefix, DateTime.Now);

            try
            {
                string sLogDir = Path.GetDirectoryName(LogFile);
                if (!Directory.Exists(sLogDir))
                    Directory.CreateDirectory(sLogDir);
                // FileMode.Create truncates a same-named file from the same second; FileShare.Read
                // lets other processes read the log while it is open.
                fLog = new FileStream(LogFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                swLog = new StreamWriter(fLog, Encoding.UTF8);
                // Each WriteLine reaches the file at once, so the log is complete up to the last
                // call even if the process dies.
                swLog.AutoFlush = true;

                if (!DontPrintInitialInfo)
                {
                    // Version and attributes come from the assembly whose code called this
                    // constructor, not from this class's assembly.
                    Assembly asmCurrent = Assembly.GetCallingAssembly();
                    string sVersion = "v. " + asmCurrent.GetName().Version.ToString();
                    // Indexing [0] requires the attribute to exist; if it is missing the exception
                    // goes to the outer catch and the old-log cleanup is skipped too.
                    AssemblyConfigurationAttribute acAttrib = asmCurrent.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), true)[0] as AssemblyConfigurationAttribute;
                    sVersion += acAttrib.Configuration;
                    if (ApplicationDeployment.IsNetworkDeployed)
                        sVersion += string.Format(" (pv. {0})", ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString());
                    else
                    {
                        // Without network deployment the package version is read from the name of
                        // the folder holding the assembly.
                        string sLocation = asmCurrent.Location;
                        string sDir = Path.GetFileName(Path.GetDirectoryName(sLocation));
                        string exeName = asmCurrent.GetName().Name;
                        // One assembly name is matched against a different folder prefix.
                        if (exeName == "PlanEditor")
                            exeName = "TGeo";
                        var m = Regex.Match(sDir, @"^" + exeName + @"\.(.+)\.(\d+\.\d+\.\d+\.\d+)$");
                        if (m.Success)
                            sVersion += string.Format(" (pv. {0} {1})", m.Groups[2].Value, m.Groups[1].Value);
                    }
                    AssemblyProductAttribute apAttrib = asmCurrent.GetCustomAttributes(typeof(AssemblyProductAttribute), true)[0] as AssemblyProductAttribute;
                    softwareName = apAttrib.Product;
                    AddToLog(LogLevel.Info, string.Format("{0} {1} запущен {2}.", softwareName, sVersion, DateTimeOffset.Now));
                    AddToLog(LogLevel.Info, string.Format("ОС: {0} x{1}. ({2})", System.Environment.OSVersion, IntPtr.Size * 8, System.Environment.OSVersion.Version));
                    AddToLog(LogLevel.Info, string.Format(".NET: {0}", Environment.Version));
                    AddToLog(LogLevel.Info, string.Format("Каталог ПО: {0}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
                    AddToLog(LogLevel.Info, string.Format("Environment.ApplicationData: {0}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                    AddToLog(LogLevel.Info, string.Format("Environment.MachineName: {0}", Environment.MachineName));
                    AddToLog(LogLevel.Info, string.Format("Environment.UserName: {0}", Environment.UserName));
                    AddToLog(LogLevel.Info, string.Format("Environment.UserDomainName: {0}", Environment.UserDomainName));
                    try
                    {
                        // An empty machine name opens the local registry; each "v…" subkey of NDP
                        // is one installed framework line.
                        using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
                        using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                            foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                                if (versionKeyName.StartsWith("v"))
                                    using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                                    {
                                        string name = (string)versionKey.GetValue("Version", "");
                                        string sp = versionKey.GetValue("SP", "").ToString();
                                        string install = versionKey.GetValue("Install", "").ToString();
                                        if (install == "")
                                            AddToLog(LogLevel.Info, ".Net Framework " + versionKeyName + "  " + name);
                                        else if (sp != "" && install == "1")
                                            AddToLog(LogLevel.Info, ".Net Framework " + versionKeyName + "  " + name + "  SP" + sp);

                                        // A key with its own Version is fully described; a key
                                        // without one has the details in its subkeys, which are
                                        // walked below.
                                        if (name != "")
                                            continue;
                                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                                            using (RegistryKey subKey = versionKey.OpenSubKey(subKeyName))
                                            {
                                                name = (string)subKey.GetValue("Version", "");
                                                // SP is refreshed only when the subkey has a
                                                // Version, otherwise the parent's SP value is kept.
                                                if (name != "")
                                                    sp = subKey.GetValue("SP", "").ToString();
                                                install = subKey.GetValue("Install", "").ToString();
                                                string release = subKey.GetValue("Release", "").ToString();
                                                int iRelease;
                                                // Release maps to the newest version whose threshold
                                                // it reaches, checked from highest down: release
                                                // 461000 fails 461308 but passes 460798, giving
                                                // "(release 461000: 4.7)".
                                                if (!string.IsNullOrEmpty(release) && int.TryParse(release, out iRelease))
                                                {
                                                    name = name + " (release " + release + ": ";
                                                    if (iRelease >= 528040) name += "4.8 or later)";
                                                    else if (iRelease >= 461808) name += "4.7.2)";
                                                    else if (iRelease >= 461308) name += "4.7.1)";
                                                    else if (iRelease >= 460798) name += "4.7)";
                                                    else if (iRelease >= 394802) name += "4.6.2)";
                                                    else if (iRelease >= 394254) name += "4.6.1)";
                                                    else if (iRelease >= 393295) name += "4.6)";
                                                    else if (iRelease >= 379893) name += "4.5.2)";
                                                    else if (iRelease >= 378675) name += "4.5.1)";
                                                    else if (iRelease >= 378389) name += "4.5)";
                                                    else name += "No 4.5 or later version detected)";
                                                }

                                                if (install == "")
                                                    AddToLog(LogLevel.Info, ".Net Framework " + versionKeyName + "  " + name);
                                                else if (sp != "" && install == "1")
                                                    AddToLog(LogLevel.Info, "  " + subKeyName + "  " + name + "  SP" + sp);
                                                else if (install == "1")
                                                    AddToLog(LogLevel.Info, "  " + subKeyName + "  " + name);
                                            }
                                    }
                    }
                    catch { }
                    try
                    {
                        AddToLog(LogLevel.Info, ".NET updates:");
                        // Reads the 32-bit registry view, listing each product whose name contains
                        // ".NET Framework" and the names of its update subkeys.
                        using (RegistryKey
                            updateKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Updates")
                            )
                            foreach (string productName in updateKey.GetSubKeyNames())
                                if (productName.Contains(".NET Framework"))
                                    using (RegistryKey productKey = updateKey.OpenSubKey(productName))
                                    {
                                        AddToLog(LogLevel.Info, productName);
                                        foreach (string kbName in productKey.GetSubKeyNames())
                                            using (RegistryKey kbKey = productKey.OpenSubKey(kbName))
                                                AddToLog(LogLevel.Info, "  " + kbName);
                                    }
                    }
                    catch { }
                    // All culture lines share one try, so a serialization failure on one skips the
                    // ones after it.
                    try
                    {
                        AddToLog(LogLevel.Info, string.Format("CurrentCulture: {0} ({1} / {2})", System.Threading.Thread.CurrentThread.CurrentCulture.Name, System.Threading.Thread.CurrentThread.CurrentCulture.EnglishName, System.Threading.Thread.CurrentThread.CurrentCulture.DisplayName));
                        // JsonConvert writes the public properties of each culture object as
                        // indented JSON, so these entries span several lines.
                        AddToLog(LogLevel.Info, string.Format("  NumberFormat: {0}", JsonConvert.SerializeObject(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat, Newtonsoft.Json.Formatting.Indented)));
                        AddToLog(LogLevel.Info, string.Format("  DateTimeFormat: {0}", JsonConvert.SerializeObject(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat, Newtonsoft.Json.Formatting.Indented)));
                        AddToLog(LogLevel.Info, string.Format("  Calendar: {0}", JsonConvert.SerializeObject(System.Threading.Thread.CurrentThread.CurrentCulture.Calendar, Newtonsoft.Json.Formatting.Indented)));
                        AddToLog(LogLevel.Info, string.Format("  TextInfo: {0}", JsonConvert.SerializeObject(System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo, Newtonsoft.Json.Formatting.Indented)));
                    }
                    catch { }
                    AddToLog(LogLevel.Info, string.Format("Рабочий каталог: {0}", sDataPath));
                    AddToLog(LogLevel.Info, string.Format("Now: {0:o}", DateTime.Now));
                }

                // Удаление старых журналов, если их больше 5-ти
                SortedList<string, string> lLogs = new SortedList<string, string>();
                // Keys are file names, so the list iterates oldest first; the new file was created
                // above and is counted as well.
                Array.ForEach(Directory.GetFiles(sDataPath, string.Format("{0}*.log", LogFilePrefix)), sFile => lLogs.Add(Path.GetFileName(sFile), sFile));
                int count = lLogs.Count;
                // count starts at the total and drops per entry, so only the first total−5 entries
                // pass: with 7 logs the first two are deleted and five remain, unless a delete
                // fails.
                foreach (KeyValuePair<string, string> p in lLogs)
                    if ((count--) > 5)
                        try
                        {
                            AddToLog(LogLevel.Debug, string.Format("Удаляется лог-файл {0}", p.Key));
                            File.Delete(p.Value);
                        }
                        catch (Exception e)
                        {
                            AddToLog(LogLevel.Warning, string.Format("Ошибка при удалении лог-файла: {0}", e.Message));
                        }
            }
            catch (Exception e)
            {
                // Also reached when the file itself cannot be created; fLog is then null and this
                // warning is not written anywhere.
                AddToLog(LogLevel.Warning, string.Format("Ошибка при создании лог-файла: {0}", e.Message));
            }
            // Only the first live instance becomes Current; later instances do not replace it.
            if (Logger.Current == null)
                Logger.Current = this;
        }

        /// <summary>
        /// The closing line is written before anything is closed; when initial info was skipped,
        /// softwareName is null and the line holds only the suffix.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            AddToLog(LogLevel.Info, softwareName + " завершен");
            if (disposing)
            {
                // The StreamWriter flushes into its FileStream as it closes, so it is closed first.
                swLog?.Close();
                fLog?.Close();
                // WaitOne in the core AddToLog runs outside its catch, so no AddToLog call may
                // follow Dispose.
                mx.Close();
            }
            if (Logger.Current == this)
                Logger.Current = null;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Logs the exception with no heading line.
        /// </summary>
        public void AddToLog(LogLevel level, Exception ex)
        {
            AddToLog(level, "", ex);
        }
        /// <summary>
        /// Header and footer lines carry a timestamp; detail lines do not. The true bOneString flag
        /// keeps Error-level stack traces out of the file while still storing them in the internal
        /// list.
        /// </summary>
        public void AddToLog(LogLevel level, string sInfo, Exception ex)
        {
            if (!string.IsNullOrEmpty(sInfo))
                AddToLog(level, string.Format("=== {0} ===", sInfo), true, true);
            AddToLog(level, "=== Exception begin ===", true, true);
            AddToLog(level, string.Format("Type: {0}", ex.GetType()), true, false);
            AddToLog(level, string.Format("Message: {0}", ex.Message), true, false);
            AddToLog(level, string.Format("Source: {0}", ex.Source), true, false);
            AddToLog(level, string.Format("Help link: {0}", ex.HelpLink), true, false);
            AddToLog(level, string.Format("Target site: {0}", ex.TargetSite), true, false);
            AddToLog(level, string.Format("Stack Trace: {0}", ex.StackTrace), true, false);
            if (ex.Data != null)
            {
                AddToLog(level, "=== Exception data begin ===", true, false);
                foreach (DictionaryEntry de in ex.Data)
                    AddToLog(level, string.Format("{0} = {1}", de.Key, de.Value), true, false);
                AddToLog(level, "===  Exception data end  ===", true, false);
            }
            // Dumps the HTTP status, headers and body of a failed response; each header and body
            // line gets an extra "\n", leaving blank lines in the file.
            if (ex is WebException)
                try
                {
                    WebException we = ex as WebException;
                    AddToLog(level, "Status: " + we.Status, true, false);
                    HttpWebResponse hwr = we.Response as HttpWebResponse;
                    if (hwr != null)
                    {
                        AddToLog(level, "Response: " + hwr.StatusCode + " (" + hwr.StatusDescription + ")", true, false);
                        if (hwr.Headers.Count > 0)
                        {
                            AddToLog(level, "===8<=== Headers ===8<===", true, false);
                            for (int i = 0; i < hwr.Headers.Count; i++)
                                AddToLog(level, string.Format("{0}={1}\n", hwr.Headers.Keys[i], hwr.Headers[i]), true, false);
                        }
                        Stream streamFault = hwr.GetResponseStream();
                        if (streamFault != null && streamFault.CanRead)
                        {
                            // Rewinding lets the body be dumped from the start even if it was read
                            // earlier.
                            if (streamFault.CanSeek)
                                streamFault.Seek(0, SeekOrigin.Begin);
                            AddToLog(level, "===8<=== Data ===8<===", true, false);
                            StreamReader srFault = new StreamReader(streamFault);
                            while (!srFault.EndOfStream)
                                AddToLog(level, string.Format("{0}\n", srFault.ReadLine()), true, false);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception inEx)
                {
                    AddToLog(level, "===  Exception in exception handler ===", true, false);
                    AddToLog(level, inEx);
                }
            if (ex is Win32Exception)
            {
                Win32Exception w32Ex = ex as Win32Exception;
                // Printed in hex: a NativeErrorCode of 1223 appears as "4C7".
                AddToLog(level, string.Format("ErrorCode: {0:X}", w32Ex.ErrorCode), true, false);
                AddToLog(level, string.Format("NativeErrorCode: {0:X}", w32Ex.NativeErrorCode), true, false);
            }

            // An AggregateException's inner exceptions are logged here. Its InnerException is the
            // first of them, so it is not logged again below.
            AggregateException agrEx = ex as AggregateException;
            if (agrEx != null)
                foreach (Exception innerEx in agrEx.InnerExceptions)
                {
                    AddToLog(level, "===  Inner exception ===", true, false);
                    AddToLog(level, innerEx);
                    AddToLog(level, "===  Inner exception end ===", true, false);
                }
            // Otherwise the inner exception's own call logs the rest of the chain, so each
            // exception appears once.
            else if (ex.InnerException != null)
            {
                AddToLog(level, "===  Inner exception ===", true, false);
                AddToLog(level, ex.InnerException);
            }
            // Nested calls for inner exceptions each emit their own begin/end pair inside this
            // one.
            AddToLog(level, "===  Exception end ===", true, true);
        }

        public void AddToLog(LogLevel level, string info)
        {
            AddToLog(level, info, false, true);
        }

        /// <summary>
        /// Core writer: formats the line, records it in memory, writes it, and for Error level
        /// captures the current stack, all while holding mx.
        /// </summary>
        private void AddToLog(LogLevel level, string info, bool bOneString, bool bAddTimestamp)
        {
            mx.WaitOne();
            try
            {
                try
                {
                    // Lines are stored in the lists only when the file is writable, so without a
                    // file the in-memory logs stay empty too.
                    if (fLog.CanWrite)
                    {
                        string sString;
                        // With a timestamp a line looks like "[dd.MM.yyyy HH:mm:ss.fff] [Info]
                        // text", the level shown by its enum name; without one only the text is
                        // written.
                        string sFormat = bAddTimestamp ? "[{0}] [{1}] {2}" : "{2}";
                        sString = System.String.Format(sFormat, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), level, info);
                        aInternalDebugLog.Add(sString);
                        if (level == LogLevel.Debug)
                            aDebugLog.Add(sString);
                        swLog.WriteLine(sString);
                        if (level == LogLevel.Error)
                        {
                            // Captured here, so the trace includes the logging frames and, with
                            // file info, source lines where symbols exist.
                            StackTrace sTrace = new StackTrace(true);
                            if (!bOneString)
                            {
                                swLog.WriteLine("===8<=== {0} ===8<===", "Начало стека");
                                swLog.WriteLine(sTrace.ToString());
                                swLog.WriteLine("===8<=== {0} ===8<===", "Конец  стека");
                            }
                            aInternalDebugLog.Add(sTrace.ToString());
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch { }
            }
            finally
            {
                // Released in finally so an exception while writing never leaves the mutex held.
                mx.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the live list itself, not a copy, read without taking mx, so later lines keep
        /// appearing in it.
        /// </summary>
        public List<string> GetInternalLog()
        {
            return aInternalDebugLog;
        }

        /// <summary>
        /// Only the Debug list is emptied; the internal list is untouched.
        /// </summary>
        public void ClearDebugInfo()
        {
            aDebugLog.Clear();
        }
    }
}
