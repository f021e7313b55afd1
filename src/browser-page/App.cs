/*
 * Hands CEF one browser-process handler and one render-process handler, each created once per App
 * and returned on every request. It also adds an autoplay switch to the command line of the main
 * process only. Any unhandled exception in the AppDomain is logged through the shared logger.
 */
using System;

using Xilium.CefGlue;

namespace browser_page
{
    internal sealed class App : CefApp
    {
        private readonly CefBrowserProcessHandler _browserProcessHandler = new BrowserProcessHandler();
        private readonly CefRenderProcessHandler _renderProcessHandler = new RenderProcessHandler();

        private ILogger logger;

        internal App()
        {
            this.logger = Logger.GetInstance();
            // Subscribed in the constructor, so each App instance adds its own handler to the
            // AppDomain event.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return _browserProcessHandler;
        }

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }

        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            // In CEF an empty process type marks the browser (main) process, so the switch is not
            // added to render or other child processes.
            if (string.IsNullOrEmpty(processType))
            {
                commandLine.AppendSwitch("autoplay-policy", "no-user-gesture-required");
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An exception object that is not a .NET Exception is dropped without logging.
            if (e.ExceptionObject is Exception exception)
            {
                logger.Error(exception.Message);
                logger.Error(exception.StackTrace);
            }
        }

        internal sealed class BrowserProcessHandler : CefBrowserProcessHandler
        {
            protected override void OnBeforeChildProcessLaunch(CefCommandLine commandLine)
            {
            }
        }
    }
}
