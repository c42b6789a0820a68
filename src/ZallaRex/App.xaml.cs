/*
 * Sets up the application at startup. The constructor checks whether a COM reader library is
 * registered and its file still exists. If not, it copies the library for the process's bitness
 * into local app data and registers it for the current user. It then hooks assembly resolution so
 * that a wrapper assembly loads from the matching x64 or x86 folder, sets the chart runtime
 * license key, and applies an optional --lang= UI culture.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Windows;

using System.Threading;
using System.Reflection;
using System.Globalization;
using Microsoft.Win32;
using System.IO;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Drawing.Utility;
using System.Windows.Markup;

namespace ZallaRex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Reads the default value of the class's in-process server key from the merged classes
        /// root, which includes per-user entries written by InstallMdf4Reader. If the key is
        /// missing, the read throws inside the try and path stays null. The result is true only
        /// when a path was read and the file at it still exists.
        /// </summary>
        public static bool IsMdf4ReaderInstalled(){
            string path = null;
            try{
                using (RegistryKey serverKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}\InprocServer32"))
                {
                    path = (String)serverKey.GetValue(null);
                }
            }
            catch{
            }
            if (path != null)
                if (File.Exists(path))
                    return true;
            return false;
        }

        /// <summary>
        /// Writes one string value under the current user's hive and creates the key path as
        /// needed. A null name targets the key's default value. Any exception is swallowed and
        /// reported as false.
        /// </summary>
        public static bool SetRegString(string key, string name, string value){
            bool ok = false;
            try
            {
                using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(key))
                {
                    regkey.SetValue(name, value, RegistryValueKind.String);
                    ok = true;
                }
            }
            catch
            {
            }
            return ok;
        }

        public static bool InstallMdf4Reader()
        {
            string exepath = Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath);
            // A pointer size of 8 means a 64-bit process, so the DLL chosen matches the bitness of
            // the process that will load it in-process.
            string bits = IntPtr.Size == 8 ? @"x64" : @"x86";
            string srcdllpath = exepath + @"\" + bits + @"\MDF4Reader.dll";
            // In a 64-bit process the target is %LOCALAPPDATA%\Mdf4\<folder>\x64\MDF4Reader.dll,
            // and the x86 folder otherwise.
            string libpath = Environment.GetEnvironmentVariable("LOCALAPPDATA") + @"\" +
                             @"Mdf4\" + @"{91E0262F-13A7-45AC-9136-7040FDE5961C}\" +
                             bits + @"\" + @"MDF4Reader.dll";


            // Files are copied only when the target DLL is missing, so an existing copy is never
            // overwritten. The .txt beside the source DLL is copied next to it.
            if (!File.Exists(libpath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(libpath));
                File.Copy(srcdllpath, libpath);

                string srctxtpath = Path.ChangeExtension(srcdllpath, ".txt");
                string txtpath = Path.ChangeExtension(libpath, ".txt");

                File.Copy(srctxtpath, txtpath);
            }

            // Per-user class registration under Software\Classes, which points InprocServer32 at
            // the copied DLL and uses the apartment threading model.
            SetRegString(@"SOFTWARE\Classes\CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}", null, @"Mdf4Reader Class");
            SetRegString(@"SOFTWARE\Classes\CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}\InprocServer32", null, libpath);
            SetRegString(@"SOFTWARE\Classes\CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}\InprocServer32", @"ThreadingModel", @"Apartment");
            SetRegString(@"SOFTWARE\Classes\CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}\Programmable", null, null);
            SetRegString(@"SOFTWARE\Classes\CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}\TypeLib", null, @"{C9D5BA8F-EDAD-4C01-9C1E-457BC94EDCB3}");
            SetRegString(@"SOFTWARE\Classes\CLSID\{A5D406EA-0508-415E-B5E2-E868370D3721}\Version", null, "1.0");

            return true;
        }

        public static Assembly FindAssembly(object sender, ResolveEventArgs args){
            var assemblyName = new AssemblyName(args.Name);

            // Only the wrapper assembly is resolved here, from the x64 or x86 subfolder next to
            // the executable. Returning null for any other name lets resolution fail as usual.
            if (assemblyName.Name == "MDF4ReaderWrapper")
            {
                string exepath = Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath);
                string bits = IntPtr.Size == 8 ? @"\x64\" : @"\x86\";
                var path = exepath + bits + "MDF4ReaderWrapper.dll";
                return Assembly.LoadFrom(path);
            }

            return null;
        }

        public App()
        {
            // Installation runs first. The resolve handler must be attached before any wrapper
            // type is needed, because the runtime raises AssemblyResolve only for handlers already
            // registered.
            if (!IsMdf4ReaderInstalled())
                InstallMdf4Reader();

            AppDomain.CurrentDomain.AssemblyResolve += FindAssembly;

            SciChart.Charting.Visuals.SciChartSurface.SetRuntimeLicenseKey(@"YOUR-SCICHART-RUNTIME-LICENSE-KEY");

            var args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                // The first argument starting with "--lang=" and longer than that prefix wins,
                // e.g. "--lang=de-DE" sets the UI culture to de-DE for this thread; an unknown
                // culture leaves the UI culture as it is.
                if (s.Length>7)
                    if (s.Substring(0,7)=="--lang=")
                    {
                        try
                        {
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(s.Substring(7));
                        }
                        catch (CultureNotFoundException) { }
                        break;
                    }
            }
        }
    }
}
