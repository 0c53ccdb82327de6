// Stand-in for the migration framework (ForeignMigratorCore.dll) that loads the agent:
// only the members the agent calls.
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;

namespace ForeignMigratorCore.Logger
{
    public static class Logger
    {
        public static void Debug(string message) { Write("DEBUG", message); }
        public static void Info(string message) { Write("INFO", message); }
        public static void Warning(string message) { Write("WARNING", message); }
        public static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine(String.Format("{0} {1}", level, message));
        }
    }
}

namespace ForeignMigratorCore
{
    public class MigratorException : Exception
    {
        public MigratorException(string message, Exception inner) : base(message, inner) { }
    }

    public static class MigratorConfig
    {
        public static string DumpTempDir;
    }

    public static class FileUtils
    {
        // the agent always asks for the parents too
        public static void CreateDirectory(string path, bool createParents)
        {
            Directory.CreateDirectory(path);
        }
    }

    public class DumpDescription
    {
        public string m_RemoteNativeDumpDirectory;
    }
}

namespace psabackupcommon
{
    public class CapabilityInfo
    {
        private readonly List<string[]> m_items = new List<string[]>();

        public void AddResource(string name, string value) { m_items.Add(new[] { "resource", name, value }); }
        public void AddComponent(string name, string value) { AddComponent(name, value, false); }
        public void AddComponent(string name, string value, bool required) { m_items.Add(new[] { "component", name, value, required.ToString() }); }
        public void AddMisc(string name, string value) { m_items.Add(new[] { "misc", name, value }); }

        public void AddDatabaseServer(string type, string host, string port, bool isLocalhost, string version)
        {
            m_items.Add(new[] { "database-server", type, host, port, isLocalhost.ToString(), version });
        }
    }
}

namespace Legacy.Kernel
{
    public static class WinAPI
    {
        public static long GetFreeDiskSpace(string path)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }
    }

    public static class ConnectionParameters
    {
        public static bool IsLocalhost(string host)
        {
            IPAddress address;
            return String.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || String.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
        }
    }

    public static class SqlUtils
    {
        public static bool IsLocalhostMSSQL(string host)
        {
            string name = host.Split('\\', ',')[0].Trim();
            return name == "." || String.Equals(name, "(local)", StringComparison.OrdinalIgnoreCase) || ConnectionParameters.IsLocalhost(name);
        }
    }
}
