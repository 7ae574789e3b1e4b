/*
 * Reads appsettings.json from the application base directory into one shared JObject when the
 * class is first used. Lookups for AppSettings entries, version fields and named cluster endpoints
 * fall back to defaults when a key is absent or reading throws. The setters change the in-memory
 * object first and then rewrite the whole file, holding a lock, and ReloadConfiguration takes the
 * same lock to reread it. Reads take no lock. If the file is missing or cannot be parsed, the
 * object starts empty and the next setter creates the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using sollaVel.ZALDEZO;

namespace sollaVel.Utils
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Every load path assigns either the parsed file or an empty object, so this is non-null
        /// once the static constructor has run.
        /// </summary>
        private static JObject _config;
        private static readonly object _lock = new object();
        /// <summary>
        /// True only when the file existed and was parsed.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Set only when the file is found, so a later reload that fails keeps the earlier path.
        /// </summary>
        private static string _configPath = "";

        static ConfigurationHelper()
        {
            // Runs once, before the first member is used; LoadConfiguration catches its own
            // errors, so type initialization does not fail.
            LoadConfiguration();
        }

        private static void LoadConfiguration()
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;
                if (string.IsNullOrEmpty(baseDir))
                {
                    // Used when AppContext.BaseDirectory is null or empty.
                    baseDir = Directory.GetCurrentDirectory();
                }

                var configPath = Path.Combine(baseDir, "appsettings.json");

                if (File.Exists(configPath))
                {
                    _configPath = configPath;
                    var json = File.ReadAllText(configPath);
                    _config = JObject.Parse(json);
                    _initialized = true;
                }
                else
                {
                    _config = new JObject();
                    _initialized = false;
                }
            }
            catch (Exception ex)
            {
                // A failure while logging is swallowed so that it cannot escape the static
                // constructor and leave the type unusable.
                try
                {
                    ErrorLog.WriteToErrorLog("config.log", "Error loading configuration: " + ex.Message, ex.StackTrace, "ConfigurationHelper");
                }
                catch { }
                _config = new JObject();
                _initialized = false;
            }
        }

        public static string GetAppSetting(string key, string defaultValue = "")
        {
            try
            {
                if (_config != null && _config["AppSettings"] != null)
                {
                    var value = _config["AppSettings"][key]?.ToString();
                    // An empty string counts as absent: "Key": "" returns defaultValue.
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                return defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static bool IsConfigurationLoaded()
        {
            return _initialized && _config != null;
        }

        public static string GetConfigurationPath()
        {
            return _configPath;
        }

        public static string GetVersion()
        {
            try
            {
                // The default is also returned when "Version" exists but has no "vrs".
                return _config?["Version"]?["vrs"]?.ToString() ?? "2.6.0.0";
            }
            catch
            {
                return "2.6.0.0";
            }
        }

        public static string GetVersionName()
        {
            try
            {
                return _config?["Version"]?["name"]?.ToString() ?? "velraRiaSignToolSocket";
            }
            catch
            {
                return "velraRiaSignToolSocket";
            }
        }

        public static string GetVersionDateTime()
        {
            try
            {
                return _config?["Version"]?["datetime"]?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        public static string GetServiceEndpoint(int index = 1)
        {
            try
            {
                // Read web services from appsettings.json "Clusters" section
                var clusterName = $"c{index}";
                // The index becomes the cluster name, so index 2 looks up "c2"; with duplicate
                // names the first entry wins.
                var cluster = GetClusters().FirstOrDefault(c => c.name == clusterName);
                if (cluster != null)
                {
                    return cluster.url;
                }
                // Built-in endpoints exist only for indexes 1 and 2; any other index with no
                // matching cluster gives "".
                if (index == 1) return "http://ws.declaration-service.example/Services.svc";
                if (index == 2) return "https://signing-cluster-2.example:8902/Services.svc";
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static List<ClusterConfig> GetClusters()
        {
            try
            {
                var result = new List<ClusterConfig>();
                var clusters = _config?["Clusters"];
                if (clusters != null)
                {
                    foreach (var cluster in clusters)
                    {
                        // A cluster with no name or url gets "" for that field.
                        result.Add(new ClusterConfig
                        {
                            name = cluster["name"]?.ToString() ?? "",
                            url = cluster["url"]?.ToString() ?? ""
                        });
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return new List<ClusterConfig>();
            }
        }

        public static void SetAppSetting(string key, string value)
        {
            lock (_lock)
            {
                try
                {
                    // Relies on _config being non-null, which the loader guarantees.
                    if (_config["AppSettings"] == null)
                    {
                        _config["AppSettings"] = new JObject();
                    }
                    // The value is stored as a JSON string, and the whole object is then written
                    // back. Edits made to the file on disk since the last load are overwritten.
                    _config["AppSettings"][key] = value;
                    // Writes to AppDomain.CurrentDomain.BaseDirectory and not to _configPath, so
                    // it does not follow the current-directory fallback used when loading.
                    var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                    // If this write fails, the change remains in memory but not on disk, and only
                    // the log records the failure.
                    File.WriteAllText(configPath, _config.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteToErrorLog("config.log", "Error setting configuration: " + ex.Message, ex.StackTrace, "ConfigurationHelper");
                }
            }
        }

        public static void SetClusters(List<ClusterConfig> clusters)
        {
            lock (_lock)
            {
                try
                {
                    var clusterArray = new Newtonsoft.Json.Linq.JArray();
                    // A null list throws here, before the assignment below, so the error is logged
                    // and _config stays unchanged.
                    foreach (var cluster in clusters)
                    {
                        clusterArray.Add(new Newtonsoft.Json.Linq.JObject
                        {
                            ["name"] = cluster.name,
                            ["url"] = cluster.url
                        });
                    }
                    // Replaces the entire Clusters array instead of merging entries.
                    _config["Clusters"] = clusterArray;
                    var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                    File.WriteAllText(configPath, _config.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteToErrorLog("config.log", "Error saving clusters: " + ex.Message, ex.StackTrace, "ConfigurationHelper");
                }
            }
        }

        public static void ReloadConfiguration()
        {
            lock (_lock)
            {
                // Holding the lock keeps a reload from interleaving with a setter's change and
                // file write.
                LoadConfiguration();
            }
        }
    }
}
