// Stand-in for the SmartInspect logging library, which no package registry here serves. It holds
// only the members that src/ calls or names. Each entry becomes one text line (time, level,
// session, text) on every connection: file(filename=..., append=...) appends to that file and
// pipe(...) writes to standard output in place of the log viewer; other options are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gurock.SmartInspect
{
    /// <summary>
    /// Fatal and Control, which the library's Level also has, are missing here, so code that names
    /// either does not build against this stub.
    /// </summary>
    public enum Level
    {
        Debug,
        Verbose,
        Message,
        Warning,
        Error
    }

    public enum LogEntryType
    {
        Error
    }

    public enum ViewerId
    {
        Data,
        ValueList,
        Web
    }

    public class LogEntry
    {
    }

    public class Watch
    {
    }

    public class SmartInspect
    {
        private readonly object _lock = new object();
        private List<Action<string>> _writers = new List<Action<string>>();
        private string _connections;

        public SmartInspect(string appName)
        {
            AppName = appName;
            Level = Level.Debug;
        }

        public string AppName { get; set; }

        public bool Enabled { get; set; }

        public Level Level { get; set; }

        public string Connections
        {
            get { return _connections; }
            set
            {
                _connections = value;
                _writers = ParseConnections(value ?? "");
            }
        }

        /// <summary>
        /// Takes the connections line of a .sic file and enables logging.
        /// </summary>
        public void LoadConnections(string fileName)
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(0, eq).Trim().Equals("connections", StringComparison.OrdinalIgnoreCase))
                {
                    Connections = line.Substring(eq + 1).Trim();
                    Enabled = true;
                }
            }
        }

        public Session AddSession(string sessionName)
        {
            return new Session(this, sessionName);
        }

        internal void Write(Level level, string sessionName, string text)
        {
            if (!Enabled || level < Level)
            {
                return;
            }

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}", DateTime.Now, level, sessionName,
                ListViewerContext.EscapeLine(text, ""));
            lock (_lock)
            {
                foreach (Action<string> writer in _writers)
                {
                    writer(line);
                }
            }
        }

        /// <summary>
        /// Reads "protocol(key=value, key="value", ...)" entries, one writer each.
        /// </summary>
        private static List<Action<string>> ParseConnections(string connections)
        {
            var writers = new List<Action<string>>();
            int i = 0;
            int open;
            while ((open = connections.IndexOf('(', i)) >= 0)
            {
                string protocol = connections.Substring(i, open - i).Trim(' ', ',');
                var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var part = new StringBuilder();
                bool quoted = false;
                for (i = open + 1; i < connections.Length; i++)
                {
                    char c = connections[i];
                    if (c == '"')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && (c == ',' || c == ')'))
                    {
                        string[] pair = part.ToString().Split(new[] { '=' }, 2);
                        options[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : "";
                        part.Length = 0;
                        if (c == ')')
                        {
                            i++;
                            break;
                        }
                    }
                    else
                    {
                        part.Append(c);
                    }
                }
                writers.Add(CreateWriter(protocol, options));
            }
            return writers;
        }

        private static Action<string> CreateWriter(string protocol, Dictionary<string, string> options)
        {
            switch (protocol.ToLowerInvariant())
            {
                case "file":
                    string fileName;
                    string append;
                    if (!options.TryGetValue("filename", out fileName))
                    {
                        fileName = "log.sil";
                    }
                    if (!options.TryGetValue("append", out append) || !append.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        File.WriteAllText(fileName, "");
                    }
                    return line => File.AppendAllText(fileName, line + Environment.NewLine);
                case "pipe":
                    return line => Console.WriteLine(line);
                default:
                    throw new ArgumentException("Unknown protocol '" + protocol + "' in connections");
            }
        }
    }

    public static class SiAuto
    {
        /// <summary>
        /// The library's SiAuto.Si starts with a pipe connection to the local viewer, but this one
        /// starts with none, so entries go nowhere until Connections or LoadConnections sets one.
        /// </summary>
        public static readonly SmartInspect Si = new SmartInspect("Auto");

        public static readonly Session Main = Si.AddSession("Main");
    }

    public class Session
    {
        private readonly SmartInspect _parent;

        public Session(SmartInspect parent, string sessionName)
        {
            _parent = parent;
            Name = sessionName;
        }

        public string Name { get; set; }

        private void Log(Level level, string text)
        {
            _parent.Write(level, Name, text);
        }

        private void LogValue(Level level, string name, object value)
        {
            Log(level, name + " = " + Utils.ObjectAsString(value));
        }

        private static string MethodName(object instance, string methodName)
        {
            return instance.GetType().Name + "." + methodName;
        }

        public void LogDebug(string title)
        {
            Log(Level.Debug, title);
        }

        public void LogVerbose(string title)
        {
            Log(Level.Verbose, title);
        }

        public void LogMessage(string title)
        {
            Log(Level.Message, title);
        }

        public void LogMessage(string title, params object[] args)
        {
            Log(Level.Message, string.Format(title, args));
        }

        public void LogWarning(string title)
        {
            Log(Level.Warning, title);
        }

        public void LogError(string title)
        {
            Log(Level.Error, title);
        }

        public void LogException(Exception ex)
        {
            LogException(null, ex);
        }

        /// <summary>
        /// Only the exception's type name and message reach the log, while the library's entry also
        /// carries the stack trace.
        /// </summary>
        public void LogException(string title, Exception ex)
        {
            Log(Level.Error, (title == null ? "" : title + ": ") + ex.GetType().FullName + ": " + ex.Message);
        }

        /// <summary>
        /// lt and vi are ignored here, though the library uses them for the entry's type and its
        /// viewer; this stub only joins title and text into one line.
        /// </summary>
        public void LogCustomText(Level level, string title, string text, LogEntryType lt, ViewerId vi)
        {
            Log(level, title + ": " + text);
        }

        public void LogString(string name, string value)
        {
            LogValue(Level.Message, name, value);
        }

        public void LogInt(string name, int value)
        {
            LogValue(Level.Message, name, value);
        }

        public void LogBool(string name, bool value)
        {
            LogValue(Level.Message, name, value);
        }

        public void LogDateTime(Level level, string name, DateTime value)
        {
            LogValue(level, name, value);
        }

        public void LogCollection(string title, ICollection collection)
        {
            LogValue(Level.Message, title, collection);
        }

        public void EnterMethod(string methodName)
        {
            Log(Level.Message, "Enter: " + methodName);
        }

        public void EnterMethod(object instance, string methodName)
        {
            EnterMethod(Level.Message, instance, methodName);
        }

        public void EnterMethod(Level level, object instance, string methodName)
        {
            Log(level, "Enter: " + MethodName(instance, methodName));
        }

        public void LeaveMethod(string methodName)
        {
            Log(Level.Message, "Leave: " + methodName);
        }

        public void LeaveMethod(object instance, string methodName)
        {
            LeaveMethod(Level.Message, instance, methodName);
        }

        public void LeaveMethod(Level level, object instance, string methodName)
        {
            Log(level, "Leave: " + MethodName(instance, methodName));
        }
    }

    public class TextContext : ViewerContext
    {
        private readonly MemoryStream _data = new MemoryStream();

        public TextContext(ViewerId vi) : base(vi)
        {
        }

        public override Stream ViewerData
        {
            get { return _data; }
        }

        public void AppendText(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _data.Write(bytes, 0, bytes.Length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _data.Dispose();
            }
        }
    }

    public class ListViewerContext : TextContext
    {
        public ListViewerContext(ViewerId vi) : base(vi)
        {
        }

        /// <summary>
        /// Puts a backslash before each character of toEscape and turns line breaks into spaces.
        /// </summary>
        public static string EscapeLine(string line, string toEscape)
        {
            var sb = new StringBuilder();
            foreach (char c in line.Replace("\r\n", " "))
            {
                if (c == '\r' || c == '\n')
                {
                    sb.Append(' ');
                    continue;
                }
                if (toEscape.IndexOf(c) >= 0)
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
