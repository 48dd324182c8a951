/*
 * Keeps a queue of tracking records that are waiting to be sent. Each Track method hands its
 * fields to AddData, which formats them as one escaped key=value line, gives it the next ID and
 * saves the whole list at once. The list is static: it is loaded from IsolatedStorageSettings on
 * first use, and every later change rewrites the stored string in full. A sender calls GetAllData
 * to read the records and the highest ID, sends them, then passes that ID to DelData. A single
 * lock covers every read and write of the list and of lastID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Text;

namespace Lantero.Mobile.WindowsPhone.WPLib
{
    /// <summary>
    /// Stores tracking records until they are sent. One record is one line of key=value pairs
    /// joined by "&amp;", starting with its type and time; values are escaped. Records are kept
    /// in the application settings so unsent ones survive a restart.
    /// </summary>
    public static class TrackHelper
    {
        /// <summary>
        /// Settings key under which the whole queue is stored as one "ID|record" string.
        /// </summary>
        private const string DataKey = "TrackData";

        /// <summary>
        /// Guards records and lastID, so a load, add or delete always runs together with its Save.
        /// </summary>
        private static object dataLock = new object();

        // ID and record, oldest first. Loaded from the settings on first use.
        private static List<KeyValuePair<int, string>> records;

        /// <summary>
        /// Highest ID handed out so far. After a load it is the ID of the last stored line. DelData
        /// does not lower it, so IDs keep rising while the app runs. If the stored queue is empty,
        /// a fresh load starts again from 0.
        /// </summary>
        private static int lastID;

        #region Track

        public static void TrackEvent(string category, string action, string label, int value, string sessionId, int cityId, int locatedCityId, Version clientVersion, string source)
        {
            AddData("event",
                "category", category,
                "action", action,
                "label", label,
                "value", value,
                "session", sessionId,
                "cityid", cityId,
                "lcityid", locatedCityId,
                "version", clientVersion,
                "source", source);
        }

        public static void TrackUrl(string url, string sessionId, int cityId, int locatedCityId, Version clientVersion, string source, string networkType, int elapse, string tag, string hostIP)
        {
            AddData("url",
                "url", url,
                "session", sessionId,
                "cityid", cityId,
                "lcityid", locatedCityId,
                "version", clientVersion,
                "source", source,
                "network", networkType,
                "elapse", elapse,
                "tag", tag,
                "hostip", hostIP);
        }

        public static void TrackWUrl(string wurl, string sessionId, int cityId, int locatedCityId, Version clientVersion, string source, string networkType, int elapse, string tag)
        {
            AddData("wurl",
                "wurl", wurl,
                "session", sessionId,
                "cityid", cityId,
                "lcityid", locatedCityId,
                "version", clientVersion,
                "source", source,
                "network", networkType,
                "elapse", elapse,
                "tag", tag);
        }

        public static void TrackUtm(string durl, string utm, string sessionId, int cityId, int locatedCityId, Version clientVersion, string source)
        {
            AddData("utm",
                "durl", durl,
                "utm", utm,
                "session", sessionId,
                "cityid", cityId,
                "lcityid", locatedCityId,
                "version", clientVersion,
                "source", source);
        }

        #endregion

        #region Store

        /// <summary>
        /// All stored records; id is the ID of the last of them, to be handed to DelData once
        /// they are sent.
        /// </summary>
        public static List<string> GetAllData(out int id)
        {
            lock (dataLock)
            {
                Load();
                List<string> result = new List<string>();
                foreach (KeyValuePair<int, string> record in records)
                {
                    result.Add(record.Value);
                }
                // With an empty queue the current lastID is returned. DelData with that value then
                // matches nothing, because records added later get higher IDs.
                id = records.Count > 0 ? records[records.Count - 1].Key : lastID;
                return result;
            }
        }

        public static int GetAllDataCount()
        {
            lock (dataLock)
            {
                Load();
                return records.Count;
            }
        }

        /// <summary>
        /// Deletes the records up to and including id; records stored after that stay.
        /// </summary>
        public static void DelData(int id)
        {
            lock (dataLock)
            {
                Load();
                // Deletes by ID, not by count. Example: the records have IDs 3, 4 and 5, and
                // GetAllData returned 5. Record 6 is added while the batch is being sent.
                // DelData(5) removes 3 to 5, and 6 stays for the next batch.
                records.RemoveAll(r => r.Key <= id);
                Save();
            }
        }

        private static void AddData(string type, params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("type=").Append(type);
            // The local time is written with invariant formatting and then escaped, so the space
            // becomes %20 and the value cannot break the &-separated line.
            sb.Append("&time=").Append(Uri.EscapeDataString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            // Reads the arguments as name, value pairs. A trailing name with no value is ignored.
            // Names are appended unescaped, so they must not contain '&', '=', '|' or line breaks.
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                object value = nameValuePairs[i + 1];
                sb.Append('&').Append(nameValuePairs[i]).Append('=');
                if (value != null)
                {
                    sb.Append(Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture)));
                }
            }

            // Formatting is done outside the lock, and only the ID assignment and the save are
            // serialized.
            lock (dataLock)
            {
                Load();
                // Load runs first so the new ID continues after the stored ones. Example: stored
                // IDs 7 and 8 give the new record ID 9.
                lastID++;
                records.Add(new KeyValuePair<int, string>(lastID, sb.ToString()));
                Save();
            }
        }

        // Stored form: one "ID|record" line per record. Escaped records contain neither '|' nor
        // line breaks.
        private static void Load()
        {
            // The list is loaded only once per process. After that the in-memory list is the
            // source of truth, and the setting is only ever overwritten.
            if (records != null)
            {
                return;
            }

            records = new List<KeyValuePair<int, string>>();
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains(DataKey))
            {
                string data = settings[DataKey] as string;
                if (!string.IsNullOrEmpty(data))
                {
                    foreach (string line in data.Split('\n'))
                    {
                        int index = line.IndexOf('|');
                        // Lines with no '|', or with '|' as their first character, are skipped.
                        if (index > 0)
                        {
                            // Because Save writes the records in ascending ID order, the last
                            // parsed line leaves lastID at the highest ID.
                            lastID = int.Parse(line.Substring(0, index), CultureInfo.InvariantCulture);
                            records.Add(new KeyValuePair<int, string>(lastID, line.Substring(index + 1)));
                        }
                    }
                }
            }
        }

        private static void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, string> record in records)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(record.Key.ToString(CultureInfo.InvariantCulture)).Append('|').Append(record.Value);
            }

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings[DataKey] = sb.ToString();
            // Writes the settings to isolated storage at once, so a record added just before the
            // app is killed is not lost.
            settings.Save();
        }

        #endregion
    }
}
