using BrivoVel.Core.DataClasses;
using System;
using System.Configuration;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace BrivoVel.Core
{
    /// <summary>
    /// The program's settings, read from its settings file (BrivoVel.exe.config beside the exe).
    /// The participant is null when the file names no identifier.
    /// </summary>
    public static class Settings
    {
        private const string DefaultServerAddress = "http://localhost:8090/";

        private static Configuration Config = ConfigurationManager.OpenExeConfiguration(typeof(Settings).Assembly.Location);

        public static Participant User { get; private set; }

        public static string AppVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// True when the settings file gives the server's address; otherwise the default on this
        /// machine is used.
        /// </summary>
        public static bool ExternalServerAddress
        {
            get { return !string.IsNullOrEmpty(Get("ServerAddress")); }
        }

        /// <summary>
        /// Kept across runs in the settings file.
        /// </summary>
        public static bool CompetitionInProgress
        {
            get { return Get("CompetitionInProgress") != "false"; }
            set
            {
                Config.AppSettings.Settings.Remove("CompetitionInProgress");
                Config.AppSettings.Settings.Add("CompetitionInProgress", value ? "true" : "false");
                Config.Save(ConfigurationSaveMode.Modified);
            }
        }

        static Settings()
        {
            string identifier = Get("Identifier");
            if (!string.IsNullOrEmpty(identifier))
            {
                User = new Participant()
                {
                    Identifier = identifier,
                    PhoneNumber = Get("PhoneNumber"),
                    IsAdmin = Get("IsAdmin") == "true",
                    MAC = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(x => x.GetPhysicalAddress().ToString())
                        .FirstOrDefault(x => x.Length > 0) ?? string.Empty
                };
            }
        }

        private static string Get(string key)
        {
            return Config.AppSettings.Settings[key]?.Value;
        }

        public static string GetWebServiceAddress(string name)
        {
            string address = ExternalServerAddress ? Get("ServerAddress") : DefaultServerAddress;
            return address.TrimEnd('/') + "/" + name;
        }
    }
}
