/*
 * Wraps file access for the program and watches the main config file for edits. Reads and writes
 * catch their own errors, log them and return an empty string, a default value or false, while
 * DeleteFile logs and rethrows. Setting ConfigFilePath records the file's current last-write time
 * as a baseline and starts a two-second timer. Each tick compares the file's last-write time with
 * that baseline and raises the config-changed event when it is newer, so an edit is noticed within
 * about two seconds.
 */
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
            // Order matters here: the baseline is taken before the timer starts, so a file that
            // already exists does not count as changed on the first tick. Disposing the old timer
            // keeps a single watcher running when the path is set again.
            set
            {
                FilePath = value;
                ConfigFileInfo = File.GetLastWriteTime(ConfigFilePath);
                WatchFileTimer?.Dispose();
                WatchFileTimer = new CTimer(WatchFile, null, 2000, 2000);
            }
        }

        /// <summary>
        /// Last-write time of the config file as last seen by the watcher; WatchFile compares
        /// against it and moves it forward.
        /// </summary>
        public static DateTime ConfigFileInfo { get; set; }
        /// <summary>
        /// Backing value for ConfigFilePath; setting it directly changes the path without resetting
        /// the baseline or the timer.
        /// </summary>
        public static string FilePath { get; set; }

        private static CTimer WatchFileTimer { get; set; }
        /* Methods */

        public static bool FileExists(string filepath)
        {
            return File.Exists(filepath);
        }

        /// <summary>
        /// Reads the whole file as text. Any open or read failure is logged and yields an empty
        /// string, so callers cannot tell a failed read from an empty file.
        /// </summary>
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
                Log.Error(ex, $"Unable to read file {filepath}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the file's creation time, not its last-write time.
        /// </summary>
        public static DateTime GetFileInfo(string filepath)
        {
            return File.GetCreationTime(filepath);
        }

        /// <summary>
        /// Reads ConfigFilePath, parses it as JSON and converts it to T. A read or parse failure
        /// inside the try is logged and returns default(T), for example null for a class type.
        /// </summary>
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
                    Log.Error(ex, "Exception in JSON Deserialize, unable to complete load");
                    return default;
                }
            }
            return jsonFile.ToObject<T>();
        }

        /// <summary>
        /// Returns true on success. On failure the exception is logged and rethrown, so false is
        /// never returned.
        /// </summary>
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

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one, so data replaces the
        /// whole content. The write moves the last-write time the watcher checks, so the program's
        /// own saves also raise the change event.
        /// </summary>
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
                Log.Error(ex, "Config File Save Exception");
                return false;
            }
        }

        /// <summary>
        /// Overwrites the file the same way as WriteConfigFile but takes any path; returns false
        /// and logs when the file cannot be opened or written.
        /// </summary>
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
                Log.Error(ex, $"Unable to write file {filepath}");
                return false;
            }
        }

        /// <summary>
        /// Timer callback that runs every 2000 ms after a 2000 ms start delay. Example: baseline t0
        /// and a write at t0+5s; the next tick sees the later time, stores t0+5s and fires the
        /// event once, and later ticks stay quiet until the file is written again.
        /// </summary>
        private static void WatchFile(object obj)
        {
            // If File Has been Deleted (Idk why) and no system is up yet.. skip..
            if (!FileExists(ConfigFilePath))
                return;
            if (File.GetLastWriteTime(ConfigFilePath) > ConfigFileInfo)
            {
                ConfigFileInfo = File.GetLastWriteTime(ConfigFilePath);
                EventHelpers.TriggerConfigFileChanged(new GenericEventArgs(1, 0, string.Empty));
            }
        }
    }
}
