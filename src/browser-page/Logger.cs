/*
 * Puts NLog behind the ILogger interface with one lazily created shared instance. The first
 * GetInstance call builds the NLog configuration, then creates the wrapper. The configuration
 * sends every level to a dated file under a logs folder in the application base directory and to
 * the console, using one shared layout. Each wrapper method passes the message and args straight
 * to the NLog logger.
 */
using NLog;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace browser_page
{
    interface ILogger
    {
        void Info(string message, params object[] args);

        void Error(string message, params object[] args);

        void Debug(string message, params object[] args);

        void Warn(string message, params object[] args);

        void Trace(string message, params object[] args);
    }

    class Logger : ILogger
    {
        private static Logger _instance = null;
        private static object lockThis = new object();

        private readonly NLog.Logger logger;

        private Logger()
        {
            // The logger name carries the current process id, so lines written by different CEF
            // processes into the same file can be told apart.
            logger = LogManager.GetLogger($"browser-page {Process.GetCurrentProcess().Id}");
        }

        internal static ILogger GetInstance()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both passed the outer test from configuring
            // NLog twice.
            if (_instance == null)
            {
                lock (lockThis)
                {
                    if (_instance == null)
                    {
                        // Initialize runs before the instance is published, so no caller gets a
                        // Logger before NLog has its targets.
                        Initialize();
                        _instance = new Logger();
                    }
                }
            }

            return _instance;
        }

        private static void Initialize()
        {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();

            // Uses the AppDomain base directory rather than the current working directory, so the
            // log folder does not move with the process's working directory.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // The file rolls over daily and also archives when it grows past 10485760 bytes (10
            // MiB); rolling archives are numbered per date, and at most 50 are kept.
            FileTarget file = new FileTarget
            {
                FileName = Path.Combine(dir, "browser-page_${date:format=yyyy-MM-dd}.log"),
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                ArchiveFileName = Path.Combine(dir, "${date:format=yyyy-MM-dd}_{#}.log"),
                MaxArchiveFiles = 50,
                ArchiveAboveSize = 10485760,//10M
                Encoding = Encoding.UTF8,
                Layout = new SimpleLayout("${date:format=yyyy-MM-dd HH\\:mm\\:ss} ${level:uppercase=true} ${logger} - ${message} ${exception} ${all-event-properties}")
            };

            config.AddTarget("file", file);

            // The console reuses the file layout, so both outputs have the same line format.
            ConsoleTarget console = new ConsoleTarget
            {
                Layout = file.Layout
            };

            config.AddTarget("console", console);
            LogManager.Configuration = config;

            // The "*" pattern applies the rule to every logger name, and every level from Trace to
            // Fatal is written to both targets.
            config.AddRuleForAllLevels("file", "*");
            config.AddRuleForAllLevels("console", "*");
        }

        public void Debug(string message, params object[] args)
        {
            logger.Debug(message, args);
        }

        public void Error(string message, params object[] args)
        {
            logger.Error(message, args);
        }

        public void Info(string message, params object[] args)
        {
            logger.Info(message, args);
        }

        public void Trace(string message, params object[] args)
        {
            logger.Trace(message, args);
        }

        public void Warn(string message, params object[] args)
        {
            logger.Warn(message, args);
        }
    }
}
