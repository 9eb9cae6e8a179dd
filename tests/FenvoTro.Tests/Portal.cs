/*
 * Runs the FenvoTro service inside the test process and gives tests handles on it. The constructor
 * writes an INI from the sample plus overrides, wipes the database, logs and static Hashtables,
 * and calls OnStart. Dispose calls OnStop. Static helpers read and write the service's static
 * fields and call its static methods by reflection, run curl from the ftclient namespace, add
 * users to the SQLite database, read the log file, and send admin commands. Every helper that
 * reads service state expects a Portal to be running.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FenvoTro.Tests
{
    /// <summary>
    /// Disables parallel runs because every test shares static fields, files and port 80.
    /// </summary>
    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection
    {
    }

    // The service as mono-service runs it: OnStart and OnStop, with the INI beside FenvoTro.exe.
    // The client is the stand-in LAN host (stubs/lan up): 10.77.0.2 in the namespace ftclient.
    public class Portal : global::FenvoTro.FenvoTro
    {
        public const string ClientIP = "10.77.0.2";
        public const string PortalIP = "10.77.0.1";
        /// <summary>
        /// Dir is the folder holding the FenvoTro assembly. The INI, database, Logs and Portal
        /// folders are used from there.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(global::FenvoTro.FenvoTro).Assembly.Location);
        private static readonly Type T = typeof(global::FenvoTro.FenvoTro);
        /// <summary>
        /// Includes no Instance flag, so Get, Set and Call reach only static members, public or
        /// private.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Makes Dispose call OnStop only for a started service, and only once.
        /// </summary>
        private bool Running;

        static Portal()
        {
            EmbeddedAssembly.Load("FenvoTro.System.Data.SQLite.dll", "System.Data.SQLite.dll");
            // Any assembly the runtime cannot find is requested from EmbeddedAssembly.Get.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => EmbeddedAssembly.Get(args.Name);
        }

        // Writes FenvoTro.ini (the sample's keys, with "Key=Value" overrides), then starts the service
        public Portal(params string[] Settings)
        {
            // Climbs five levels from the output folder to the sample INI and turns RootDir into
            // an absolute path under Dir.
            string Ini = File.ReadAllText(Path.Combine(Dir, "../../../../../src/FenvoTro/FenvoTro.ini")).Replace("RootDir=Portal/", "RootDir=" + Dir + "/Portal/");
            foreach (string Setting in Settings)
                Ini = Regex.Replace(Ini, "^" + Setting.Split('=')[0] + "=.*?\r$", Setting + "\r", RegexOptions.Multiline);
            File.WriteAllText(Path.Combine(Dir, "FenvoTro.ini"), Ini);
            // Deletes the database and logs so each test starts fresh. File.Delete ignores a
            // missing file.
            File.Delete(Path.Combine(Dir, "FenvoTro.db"));
            if (Directory.Exists(Path.Combine(Dir, "Logs")))
                Directory.Delete(Path.Combine(Dir, "Logs"), true);
            // Static fields outlive a service instance within one test process, so every static
            // Hashtable is emptied. A null Hashtable field would throw here.
            foreach (FieldInfo Field in T.GetFields(Any))
                if (Field.FieldType == typeof(Hashtable))
                    ((Hashtable)Field.GetValue(null)).Clear();
            OnStart(new string[0]);
            Running = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (Running)
                OnStop();
            Running = false;
            base.Dispose(disposing);
        }

        public static object Get(string Name)
        {
            // GetField returns null for an unknown name, so a misspelled Name throws
            // NullReferenceException.
            return T.GetField(Name, Any).GetValue(null);
        }

        public static void Set(string Name, object Value)
        {
            T.GetField(Name, Any).SetValue(null, Value);
        }

        public static object Call(string Name, params object[] Args)
        {
            // GetMethod throws AmbiguousMatchException if Name is overloaded.
            return T.GetMethod(Name, Any).Invoke(null, Args);
        }

        public static DataRow ClientRow()
        {
            DataRow[] Rows = ((DataTable)Get("ARPTable")).Select("ipaddress='" + ClientIP + "'");
            // Returns null unless exactly one row has the client's IP.
            return Rows.Length == 1 ? Rows[0] : null;
        }

        public static string Log()
        {
            // The sharing flags let the log be read while the service writes it and while a
            // rollover deletes it.
            using (var Stream = new FileStream((string)Get("LogFile"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(Stream).ReadToEnd();
        }

        public static bool WaitFor(Func<bool> Condition, int Seconds = 15)
        {
            // Checks every 200 ms until the deadline, about 75 times for 15 s, then once more
            // after it.
            for (var Until = DateTime.Now.AddSeconds(Seconds); DateTime.Now < Until; Thread.Sleep(200))
                if (Condition())
                    return true;
            return Condition();
        }

        public static string Run(string File, string Arguments)
        {
            var Info = new ProcessStartInfo(File, Arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var Proc = Process.Start(Info))
            {
                // Standard output is read fully before standard error, and the two are returned
                // joined.
                string Output = Proc.StandardOutput.ReadToEnd() + Proc.StandardError.ReadToEnd();
                Proc.WaitForExit();
                return Output;
            }
        }

        // curl from the client host
        public static string Client(string Arguments)
        {
            // -s hides progress, -i includes response headers, and -m 10 caps each request at 10
            // seconds. The command runs in the ftclient namespace.
            return Run("ip", "netns exec ftclient curl -s -i -m 10 " + Arguments);
        }

        // The client talks to the portal once and the timer's ARP watch enters it
        public static void WaitClient()
        {
            Client("http://" + PortalIP + "/");
            // Fails the test if the client's row does not appear within 15 s.
            Assert.True(WaitFor(() => ClientRow() != null), "client entered from the ARP table");
        }

        public static void AddUser(string UserName, string Password, int Duration)
        {
            using (var Conn = new SQLiteConnection((string)Get("Conn_Str")))
            using (var Cmd = Conn.CreateCommand())
            {
                Conn.Open();
                Cmd.CommandText = "Insert into [Users] ([UserName], [Password], [Duration]) Values (@UserName, @Password, @Duration)";
                Cmd.Parameters.AddWithValue("@UserName", UserName);
                // The password is stored as Simple3Des text under the key string FenvoTro.
                Cmd.Parameters.AddWithValue("@Password", new Simple3Des("FenvoTro").EncryptData(Password));
                Cmd.Parameters.AddWithValue("@Duration", Duration);
                Cmd.ExecuteNonQuery();
            }
        }

        public static string Login(string UserName, string Password, string Extra = "")
        {
            // Extra goes first. The fields are not URL-encoded, and a value with spaces splits
            // into separate arguments.
            return Client(Extra + " -d Username=" + UserName + " -d Password=" + Password + " -d Host=www.example.test http://" + PortalIP + "/tslogin");
        }

        // A localhost admin command: two CRLF-separated lines to port 80
        public static void Admin(string Command, string Argument)
        {
            using (var Conn = new TcpClient("127.0.0.1", 80))
            {
                // The argument has no trailing CRLF. The one-second sleep keeps the connection
                // open while the service reads the command.
                byte[] Data = Encoding.ASCII.GetBytes(Command + "\r\n" + Argument);
                Conn.GetStream().Write(Data, 0, Data.Length);
                Thread.Sleep(1000);
            }
        }
    }
}
