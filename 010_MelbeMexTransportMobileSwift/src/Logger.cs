/*
 * Configures log4net from a static constructor that runs before the type is first used, for
 * example by Create from Application's static field. One pattern layout is shared by console,
 * trace and size-rolling file appenders on the root logger, and the root level is Info. The file
 * paths are copied into the logistics library's Logger. Instances only build a separate layout and
 * can attach further appenders to the root.
 */
using System;
using System.IO;
using Android.Util;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace MelbeMex.Transport.Mobile.Swift
{
    public class Logger
    {
        private const string LOG_PATTERN = "%d [%t] %-5p %c - %m%n";

        public static string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "log.txt");
        public static string FileNameCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logCopy.txt");

        static Logger()
        {
            MelbeMex.Transport.Mobile.Logistics.Logger.FileName = FileName;
            MelbeMex.Transport.Mobile.Logistics.Logger.FileNameCopy = FileNameCopy;

            var h = (Hierarchy)LogManager.GetRepository();

            var layout = new PatternLayout { ConversionPattern = LOG_PATTERN };
            layout.ActivateOptions();

            var console = new ConsoleAppender { Layout = layout };
            console.ActivateOptions();
            h.Root.AddAppender(console);

            var trace = new TraceAppender { Layout = layout };
            trace.ActivateOptions();
            h.Root.AddAppender(trace);

            // Appends to one fixed file name and rolls once it reaches 500 * 1024 = 512000 bytes.
            // With zero backups, the rolled-over content is not kept, so the log stays under about
            // half a megabyte.
            var appender = new RollingFileAppender
            {
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true,
                File = FileName,
                MaxFileSize = 500 * 1024,

                MaxSizeRollBackups = 0,
                Layout = layout
            };

            appender.ActivateOptions();

            h.Root.AddAppender(appender);

            h.Root.Level = Level.Info;
            // Marks the repository as configured, so log4net uses the appenders added in code.
            h.Configured = true;
           
        }

        public string DefaultPattern
        {
            get { return LOG_PATTERN; }
        }

        public PatternLayout DefaultLayout
        {
            get { return _layout; }
        }

        public void AddAppender(IAppender appender)
        {
            var h = (Hierarchy)LogManager.GetRepository();
            h.Root.AddAppender(appender);
        }
        /// <summary>
        /// A per-instance layout, separate from the one the static constructor uses for the root
        /// appenders.
        /// </summary>
        private readonly PatternLayout _layout = new PatternLayout();
        public Logger()
        {
            _layout.ConversionPattern = DefaultPattern;
            _layout.ActivateOptions();
        }

        public static ILog Create(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}
