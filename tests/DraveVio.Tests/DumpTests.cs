/*
 * Runs DumpWriter with PsaAgentQuickInfo and PsaBackupDump against the panel, then reads back the
 * dump.xml entry of the zip the run leaves in the dump folder. The selection XML decides which
 * clients and domains are dumped and whether the server and only-hosting flags are set. A null
 * selection dumps every account. A null description, or a folder that does not exist, must throw.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using ForeignMigratorCore;
using Xunit;

namespace DraveVio.Tests
{
    public class DumpTests
    {
        /// <summary>
        /// Dumps into dir, then opens the zip named Msc.psabackupDumpFilename in that same folder
        /// and returns the whole text of dump.xml. The tests compare with EndsWith, so any XML
        /// declaration at the start does not matter.
        /// </summary>
        private static string Dump(string dir, string selection)
        {
            new DumpWriter(new PsaAgentQuickInfo(), new PsaBackupDump()).GetDump(new DumpDescription { m_RemoteNativeDumpDirectory = dir }, selection);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(dir, Msc.psabackupDumpFilename)))
            using (StreamReader reader = new StreamReader(zip.GetEntry("dump.xml").Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void DumpsTheSelection()
        {
            // filter='only-phosting' must come out as only-hosting="true", and <server/> as
            // server="true". Names, including the non-ASCII bücher.example, are passed through
            // exactly as written.
            Assert.EndsWith("<dump server=\"true\" only-hosting=\"true\"><client name=\"alice\" /><domain name=\"bücher.example\" /></dump>",
                Dump(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()),
                    "<accountslist filter='only-phosting'><server/><account name='alice'/><domain name='bücher.example'/></accountslist>"));
        }

        [Fact]
        public void DumpsEveryAccountAndDomainWithoutASelectionOverAnEarlierDump()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The first dump holds only bob. The second dump, with no selection, goes to the same
            // folder, and it must list every client and domain, so the earlier dump there neither
            // limits nor blocks it.
            Dump(dir, "<accountslist><account name='bob'/></accountslist>");
            Assert.EndsWith("<dump server=\"false\" only-hosting=\"false\"><client name=\"alice\" /><client name=\"bob\" />"
                + "<domain name=\"alice.example\" /><domain name=\"bücher.example\" /><domain name=\"bob.example\" /></dump>", Dump(dir, null));
        }

        [Fact]
        public void DumpErrorsAreRefused()
        {
            Assert.Throws<ArgumentNullException>(() => new DumpWriter(new PsaAgentQuickInfo(), new PsaBackupDump()).GetDump(null, null));
            // The trailing slash makes this a folder path. No such folder exists, so both
            // DumpSelected and PostProcessDump must report the failure as a MigratorException.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Assert.Throws<MigratorException>(() => new PsaBackupDump().DumpSelected(missing, new ArrayList(), new ArrayList(), new BackupSettings()));
            Assert.Throws<MigratorException>(() => new PsaBackupDump().PostProcessDump(missing));
        }
    }
}
