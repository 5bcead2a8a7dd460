/*
 * Starts the WPF application. The static constructor runs first. It puts the "lib" folder next to
 * the executable on the native DLL search path, registers the chart deployment key, and loads the
 * app configuration. OnStartup then creates the main window and shows it only if the license check
 * passes. A failed check or any exception during construction ends the process with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : System.Windows.Application
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // An explicit shutdown mode keeps the app running while the window is built and
            // checked, so only the Shutdown calls below end it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                MainWindow window = new MainWindow();
                if (!window.CanStartWithLicense)
                {
                    window.Close();
                    Shutdown(1);
                    return;
                }

                MainWindow = window;
                // This is switched only after MainWindow is set, so from then on closing the main
                // window exits the application.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
            }
            catch (Exception ex)
            {
                // Only the exception's type name is traced, not its message or stack.
                Trace.WriteLine("MCAT startup failed: " + ex.GetType().Name);
                Shutdown(1);
            }
        }

        /// <summary>
        /// A static constructor runs before the first App instance is used, so the DLL path and the
        /// chart key are set before OnStartup creates any chart.
        /// </summary>
        static App()
        {
            ConfigureNativeDllSearchPath();
            LightningChart.SetDeploymentKey("LIGHTNINGCHART_DEPLOYMENT_KEY");
            AppConfig.EnsureLoaded();
        }

        /// <summary>
        /// If the folder does not exist, nothing changes. Any exception is swallowed, so startup
        /// continues with the default DLL search.
        /// </summary>
        private static void ConfigureNativeDllSearchPath()
        {
            try
            {
                string nativeDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib");
                if (!Directory.Exists(nativeDirectory))
                {
                    return;
                }

                // The Boolean result is ignored, so a failure here does not stop the PATH update
                // below.
                SetDllDirectory(nativeDirectory);

                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // This is a case-insensitive substring test, so calling the method again does not
                // prepend the folder a second time.
                if (path.IndexOf(nativeDirectory, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Environment.SetEnvironmentVariable("PATH", nativeDirectory + System.IO.Path.PathSeparator + path);
                }
            }
            catch
            {
            }
        }
    }
}
