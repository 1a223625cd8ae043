/*
 * Builds the application's configuration once, when the class is first touched, from an optional
 * JSON file (chosen by a "/Config -File=..." command-line argument, else appsettings.json)
 * overlaid by environment variables. It also makes a per-user folder under the local application
 * data directory named after the running executable. LoadTraceConfig then reads the "TraceConfig"
 * section and sets up the Trace listeners and the TraceLog switches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalveTra.Core.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace DalveTra.Core.StartupHelper
{
    public static class AppSettings
    {
        public static IConfiguration Configuration { get; private set; }
        public static string ConfigPath { get; private set; }
        
        static AppSettings()
        {
            var exeName = AppDomain.CurrentDomain.FriendlyName;
            // For example, an executable whose friendly name is "App.exe" gets
            // LocalApplicationData\App.exe, which also serves as a fallback base for trace log
            // files.
            ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), exeName);
            if (!Directory.Exists(ConfigPath))
                Directory.CreateDirectory(ConfigPath);

            // Reading Arguments runs StartupArgumentHandler's static constructor, so the command
            // line is parsed before any file is chosen.
            var configArg = StartupArgumentHandler.Arguments
                .Where(a => a.Item1 == "Config")
                .FirstOrDefault(s=> s.Item2.Key == "File");
            // When no match exists, FirstOrDefault yields a default tuple whose pair Value is
            // null, which selects appsettings.json below.
            var file = configArg.Item2.Value;

            // Environment variables are added last, so they override JSON values with the same
            // key; optional: true lets a missing file pass.
            Configuration = new ConfigurationBuilder()
                .AddJsonFile(file ?? "appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
        }

        /// <summary>
        /// Does nothing when the section is absent, since Get then returns null.
        /// </summary>
        public static void LoadTraceConfig()
        {
            var cfg = Configuration.GetSection("TraceConfig").Get<TraceConfig>();
            if (cfg != null)
                InitializeTrace(cfg);
        }

        private static void InitializeTrace(TraceConfig config)
        {
            Trace.AutoFlush = config.AutoFlush;
            foreach (var listener in config.Listeners.Values)
            {
                // A type name that cannot be resolved skips this listener only.
                var type = Type.GetType(listener["Type"]);
                if (type == null)
                    continue;

                // Needs a parameterless constructor; types that are not TextWriterTraceListener or
                // derived from it are silently dropped.
                var instance = Activator.CreateInstance(type) as TextWriterTraceListener;
                if (instance != null)
                {
                    // Only the exact base type gets a file writer here; derived listener types are
                    // added as created.
                    if (type.Name == "TextWriterTraceListener")
                    {
                        // The file is opened only if at least one switch is set to something other
                        // than "OFF", in any case.
                        if (config.Switches.Any(s => s.Value.ToUpper() != "OFF"))
                        {
                            try {
                                instance.Writer = new StreamWriter(File.Open(listener["InitializeData"], FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                            }
                            catch(UnauthorizedAccessException)
                            {
                                // Retries with the name placed under ConfigPath;
                                // FileShare.ReadWrite lets other processes read the log while it
                                // is open.
                                instance.Writer = new StreamWriter(File.Open(Path.Combine(ConfigPath, listener["InitializeData"]), FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                            }
                        }
                    }
                    Trace.Listeners.Add(instance);
                }
            }

            foreach (var item in config.Switches)
            {
                var name = item.Key;
                var levelName = ToUpperFirstCharOnly(item.Value);
                // Enum.Parse throws for names that are not TraceLevel members.
                var level = (TraceLevel)Enum.Parse(typeof(TraceLevel), levelName);
                var tswitch = new TraceSwitch(name, "Switch in application configuration file.");
                tswitch.Level = level;
                TraceLog.Switches.Add(tswitch);
            }
        }

        /// <summary>
        /// For example, "vERBOSE" becomes "Verbose", matching the TraceLevel member name.
        /// </summary>
        private static string ToUpperFirstCharOnly(string text) => $"{char.ToUpper(text[0])}{text.Substring(1).ToLower()}";
    }
}
