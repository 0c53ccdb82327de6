using System;
using System.IO;
using DraveVio;
using ForeignMigratorCore;

namespace DumpExample
{
    // Does the migration framework's part: asks the agent for its lists, then for the panel's dump.
    // Arguments: the dump folder, then the selection as an <accountslist> XML (none: all accounts).
    public static class Program
    {
        public static void Main(string[] args)
        {
            string selection = args.Length > 1 ? args[1] : null;
            MigratorConfig.DumpTempDir = Path.GetTempPath();
            PsaAgentQuickInfo agent = new PsaAgentQuickInfo();
            Console.WriteLine(agent.GetQuickInfoXml());
            Console.WriteLine(agent.GetShallowInfoXml());
            Console.WriteLine(agent.GetIPAddressesXml(selection));
            new DumpWriter(agent, new PsaBackupDump()).GetDump(new DumpDescription { m_RemoteNativeDumpDirectory = args[0] }, selection);
            foreach (string file in Directory.GetFiles(args[0]))
            {
                Console.WriteLine(String.Format("{0} ({1} bytes)", file, new FileInfo(file).Length));
            }
        }
    }
}
