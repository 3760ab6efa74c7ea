// Working replacement of the maker's library MqUtilsNET, written for this machine: only the members
// that the connector calls. The event log is standard error.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MqUtilsNET
{
    public enum Result
    {
        Succeeded = 0
    }

    /// <summary>
    /// Stands in for the Windows event log: one line per entry on standard error, only the entries
    /// at or under the current level. Errors are always written.
    /// </summary>
    public static class MqEventLog
    {
        public enum EventLogLevel
        {
            Warning = 1,
            Info = 2,
            Information = 3,
            Verbose = 4,
            Debug = 5
        }

        public static int CurrentLogLevel { get; private set; }

        public static void SetLogLevel(int level)
        {
            CurrentLogLevel = level;
        }

        public static void LogInformation(string text)
        {
            LogInformation(text, EventLogLevel.Information);
        }

        public static void LogInformation(string text, EventLogLevel level)
        {
            Write((int)level, level.ToString(), text);
        }

        public static void LogWarning(string text)
        {
            Write((int)EventLogLevel.Warning, "Warning", text);
        }

        public static void LogError(Exception ex)
        {
            Write(0, "Error", ex.ToString());
        }

        private static void Write(int level, string kind, string text)
        {
            if (level <= CurrentLogLevel)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + kind + ": " + (text ?? "").Replace("\r", "").Replace("\n", " | "));
            }
        }
    }

    /// <summary>
    /// Times each section between Start and Stop and logs it with its messages; Finish logs the total.
    /// </summary>
    public class Profiler
    {
        private bool _enabled;
        private Stopwatch _total = Stopwatch.StartNew();
        private Stopwatch _section = new Stopwatch();
        private string _name;
        private StringBuilder _messages = new StringBuilder();

        public Profiler(bool enabled)
        {
            this._enabled = enabled;
        }

        public void Start(string name)
        {
            this._name = name;
            this._messages.Clear();
            this._section.Restart();
        }

        public void Message(string text)
        {
            this._messages.AppendLine(text);
        }

        public void Stop()
        {
            this._section.Stop();
            if (this._enabled)
            {
                MqEventLog.LogInformation("Profiler " + this._name + ": " + this._section.ElapsedMilliseconds + " ms\n" + this._messages, MqEventLog.EventLogLevel.Debug);
            }
        }

        public void Finish()
        {
            if (this._enabled)
            {
                MqEventLog.LogInformation("Profiler total: " + this._total.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
            }
        }
    }

    public static class MqFileUtils
    {
        /// <summary>
        /// Keeps a copy of the file as file.bak beside it, replacing an older backup. The connector
        /// passes false for move: the file stays where it is.
        /// </summary>
        public static void Backup(string file, bool move)
        {
            File.Copy(file, file + ".bak", true);
        }

        public static void DeleteFiles(string folder, string pattern, SearchOption option)
        {
            foreach (string file in Directory.GetFiles(folder, pattern, option))
            {
                File.Delete(file);
            }
        }
    }

    public static class VNString
    {
        public static string SurroundQuote(string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>
        /// A SQL string literal: inner single quotes doubled, null gives ''.
        /// </summary>
        public static string SurroundSingleQuote(this string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        public static string BracketString(this string s)
        {
            return "[" + s + "]";
        }
    }

    public class VNProcess
    {
        /// <summary>
        /// Starts the program (its path may come in quotes); true when it started and, if waited for,
        /// exited with 0. The connector waits with no time limit (0).
        /// </summary>
        public bool RunCommand(string command, string arguments, bool wait, bool showWindow, int timeout)
        {
            ProcessStartInfo info = new ProcessStartInfo(command.Trim('"'), arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = !showWindow;
            using (Process process = Process.Start(info))
            {
                if (wait)
                    process.WaitForExit();
                return !wait || process.ExitCode == 0;
            }
        }
    }

    public static class CSV
    {
        public static void DataTableToCSVFile(DataTable table, string file, bool header)
        {
            using (StreamWriter writer = new StreamWriter(file, false, Encoding.UTF8))
            {
                List<string> fields = new List<string>();
                if (header)
                {
                    foreach (DataColumn column in table.Columns)
                        fields.Add(Field(column.ColumnName));
                    writer.WriteLine(string.Join(",", fields));
                }
                foreach (DataRow row in table.Rows)
                {
                    fields.Clear();
                    foreach (object value in row.ItemArray)
                        fields.Add(Field(value.ToString()));
                    writer.WriteLine(string.Join(",", fields));
                }
            }
        }

        private static string Field(string value)
        {
            if (value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Reads a file written by DataTableToCSVFile into a table of text columns inside a DataSet.
        /// </summary>
        public static DataTable CSVFileToDataSet(string file, bool header)
        {
            DataTable table = new DataSet().Tables.Add("Table");
            string text = File.ReadAllText(file);
            if (text.Length > 0 && !text.EndsWith("\n"))
                text += "\n";
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            bool first = true;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                        field.Append(text[++i]);
                    else if (c == '"')
                        quoted = false;
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                {
                    fields.Add(field.ToString().TrimEnd('\r'));
                    field.Clear();
                    while (table.Columns.Count < fields.Count)
                        table.Columns.Add(header && first ? fields[table.Columns.Count] : "Column" + (table.Columns.Count + 1));
                    if (!(header && first))
                        table.Rows.Add(fields.ToArray());
                    fields.Clear();
                    first = false;
                }
                else
                    field.Append(c);
            }
            return table;
        }
    }

    public static class XML
    {
        /// <summary>
        /// Reads DataSet XML (with its schema, when written with it); a missing file throws.
        /// </summary>
        public static DataSet XMLADOFileToDataSet(string file)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(file);
            return ds;
        }
    }

    public static class Crypto
    {
        /// <summary>
        /// AES with a key hashed from the given key string; the Base64 result holds the IV, then the
        /// cipher text.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
