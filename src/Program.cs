/*
 * Entry point: sets up logging, loads optional settings, reads the four launch arguments the host
 * passes and picks the REST base URL, then hands everything to StreamDeckPlugin and blocks in its
 * Run loop. Settings and Logger are static and read later by the plugin, so LoadSettings must run
 * before any request is made.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Drawing.Imaging;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace sdPlugin
{
    class Program
    {
        public static string AppName = "tv.meldefen.cloud.sdPlugin";
        public static string AppVersion { get; private set; }
        /// <summary>
        /// The settings file and the log folder both live under this directory.
        /// </summary>
        public static string settingsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/" + AppName;
        private static string settingsFileName = settingsPath+ "/settings.json";

        /// <summary>
        /// Every access asks LogManager for the logger with an empty name; the configuration set in
        /// CreateLogger decides what it writes.
        /// </summary>
        public static Logger Logger => LogManager.GetLogger(string.Empty);

        public static Settings Settings { get; set; }

        static void Main(string[] args)
        {
            string portString = null;
            string pluginUuid = null;
            string registerEvent = null;
            string info = null;
            int i = 0;

            CreateLogger();
            LoadSettings();

            try
            {
                // Arguments come in flag/value pairs, and an unrecognised flag logs and ends the
                // program. A flag given last makes args[++i] throw: for args of just -port, i
                // becomes 1 and the catch reports parameter #2.
                for (; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-port":
                            portString = args[++i];
                            break;
                        case "-pluginUUID":
                            pluginUuid = args[++i];
                            break;
                        case "-registerEvent":
                            registerEvent = args[++i];
                            break;
                        case "-info":
                            info = args[++i];
                            break;
                        default:
                            Logger.Debug("Unknown parameter " + args[i]);
                            return;
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                Logger.Debug("Missing parameter #{0}", i + 1);
                return;
            }
            // All four values are required and the port must parse as an integer; otherwise the
            // process exits without logging.
            if (portString == null || pluginUuid == null || registerEvent == null || info == null)
            {
                return;
            }
            if (!int.TryParse(portString, out int port))
            {
                return;
            }
            JObject parsedInfo;
            try
            {
                parsedInfo = (JObject)JsonConvert.DeserializeObject(info);
                // The info argument must be a JSON object with a plugin object carrying the
                // version string.
                AppVersion = parsedInfo["plugin"].Value<string>("version");
            }
            catch (JsonReaderException)
            {
                Logger.Debug("Invalid info JSON");
                return;
            }

            // An explicit ApiUrl wins; otherwise Environment staging or dev selects those hosts,
            // and any other value, including null, selects the production host. The base must end
            // with a slash because the constructor appends rest/ directly.
            var apiUrl = Settings.ApiUrl ?? (Settings.Environment == "staging" ? "https://staging.cloud.example/" : Settings.Environment == "dev"? "https://dev.cloud.example/": "https://cloud.example/");

            new StreamDeckPlugin(port, pluginUuid, registerEvent, parsedInfo, apiUrl).Run();
        }

        static void CreateLogger()
        {
            var config = new LoggingConfiguration();

            var consoleTarget = new ColoredConsoleTarget();
            config.AddTarget("console", consoleTarget);

            var fileTarget = new FileTarget();
            config.AddTarget("file", fileTarget);
            
            consoleTarget.Layout = @"${longdate} ${message}";
            fileTarget.FileName = settingsPath + "/logs/" + AppName + ".log";
            fileTarget.Layout = "${longdate} ${level:format=FirstCharacter} ${message}";
            fileTarget.ArchiveAboveSize = 10485760; // 10 MB
            fileTarget.MaxArchiveFiles = 10;
            // Both rules start at Error, so the Debug calls throughout the program are dropped
            // unless this level is lowered.
            LogLevel logLevel = LogLevel.Error;
            config.LoggingRules.Add(new LoggingRule("*", logLevel, consoleTarget));
            config.LoggingRules.Add(new LoggingRule("*", logLevel, fileTarget));

            LogManager.Configuration = config;
        }

        static void LoadSettings()
        {
            try
            {
                // Any failure, such as a missing file or invalid JSON, falls back to an empty
                // Settings whose null fields select the production URL.
                Settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsFileName, Encoding.UTF8));
            }
            catch
            {
                Settings = new Settings();
            }
        }
    }
}
