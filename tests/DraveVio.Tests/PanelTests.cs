/*
 * Checks the agent against a live panel: its configuration under the HKLM registry key and its
 * sample database, where alice owns alice.example and bob owns bücher.example and bob.example. The
 * tests cover quickinfo, shallow info, IP maps, selection parsing, id lookups and version
 * detection. WithConfigValue changes or removes one registry value only for the length of an
 * action, and the assembly attribute keeps tests from running in parallel so that no test reads a
 * value another test has changed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using ForeignMigratorCore;
using Microsoft.Win32;
using Xunit;

// the tests below change the panel's registry values
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveVio.Tests
{
    // Runs on the panel that stubs/Zalnotor/start.sh lays out, with its sample database.
    public class PanelTests
    {
        /// <summary>
        /// Selects all of alice plus both of bob's domains, without selecting bob himself.
        /// </summary>
        private const string Selection = "<accountslist><account name='alice'/><domain name='bob.example'/><domain name='bücher.example'/></accountslist>";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with DumpTempDir set to
        /// the system temp folder.
        /// </summary>
        public PanelTests()
        {
            MigratorConfig.DumpTempDir = Path.GetTempPath();
        }

        private static void WithConfigValue(string name, string value, Action action)
        {
            // The key is opened writable, because SetValue and DeleteValue need write access.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config", true))
            {
                object old = key.GetValue(name);
                // A null value means the value is removed, which lets a test simulate a panel that
                // lacks this setting.
                if (value == null)
                {
                    key.DeleteValue(name);
                }
                else
                {
                    key.SetValue(name, value);
                }
                try
                {
                    action();
                }
                finally
                {
                    key.SetValue(name, old);
                }
            }
        }

        private static string Ips(string map)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(map);
            return String.Join("; ", new[] { "shared", "exclusive" }.Select(kind => kind + ": "
                + String.Join(" ", doc.SelectNodes("/map/" + kind + "/ip/source").Cast<XmlNode>().Select(n => n.InnerText).OrderBy(ip => ip))));
        }

        [Fact]
        public void QuickInfoListsEachAccountWithItsDomains()
        {
            // bob's domains must come out as bücher.example before bob.example, which is not
            // alphabetical, so this pins the order in which the database returns them.
            Assert.EndsWith("<accountslist><account name=\"alice\" contact=\"Alice Smith\"><domain name=\"alice.example\" /></account>"
                + "<account name=\"bob\" contact=\"Bob Jones\"><domain name=\"bücher.example\" /><domain name=\"bob.example\" /></account></accountslist>",
                new PsaAgentQuickInfo().GetQuickInfoXml());
        }

        [Fact]
        public void ShallowInfoListsTheMigrationObjects()
        {
            // dump-version must match the PRODUCT_VERSION that DetectsThePanelAndItsVersions reads
            // back as 11.5.30.
            Assert.EndsWith("<migration-objects-list agent-name=\"ZalnotorX\" dump-version=\"11.5.30\"><admin><clients>"
                + "<client name=\"alice\" contact=\"Alice Smith\"><domains><domain name=\"alice.example\" /></domains></client>"
                + "<client name=\"bob\" contact=\"Bob Jones\"><domains><domain name=\"bücher.example\" /><domain name=\"bob.example\" /></domains></client>"
                + "</clients></admin></migration-objects-list>",
                new PsaAgentQuickInfo().GetShallowInfoXml());
        }

        [Fact]
        public void IPMapOfAllAccounts()
        {
            Assert.Equal("shared: 192.0.2.1 192.0.2.2; exclusive: 192.0.2.10 192.0.2.11", Ips(new PsaAgentQuickInfo().GetIPAddressesXml(null)));
        }

        [Fact]
        public void IPMapOfASelectionTakesPoolsDomainIPsAndDnsRecords()
        {
            // This selection reaches every address the whole panel has, so it gives the same map
            // as a null selection.
            Assert.Equal("shared: 192.0.2.1 192.0.2.2; exclusive: 192.0.2.10 192.0.2.11", Ips(new PsaAgentQuickInfo().GetIPAddressesXml(Selection)));
            WithConfigValue("PRODUCT_VERSION", "10.0",
                () => Assert.Equal("shared: 192.0.2.1 192.0.2.2; exclusive: 192.0.2.10", Ips(new PsaAgentQuickInfo().GetIPAddressesXml(Selection))));
        }

        [Fact]
        public void ParsesTheSelectionAndKeepsWhatWasReadOfMalformedXml()
        {
            PsaAgentQuickInfo agent = new PsaAgentQuickInfo();
            ArrayList clients, domains;
            BackupSettings settings;
            // The filter attribute sets OnlyHosting and the <server/> element sets DumpServerInfo.
            // Accounts and domains go to separate lists.
            agent.parseClientsAndDomains("<accountslist filter='only-phosting'><server/><account name='alice'/><domain name='bob.example'/></accountslist>",
                out clients, out domains, out settings);
            Assert.Equal(new object[] { "alice" }, clients.ToArray());
            Assert.Equal(new object[] { "bob.example" }, domains.ToArray());
            Assert.True(settings.OnlyHosting);
            Assert.True(settings.DumpServerInfo);

            // The XML is cut off after an unclosed domain element. This must not throw: the names
            // read before the break are kept, and both flags stay false.
            agent.parseClientsAndDomains("<accountslist><account name='bob'/><domain name='alice.example'>", out clients, out domains, out settings);
            Assert.Equal(new object[] { "bob" }, clients.ToArray());
            Assert.Equal(new object[] { "alice.example" }, domains.ToArray());
            Assert.False(settings.OnlyHosting || settings.DumpServerInfo);
        }

        [Fact]
        public void LooksUpIdsAndOwners()
        {
            PsaAgentQuickInfo agent = new PsaAgentQuickInfo();
            // Client bob and domain bücher.example both have id 2, so client ids and domain ids
            // are numbered separately.
            Assert.Equal("2", agent.ClientToId("bob"));
            Assert.Equal("2", agent.DomainToId("bücher.example"));
            Assert.Equal("bob", agent.GetClientOfDomain("bob.example"));
            // A null domain name must throw ArgumentNullException rather than returning a missing
            // id.
            Assert.Throws<ArgumentNullException>(() => agent.DomainToId(null));
        }

        [Fact]
        public void DetectsThePanelAndItsVersions()
        {
            Assert.True(PsaUtils.InitBackup());
            Assert.Equal(new Version(11, 5, 30), PsaUtils.getPSAVersion());
            // Besides the full panel version 11.5.30, the test pins the backup version, 11.5.
            Assert.Equal(new Version(11, 5), PsaUtils.getPSABUVersion());
            // Without PRODUCT_ROOT_D the panel counts as not installed: InitBackup returns false,
            // both versions are null, and PreProcessDump throws a MigratorException.
            WithConfigValue("PRODUCT_ROOT_D", null, () =>
            {
                Assert.False(PsaUtils.InitBackup());
                Assert.Null(PsaUtils.getPSAVersion());
                Assert.Null(PsaUtils.getPSABUVersion());
                Assert.Throws<MigratorException>(() => new PsaBackupDump().PreProcessDump(Path.GetTempPath()));
            });
        }
    }
}
