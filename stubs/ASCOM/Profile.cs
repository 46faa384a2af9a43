/*
 * Stand-in for the ASCOM platform's profile store (ASCOM.Utilities.Profile). Values live in one
 * plain text file per device type, <local application data>/ASCOM/Profile/<DeviceType>.txt, a line
 * each: driver id, value name and value, separated by tabs and URL-escaped. A registered driver
 * has a line with an empty value name that holds its description. Every call reads the file anew,
 * so what one process writes the next call of another process sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASCOM.Utilities
{
    public class Profile : IDisposable
    {
        private static readonly object FileLock = new object();

        public Profile()
        {
            DeviceType = "Telescope";
        }

        public string DeviceType { get; set; }

        /// <summary>
        /// Returns the stored value, or an empty string when the value was never written.
        /// </summary>
        public string GetValue(string driverId, string name)
        {
            lock (FileLock)
            {
                string[] entry = ReadEntries().FirstOrDefault(e => e[0] == driverId && e[1] == name);
                return entry == null ? string.Empty : entry[2];
            }
        }

        public void WriteValue(string driverId, string name, string value)
        {
            lock (FileLock)
            {
                List<string[]> entries = ReadEntries();
                entries.RemoveAll(e => e[0] == driverId && e[1] == name);
                entries.Add(new[] { driverId, name, value ?? string.Empty });
                WriteEntries(entries);
            }
        }

        public void Register(string driverId, string description)
        {
            WriteValue(driverId, string.Empty, description);
        }

        public bool IsRegistered(string driverId)
        {
            lock (FileLock)
            {
                return ReadEntries().Any(e => e[0] == driverId && e[1].Length == 0);
            }
        }

        /// <summary>
        /// Removes the registration together with every value stored under the id.
        /// </summary>
        public void Unregister(string driverId)
        {
            lock (FileLock)
            {
                List<string[]> entries = ReadEntries();
                entries.RemoveAll(e => e[0] == driverId);
                WriteEntries(entries);
            }
        }

        public void Dispose()
        {
        }

        private string FilePath
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ASCOM", "Profile");
                return Path.Combine(folder, DeviceType + ".txt");
            }
        }

        private List<string[]> ReadEntries()
        {
            if (!File.Exists(FilePath))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(FilePath)
                .Select(line => line.Split('\t'))
                .Where(fields => fields.Length == 3)
                .Select(fields => fields.Select(Uri.UnescapeDataString).ToArray())
                .ToList();
        }

        /// <summary>
        /// Writes a new file beside the old one and moves it into place, so a reader in another
        /// process never sees half a file.
        /// </summary>
        private void WriteEntries(List<string[]> entries)
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllLines(temporary, entries.Select(e => string.Join("\t", e.Select(Uri.EscapeDataString))));
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }
}
