// Stand-in for the Windows event log, compiled only when not building on Windows, where Mono
// lacks System.Diagnostics.Eventing.Reader. It holds just the members Shutdowns.ReadUnexpected
// calls. A log named "System" is read from System.log in the folder that the environment variable
// EVENTLOG_DIR names (no variable or no file: an empty log), one event a line:
//     yyyy-MM-ddTHH:mm:ss,<provider>,<event id>     (local time)
// and only the events that the query selects come back: its (Provider, EventID) pairs and its
// timediff(@SystemTime) <= N bound in milliseconds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    internal enum PathType
    {
        LogName = 1,
    }

    internal class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    internal sealed class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public string Path { get; private set; }
        public string Query { get; private set; }
    }

    internal sealed class EventRecord : IDisposable
    {
        public DateTime? TimeCreated { get; set; }

        public void Dispose() { }
    }

    internal sealed class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> records = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery query)
        {
            string dir = Environment.GetEnvironmentVariable("EVENTLOG_DIR");
            string file = string.IsNullOrEmpty(dir) ? null : System.IO.Path.Combine(dir, query.Path + ".log");
            if (file == null || !File.Exists(file)) return;

            var pairs = new List<string>();
            foreach (Match m in Regex.Matches(query.Query, @"Provider\[@Name='([^']*)'\] and EventID=(\d+)"))
                pairs.Add(m.Groups[1].Value + "," + m.Groups[2].Value);
            Match bound = Regex.Match(query.Query, @"timediff\(@SystemTime\) <= (\d+)");
            DateTime now = DateTime.Now;

            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (IOException e) { throw new EventLogException(e.Message); }
            foreach (string line in lines)
            {
                string[] p = line.Split(',');
                DateTime t;
                if (p.Length < 3 || !DateTime.TryParseExact(p[0].Trim(), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) continue;
                if (!pairs.Contains(p[1].Trim() + "," + p[2].Trim())) continue;
                if (bound.Success && (now - t).TotalMilliseconds > double.Parse(bound.Groups[1].Value, CultureInfo.InvariantCulture)) continue;
                records.Enqueue(new EventRecord { TimeCreated = t });
            }
        }

        /// <summary>
        /// The next matching event, or null when there are no more.
        /// </summary>
        public EventRecord ReadEvent()
        {
            return records.Count == 0 ? null : records.Dequeue();
        }

        public void Dispose() { }
    }
}
