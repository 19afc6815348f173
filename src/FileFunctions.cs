using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json.Linq;
using RenvoLin.Helpers;
using Serilog.Core;
using StandardHelpers;

namespace RenvoLin
{
    public static class FileFunctions
    {
        private static readonly Logger Log = CrestronSink.GenerateLogger.NewLogger(nameof(FileFunctions));

        public static string ConfigFilePath
        {
            get => FilePath;
            set
            {
                FilePath = value;
                ConfigFileInfo = File.GetCreationTime(ConfigFilePath);
                WatchFileTimer = new CTimer(WatchFile, null, 2000, 2000);
            }
        }

        public static DateTime ConfigFileInfo { get; set; }
        public static string FilePath { get; set; }

        private static CTimer WatchFileTimer { get; set; }
        /* Methods */

        public static bool FileExists(string filepath)
        {
            return File.Exists(filepath);
        }

        public static string ReadFile(string filepath)
        {
            try
            {
                using (var newFs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    using (var sr = new StreamReader(newFs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to read file {filepath}", ex);
                return string.Empty;
            }
        }

        public static DateTime GetFileInfo(string filepath)
        {
            return File.GetCreationTime(filepath);
        }

        public static T ReadJsonFile<T>()
        {
            JToken jsonFile;
            using (var newFs = new FileStream(ConfigFilePath, FileMode.Open, FileAccess.Read))

            {
                try
                {
                    using (var sr = new StreamReader(newFs))
                    {
                        jsonFile = JToken.Parse(sr.ReadToEnd());
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception in JSON Deserialize, unable to complete load", ex);
                    return default;
                }
            }
            T data;

            data = jsonFile.ToObject<T>();
            

            return data;
        }

        public static bool DeleteFile(string filepath)
        {
            try
            {
                File.Delete(filepath);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unable to Delete File " + filepath);
                throw;
            }
        }

        public static bool WriteConfigFile(string data)
        {
            try
            {
                using (var newFs = new FileStream(ConfigFilePath, FileMode.Create, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(newFs))
                    {
                        sw.Write(data);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Config File Save Exception", ex);
                return false;
            }
        }

        public static bool WriteFile(string filepath, string data)
        {
            try
            {
                using (var newFs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(newFs))
                    {
                        sw.Write(data);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to write file {filepath}", ex);
                return false;
            }
        }

        private static void WatchFile(object obj)
        {
            // If File Has been Deleted (Idk why) and no system is up yet.. skip..
            if (!FileExists(ConfigFilePath))
                return;
            if (File.GetCreationTime(ConfigFilePath) > ConfigFileInfo)
            {
                ConfigFileInfo = File.GetCreationTime(ConfigFilePath);
                EventHelpers.TriggerConfigFileChanged(new GenericEventArgs(1, 0, string.Empty));
            }
        }
    }
}
