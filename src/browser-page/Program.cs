/*
 * Entry point for each process started from this executable. It configures logging, loads the CEF
 * runtime, then passes the command-line arguments and a new App to CefRuntime.ExecuteProcess and
 * logs the exit code it returns.
 */
using System;
using Xilium.CefGlue;
using System.Reflection;
using System.Runtime.InteropServices;

namespace browser_page
{
    class Program
    {

        [DllImport("kernel32.dll", EntryPoint="GetModuleFileNameW")]
        private static extern int GetModuleFileNameW(System.IntPtr hModule, System.IntPtr lpFilename, int nSize);

        /// <summary>
        /// An IntPtr size of 4 bytes means a 32-bit process and gives "x86"; any other size gives
        /// "x64".
        /// </summary>
        private static string GetArch()
        {
            if (System.IntPtr.Size != 4) //not 32bit
            {
                return "x64";
            }

            return "x86";
        }

        /// <summary>
        /// A zero module handle asks GetModuleFileNameW for the path of the running executable. A
        /// positive result means a path was written.
        /// </summary>
        private static string GetAppPath()
        {
            int nSize = 2048;
            var ip = System.Runtime.InteropServices.Marshal.AllocHGlobal(nSize);
            int r = GetModuleFileNameW(System.IntPtr.Zero, ip, nSize);
            string path = string.Empty;
            if (r > 0)
            {
                path = Marshal.PtrToStringAuto(ip);
                string fileFullName = System.IO.Path.GetFileName(path);
                // Strips the file name to leave the folder with its trailing separator, e.g.
                // C:\app\browser-page.exe becomes C:\app\.
                path = path.Replace(fileFullName, "");
            }
            // The unmanaged buffer is freed on both the success and the zero-result path.
            Marshal.FreeHGlobal(ip);

            return path;
        }
        [STAThread]
        [Obfuscation(Exclude = true)]
        private static void Main(string[] args)
        {
            ILogger logger = Logger.GetInstance();

            // The native CEF library must be loaded before ExecuteProcess or any other CefRuntime
            // call.
            CefRuntime.Load();

            logger.Info("browser page process started");

            var app = new App();
            var exitCode = CefRuntime.ExecuteProcess(new CefMainArgs(args), app, System.IntPtr.Zero);
            logger.Info($"browser page process exit: {exitCode}");
        }
    }
}
