/*
 * Reads assembly metadata, locates a folder named after the assembly's company and product, and
 * appends entries to AldeVio.log. WriteToLog looks up the folder through GetApplicationDataFolder
 * on every call, and GetApplicationDataFolder logs its own failures through WriteToLog, so a
 * per-thread flag stops that loop. The other helpers check whether a string is an absolute URI,
 * probe for an internet connection and set a per-user browser-emulation registry value for the
 * host executable.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using AldeVio;

namespace AldeVio.Util
{
    /// <summary>
    /// Reads assembly metadata, finds the per-product data folder, and appends to the AldeVio.log
    /// file.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// True only while WriteToLog is working out the log path. A nested WriteToLog call made
        /// during that lookup sees the flag and returns at once, so the message is dropped and the
        /// two methods do not recurse. ThreadStatic gives each thread its own flag, which starts
        /// false.
        /// </summary>
        [ThreadStatic]
        private static bool _isResolvingLogFolder;

        public static string GetAddinPath()
        {
            return Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
        }

        public static string GetAddinName()
        {
            return Assembly.GetExecutingAssembly().GetModules()[0].Name;
        }

        /// <summary>
        /// Index 0 is read without a check, so this throws if the assembly has no
        /// AssemblyCompanyAttribute; the product getter below behaves the same way.
        /// </summary>
        public static string GetApplicationCompany()
        {
            var assemblyCompanyAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            return ((AssemblyCompanyAttribute)assemblyCompanyAttributes[0]).Company;
        }

        public static string GetApplicationProduct()
        {
            var assemblyProductAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            return ((AssemblyProductAttribute)assemblyProductAttributes[0]).Product;
        }

        /// <summary>
        /// Returns the first existing &lt;Company&gt;\&lt;Product&gt; folder, checking in order the
        /// user's Documents, local application data, roaming application data, public Documents and
        /// common application data. For company A and product B where only the roaming folder
        /// exists, the first two checks fail and ...\A\B under roaming data is returned. If none
        /// exists, the assembly's own directory is used.
        /// </summary>
        public static string GetApplicationDataFolder()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                var strPath = assembly.GetModules()[0].FullyQualifiedName;

                var productAttribute = (AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];

                var companyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];


                if (!File.Exists(strPath))
                {
                    WriteToLog("Unable to find " + strPath);
                    return "";
                }


                var fileInfo = new FileInfo(strPath);
                if (fileInfo.DirectoryName != null)
                {
                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                      companyAttribute.Company,
                                                      productAttribute.Product)))
                    {
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                            companyAttribute.Company,
                                            productAttribute.Product);
                    }

                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                      companyAttribute.Company,
                                                      productAttribute.Product)))
                    {
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            companyAttribute.Company,
                                            productAttribute.Product);
                    }

                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                      companyAttribute.Company,
                                                      productAttribute.Product)))
                    {
                        return
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         companyAttribute.Company,
                                         productAttribute.Product);
                    }

                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                                                      companyAttribute.Company,
                                                      productAttribute.Product)))
                    {
                        return
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                                         companyAttribute.Company,
                                         productAttribute.Product);
                    }

                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                      companyAttribute.Company,
                                                      productAttribute.Product)))
                    {
                        return
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                         companyAttribute.Company,
                                         productAttribute.Product);
                    }

                    // CodeBase is a file URI, so LocalPath turns it back into a file path and its
                    // directory becomes the fallback. This branch is the only one that logs a
                    // successful result.
                    var uriForAssembly = new Uri(assembly.CodeBase);
                    var strDir = new FileInfo(uriForAssembly.LocalPath).Directory.FullName;
                    WriteToLog("GetApplicationDataFolder defaulting to " + strDir + " for " + companyAttribute.Company +
                               " and " + productAttribute.Product);

                    return strDir;
                }

                
            }
            catch (Exception e)
            {

                // Missing assembly attributes and other exceptions end here. The text is shown in
                // a WPF message box and the method goes on to return the empty string.
                MessageBox.Show(e.Message);
            }

            WriteToLog("GetApplicationDataFolder returned empty string");
            return "";
        }


        /// <summary>
        /// Appends one entry to AldeVio.log and creates the file if needed. If the folder lookup
        /// returns "", Path.Combine yields the bare "AldeVio.log", which is relative to the
        /// current directory.
        /// </summary>
        public static void WriteToLog(string msg)
        {
            // Trace of a direct call: GetApplicationDataFolder fails and logs. This call sets the
            // flag and runs the lookup again. That inner lookup fails too, its WriteToLog returns
            // here, the path becomes the bare AldeVio.log, and the entry is written relative to
            // the current directory.
            if (_isResolvingLogFolder)
                return;

            string logFile;
            _isResolvingLogFolder = true;
            try
            {
                logFile = Path.Combine(GetApplicationDataFolder(), "AldeVio.log");
            }
            finally
            {
                // The finally block clears the flag even when the lookup throws, so later calls on
                // this thread still write to the log.
                _isResolvingLogFolder = false;
            }

            try
            {
                // File.AppendText creates the file if it is absent and otherwise appends. The
                // using block closes the file after each entry, so every call opens it again.
                // Errors while opening or writing reach the caller.
                using (var w = File.AppendText(logFile))
                {
                    Log(msg, w);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// An entry is a line break, then "Log Entry :" with the long time and long date in the
        /// current culture, then two lines prefixed "  :" with the message on the second, then a
        /// dashed separator. The writer stays open for the caller.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            try
            {
                w.Write("\r\nLog Entry : ");
                w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                            DateTime.Now.ToLongDateString());
                w.WriteLine("  :");
                w.WriteLine("  :{0}", logMessage);
                w.WriteLine("-------------------------------");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies each line to the console until ReadLine returns null at the end of the stream.
        /// </summary>
        public static void DumpLog(StreamReader r)
        {
            string line;
            while ((line = r.ReadLine()) != null)
            {
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// A string with no colon, such as "readme.txt", returns false at once. Otherwise TryCreate
        /// leaves uri null on failure, and only an absolute URI counts. A null string throws at
        /// Contains.
        /// </summary>
        public static bool IsURI(string s)
        {
            if (!s.Contains(":"))
                return false;

            try
            {
                Uri uri;
                Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out uri);
                return uri != null && uri.IsAbsoluteUri;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only if a read stream to a fixed web address opens. Any exception, such as
        /// no network, gives false. Only on success does it also ensure the browser-emulation value
        /// for the default executable name.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (client.OpenRead("http://www.google.com"))
                    {
                        EnsureBrowserEmulationEnabled();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }


        public static void EnsureBrowserEmulationEnabled(string exename = "Visio.exe", bool uninstall = false)
        {
            try
            {
                using (var regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    if (!uninstall)
                    {
                        // An existing value is left unchanged; only a missing value is written, as
                        // the DWORD 11001.
                        var value = regKey.GetValue(exename);
                        if (value == null)
                            regKey.SetValue(exename, 11001, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // DeleteValue throws when the value is absent. That error and any other
                        // registry error are swallowed by the empty catch, so the caller never
                        // sees a failure.
                        regKey.DeleteValue(exename);
                    }
                }
            }
            catch { }
        }
    }
}
