/*
 * Configures Serilog as the process-wide logger and offers a shared Logger whose Log property
 * passes plain messages to it. Initialize, or InitializeInAppData, which places the files under
 * the roaming application data folder, builds the configuration through GetLoggerConfig and
 * assigns it to Serilog.Log.Logger. LogProxy writes through that static logger, so messages sent
 * before initialization go to Serilog's default logger, which discards them. The level and the
 * folder each come from an environment variable when it is set, and otherwise from the arguments.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Configuration;
using Serilog.Sinks.SystemConsole;

namespace Ixvoria.Renbetra.Model.Utility
{
    public class Logger
    {
        // Singleton pattern implementation with Double-Check Locking
        private static volatile Logger instance = null;
        /// <summary>
        /// Guards the first creation in Instance; the volatile field plus the second null check
        /// inside the lock make sure only one Logger is stored even when threads race.
        /// </summary>
        private static object padlock = new object();

        public static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new Logger();
                        }
                    }
                }
                return instance;
            }
        }

        public void Initialize(string configuredLevel, string configuredLocation, string baseFileName)
        {
            // Replaces the global Serilog logger on every call, so a later Initialize redirects
            // all LogProxy output.
            Serilog.Log.Logger = GetLoggerConfig(configuredLevel, configuredLocation, baseFileName, out string levelUsed, out string fullPath).CreateLogger();
            Serilog.Log.Information("Logging initialized for level {level} in location {path}", configuredLevel, baseFileName);
        }

        public LoggerConfiguration GetLoggerConfig(string configuredLevel, string configuredLocation, string baseFileName, out string levelUsed, out string fullPath)
        {
            LoggerConfiguration loggerConfig = new LoggerConfiguration();
            
            // Set minimum level
            levelUsed = configuredLevel?.ToLower() ?? "debug";

            // The environment variable overrides the configured level
            var env = Environment.GetEnvironmentVariable("RENBETRA_LOG_LEVEL")?.ToLower();
            if (!string.IsNullOrWhiteSpace(env))
            {
                levelUsed = env;
            }

            // Resolution order is RENBETRA_LOG_LEVEL if non-blank, then the configured level, then
            // "debug". Both values are lowercased, so "Warning" becomes "warning" and selects
            // Warning, while an unrecognised value such as "trace" falls to the default Debug
            // case.
            switch (levelUsed)
            {
                case "fatal":
                    loggerConfig = loggerConfig.MinimumLevel.Fatal();
                    break;

                case "error":
                    loggerConfig = loggerConfig.MinimumLevel.Error();
                    break;

                case "warning":
                    loggerConfig = loggerConfig.MinimumLevel.Warning();
                    break;

                case "information":
                    loggerConfig = loggerConfig.MinimumLevel.Information();
                    break;

                case "verbose":
                    loggerConfig = loggerConfig.MinimumLevel.Verbose();
                    break;

                case "debug":
                default:
                    loggerConfig = loggerConfig.MinimumLevel.Debug();
                    break;
            }

            // FromLogContext lets properties pushed onto Serilog's LogContext appear on events.
            loggerConfig = loggerConfig.Enrich.FromLogContext();

            // Add custom property (This makes {Version} available in output templates)
            loggerConfig = loggerConfig.Enrich.WithProperty("Version", RevisionInfo.FullVersionString);

            var envLoc = Environment.GetEnvironmentVariable("RENBETRA_LOG_LOCATION");

            // Location priority mirrors the level: RENBETRA_LOG_LOCATION, then configuredLocation,
            // then the bare file name, which resolves against the current working directory.
            if (!string.IsNullOrWhiteSpace(envLoc))
            {
                fullPath = Path.Combine(envLoc, baseFileName);
            }
            else if (!string.IsNullOrWhiteSpace(configuredLocation))
            {
                fullPath = Path.Combine(configuredLocation, baseFileName);
            }
            else
            {
                fullPath = baseFileName;
            }

            // Console output is restricted only at Verbose, so the console shows whatever the
            // minimum level above lets through.
            loggerConfig.WriteTo.Console(LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

            // Each file is capped at 1024 * 1024 * 1024 bytes (1 GiB); with daily rolling, Serilog
            // adds the date to the file name and keeps the 31 newest files.
            loggerConfig.WriteTo.File(fullPath,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31);

            return loggerConfig;
        }

        public void InitializeInAppData(string baseFileName)
        {
            // 1. Get the roaming application data folder root
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // 2. Define the log folder beneath it
            var logFolder = Path.Combine(appData, "Ixvoria", "Renbetra", "Logs");

            // The level is passed as "Debug" and is lowercased before matching, although
            // RENBETRA_LOG_LEVEL still overrides it.
            Initialize("Debug", logFolder, baseFileName);
        }

        private LogProxy log = new LogProxy();

        public LogProxy Log
        {
            get
            {
                return this.log;
            }
        }

        public Logger()
        {
        }

        public void PauseLogging()
        {

        }

        public void ResumeLogging(bool skipAppConfigConfiguration = false)
        {

        }
    }

    /// <summary>
    /// Forwards each call straight to Serilog's static Log, so msg is treated as a message template
    /// and any braces in it are parsed as property placeholders.
    /// </summary>
    public class LogProxy
    {
        public void Error(string msg)
        {
            Serilog.Log.Error(msg);
        }

        public void Error(string msg, Exception ex)
        {
            Serilog.Log.Error(ex, msg);
        }

        public void Warn(string msg)
        {
            Serilog.Log.Warning(msg);
        }

        public void Warn(string msg, Exception e)
        {
            Serilog.Log.Warning(e, msg);
        }

        public void Fatal(string msg)
        {
            Serilog.Log.Fatal(msg);
        }

        public void Info(string msg)
        {
            Serilog.Log.Information(msg);
        }

        public void Debug(string msg)
        {
            Serilog.Log.Debug(msg);
        }

        public void Debug(string msg, Exception ex)
        {
            Serilog.Log.Debug(ex, msg);
        }
    }
}
