/*
 * Loads a snapshot of clients, domains, IP addresses and per-domain resource usage from a
 * database, then answers name-to-id lookups and builds XML lists from those in-memory maps. The
 * constructor fills every map in a fixed order, and all later calls read those maps without
 * querying again. The exceptions are GetShallowInfoXml, which reloads the name maps, and the IP
 * filter, which may query DNS records. GetIPAddressesXml parses a selection XML into client and
 * domain names and follows name to id, id to IP ids, and IP id to address text, split into shared
 * and exclusive. DatabaseProxy and RecordsetProxy reach the accessor type supplied by a subclass
 * through reflection, calling its query, next, providerName and int indexer by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Xml;
using psabackupcommon;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Legacy.Kernel;

namespace DraveVio
{
	public abstract class AgentQuickInfo: IAgentQuickInfo
	{
		/// <summary>
		/// Created first in the constructor and used by every query in this class, including later
		/// calls after construction.
		/// </summary>
		private DatabaseProxy m_db;
		/// <summary>
		/// Holds the accountslist XML built by initClientAndDomainIds; stays null if that method
		/// failed before the text was taken from the builder.
		/// </summary>
		private String m_quickInfo;
		/// <summary>
		/// Every client row gets an entry here, even one with an empty list, keyed by client id and
		/// listing the component ids found under that client's pool_id.
		/// </summary>
		private Dictionary<String /*client pool id*/, List<String> /*of IP ids*/> m_clientPoolIPIds;
		/// <summary>
		/// Only domains with at least one IP row get a key, so a missing key is how buildIPMapXml
		/// spots domains that need the DNS fallback.
		/// </summary>
		private Dictionary<String /*dom id*/, List<String> /*of IP ids*/> m_domainIPIds;

		/// <summary>
		/// IP id to address text for rows whose type is "shared"; m_exclusiveIPIds holds the
		/// "exclusive" ones, and rows of any other type land in neither map.
		/// </summary>
		private Dictionary<String, String> m_sharedIPIds;
		private Dictionary<String, String> m_exclusiveIPIds;
		/// <summary>
		/// Keyed by client login with the id as value, so going from id back to login needs the
		/// linear scan in getKeyByValue.
		/// </summary>
		private Dictionary<String, String> m_clientIds;
		/// <summary>
		/// Keyed by the domain's displayName column, which is also the name written to the XML and
		/// expected back in selections.
		/// </summary>
		protected Dictionary<String, String> m_domainIds;
		/// <summary>
		/// displayName to the domain's name column, used to build the DNS host in
		/// getSqlQueryToGetDomainIpFromDns.
		/// </summary>
		protected Dictionary<String, String> m_domainAscNames;
		/// <summary>
		/// displayName to the owning client's id.
		/// </summary>
		private Dictionary<String, String> m_domainsClientIds;
		/// <summary>
		/// Keyed by domain id as read from the recordset, not by display name.
		/// </summary>
		private Dictionary<String, CapabilityInfo> m_domainsResourceUsage;
		private CapabilityInfo m_serverResourceUsage;

		/// <summary>
		/// Called from the base constructor, so it runs before a derived constructor body and must
		/// not rely on state that body sets. The type must have a public parameterless constructor
		/// and implement IDisposable.
		/// </summary>
		protected abstract Type getDatabaseAccessorType();

		/// <summary>
		/// m_db must exist before the init calls because each of them queries through it. Only
		/// initClientAndDomainIds catches its own errors, and only after getResourceUsage has run,
		/// so failures in resource usage or the IP loaders escape the constructor.
		/// </summary>
		public AgentQuickInfo()
		{
			Logger.Debug("AgentQuickInfo::AgentQuickInfo");
			m_db = new DatabaseProxy( getDatabaseAccessorType() );
			initClientAndDomainIds();
			initIPIds();
			initDomainIPIds();
			initClientPoolIPIds();
		}

		/// <summary>
		/// Runs one Repository query per client, using the client's pool_id as rep_id. Adding the
		/// same client id twice would throw ArgumentException.
		/// </summary>
		private void initClientPoolIPIds()
		{
			m_clientPoolIPIds = new Dictionary<string, List<string>>();
			using (var clientsRs = m_db.query("SELECT id, pool_id FROM clients"))
			{
				while (clientsRs.next())
				{
					String clientId = clientsRs[0];
					String poolClientId = clientsRs[1];
					List<String> poolList = new List<string>();
					// The pool id goes into the SQL text unquoted, so it is matched as a number.
					using (var poolRs =
					       m_db.query("SELECT r.component_id FROM Repository r WHERE r.rep_id=" + poolClientId))
					{
						while (poolRs.next())
						{
							String ipId = poolRs[0];
							poolList.Add(ipId);
						}
					}
					m_clientPoolIPIds.Add(clientId, poolList);
				}
			}
		}

		/// <summary>
		/// Picks the source tables by PSA version. For example, version 10.1 reads both hosting and
		/// forwarding into the same map, so a domain present in both gets both IP ids. Version 10.2
		/// and later read only web-type DomainServices rows joined to their IP collections.
		/// </summary>
		private void initDomainIPIds()
		{
			m_domainIPIds = new Dictionary<string, List<string>>();
			if (PsaUtils.getPSAVersion() < new Version("10.2"))
			{
				fillDomainIPIdsFromSqlSelect("SELECT dom_id, ip_address_id FROM hosting");
				fillDomainIPIdsFromSqlSelect("SELECT dom_id, ip_address_id FROM forwarding");
			}
			else
			{
				fillDomainIPIdsFromSqlSelect(
					"SELECT `DomainServices`.`dom_id`, `IpAddressesCollections`.`ipAddressId` FROM `DomainServices`, `IpAddressesCollections` WHERE `DomainServices`.`ipCollectionId` = `IpAddressesCollections`.`ipCollectionId` AND `DomainServices`.`type` = 'web'");
			}
		}

		/// <summary>
		/// Groups rows by the domain id in column 0 and appends column 1; repeated IP ids for one
		/// domain are kept as separate entries.
		/// </summary>
		private void fillDomainIPIdsFromSqlSelect(String query)
		{
			using (var rs = m_db.query(query))
			{
				while (rs.next())
				{
					String domainId = rs[0];
					if (false == m_domainIPIds.ContainsKey(domainId))
						m_domainIPIds[domainId] = new List<string>();
					m_domainIPIds[domainId].Add(rs[1]);
				}
			}
		}

		/// <summary>
		/// Splits every ip_addresses row into one of two maps by its type column. A duplicate id
		/// within the same type makes Add throw.
		/// </summary>
		private void initIPIds()
		{
			m_sharedIPIds = new Dictionary<String, String>();
			m_exclusiveIPIds = new Dictionary<String, String>();
			using (var ipRs = m_db.query("SELECT id, ip_address, type FROM ip_addresses"))
			{
				while (ipRs.next())
				{
					String ipId = ipRs[0];
					String ipString = ipRs[1];
					String ipClassType = ipRs[2];
					switch (ipClassType)
					{
						case "shared":
							m_sharedIPIds.Add(ipId, ipString);
							break;
						case "exclusive":
							m_exclusiveIPIds.Add(ipId, ipString);
							break;
						default:
							// Unknown types are logged and skipped, so those IP ids later count as
							// found in neither map.
							Logger.Error(String.Format("AgentQuickInfo::initIPIds. ip_id ({0}) has ip_type ({1})", ipId, ipClassType));
							break;
					}
				}
			}
		}

		/// <summary>
		/// getResourceUsage runs before the try, so its exceptions propagate. The client and domain
		/// maps are filled in the same loop that writes the XML, so on an error they stay partly
		/// filled and m_quickInfo keeps its earlier value.
		/// </summary>
		private void initClientAndDomainIds()
		{
			getResourceUsage();

			m_clientIds = new Dictionary<String, String>();
			m_domainIds = new Dictionary<String, String>();
			m_domainAscNames = new Dictionary<string, string>();
		    m_domainsClientIds = new Dictionary<string, string>();
			try
			{
				StringBuilder sb = new StringBuilder();

				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Encoding = Encoding.UTF8;

				using (var xml = XmlWriter.Create(sb, settings))
				{
					xml.WriteStartElement("accountslist");
					using (var clientRs = m_db.query("SELECT id, pname, login FROM clients"))
					{
						while (clientRs.next())
						{
							String clientId = clientRs[0];
							String contactName = clientRs[1];
							String clientName = clientRs[2];

							// A duplicate login throws here; the catch below then ends the whole
							// load, so later clients and domains are missing from the maps.
							m_clientIds.Add(clientName, clientId);

							xml.WriteStartElement("account");
							xml.WriteAttributeString("name", clientName);
							xml.WriteAttributeString("contact", contactName);

							// One domain query per client, with the client id placed unquoted in
							// the SQL.
							using (var domainRs = m_db.query("SELECT id, name, displayName FROM domains WHERE cl_id=" + clientId))
							{
								while (domainRs.next())
								{
									String domainId = domainRs[0];
									String domainAscName = domainRs[1];
									String domainName = domainRs[2];

									// All three domain maps use displayName as key, so two domains
									// sharing a display name throw on the second one.
									m_domainIds.Add(domainName, domainId);
									m_domainAscNames.Add(domainName, domainAscName);
									m_domainsClientIds.Add(domainName, clientId);

									xml.WriteStartElement("domain");
									xml.WriteAttributeString("name", domainName);
									xml.WriteEndElement(); //domain
								}
							}
							xml.WriteEndElement(); //account
						}
					}
					xml.WriteEndElement(); //accountslist
				}

				// Read only after the using block has disposed the writer, which flushes the
				// closing tags into the builder; reading it earlier could yield truncated XML.
				m_quickInfo = sb.ToString();
			}
			catch (Exception e)
			{
				Logger.Error(String.Format("AgentQuickInfo::initClientAndDomainIds Exception processed ({0})", e.ToString()));
			}// rethrowing forbidden - on exception on server the dialog will be empty
		}

		/// <summary>
		/// Lists every known address with an empty destination, shared first and then exclusive, in
		/// dictionary enumeration order and with no filtering by selection.
		/// </summary>
		private String buildIPMapXml()
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.UTF8;

			using (XmlWriter xml = XmlWriter.Create(sb, settings))
			{
				xml.WriteStartElement("map");

				xml.WriteStartElement("shared");
				foreach (var ip in m_sharedIPIds)
				{
					xml.WriteStartElement("ip");
					xml.WriteElementString("source", ip.Value);
					xml.WriteElementString("destination", "");
					xml.WriteEndElement(); //ip
				}
				xml.WriteEndElement(); // shared

				xml.WriteStartElement("exclusive");

				foreach (var ip in m_exclusiveIPIds)
				{
					xml.WriteStartElement("ip");
					xml.WriteElementString("source", ip.Value);
					xml.WriteElementString("destination", "");

					xml.WriteEndElement(); //ip
				}
				xml.WriteEndElement(); // exclusive
				xml.WriteEndElement(); // map
			}
			return sb.ToString();
		}

		/// <summary>
		/// Builds the same map shape as the overload above, limited to the given names. It works in
		/// three passes: domain IPs, then client pool IPs, then DNS A records for domains that had
		/// no IP link. Addresses are deduplicated by text, not by id, across all passes.
		/// </summary>
		private String buildIPMapXml(ArrayList clients, ArrayList domains)
		{
			List<String> foundSharedIds = new List<string>();
			List<String> foundExclusiveIds = new List<string>();
			List<String> domainWithoutIp = new List<String>(); /* domains without IP as at present we can not get IP from this domains through xml, 
											               * that's why we get from this domains IPs from DNS records*/
			if (clients.Count == 0 && domains.Count == 0)
			{
				// With nothing selected, the result is a map with empty shared and exclusive
				// sections.
				Logger.Warning("AgentQuickInfo::buildIPMapXml called but neither client nor domain specified");
			}
			else
			{
				if (domains.Count > 0)
				{
					foreach (String domainName in domains)
					{
						// Throws KeyNotFoundException for a domain name that was not loaded into
						// m_domainIds, and the exception reaches the caller of GetIPAddressesXml.
						String domainId = m_domainIds[domainName];
						if (m_domainIPIds.ContainsKey(domainId))
						{
							foreach (String ipId in m_domainIPIds[domainId])
							{
								// An IP id in neither map is skipped silently here, while the
								// client pass below logs it.
								if (m_sharedIPIds.ContainsKey(ipId))
								{
									if (foundSharedIds.Contains(m_sharedIPIds[ipId]) == false)
									{
										foundSharedIds.Add(m_sharedIPIds[ipId]);
									}
								}
								else if (m_exclusiveIPIds.ContainsKey(ipId) &&
								         foundExclusiveIds.Contains(m_exclusiveIPIds[ipId]) == false)
								{
									foundExclusiveIds.Add(m_exclusiveIPIds[ipId]);
								}
							}
						}
						else
						{
							domainWithoutIp.Add(domainName);
						}
					}
				}

				if (clients.Count > 0)
				{
					foreach (String clientName in clients)
					{
						// Throws KeyNotFoundException for a login not in m_clientIds.
						String clientId = m_clientIds[clientName];
						// True for every client read by initClientPoolIPIds, since that method
						// adds each client even with an empty list.
						if (m_clientPoolIPIds.ContainsKey(clientId) == true)
						{
							foreach (String ipId in m_clientPoolIPIds[clientId])
							{
								if (m_sharedIPIds.ContainsKey(ipId))
								{
									if (foundSharedIds.Contains(m_sharedIPIds[ipId]) == false)
									{
										foundSharedIds.Add(m_sharedIPIds[ipId]);
									}
								}
								else if (m_exclusiveIPIds.ContainsKey(ipId))
								{
									if (foundExclusiveIds.Contains(m_exclusiveIPIds[ipId]) == false)
									{
										foundExclusiveIds.Add(m_exclusiveIPIds[ipId]);
									}
								}
								else
								{
									Logger.Error(string.Format("AgentQuickInfo::buildIPMapXml Selected IP ({0}) not found in Shared or Exclusive IP lists", ipId));
								}
							}
						}
					}
				}

				// Only the first row of the DNS query is used per domain.
				foreach (String domainName in domainWithoutIp)
				{
					using (var rs = m_db.query(getSqlQueryToGetDomainIpFromDns(domainName)))
					{
						if (!rs.next())
						{
							continue;
						}

						String ipAddress = rs[0];

						// Skips an address already gathered by an earlier pass, keeping each
						// address listed once.
						if (foundExclusiveIds.Contains(ipAddress) || foundSharedIds.Contains(ipAddress))
						{
							continue;
						}

						// Throws if the domain name was not loaded, as with the lookup in the
						// first pass.
						String clientId = m_domainsClientIds[domainName];
						
						// in psa 9 dns record with ipless domain ip
						//may belongs to the different clients
						if (clients.Contains(getKeyByValue(m_clientIds, clientId)) == false ||
							m_clientPoolIPIds.ContainsKey(clientId) == false ||
							m_clientPoolIPIds[clientId].Count == 0)
						{
							foundSharedIds.Add(ipAddress);
						}
					}
				}
			}

			// Serialised only after all three passes, so the output order is the order in which
			// addresses were first found.
			StringBuilder sb = new StringBuilder();

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.UTF8;

			using (XmlWriter xml = XmlWriter.Create(sb, settings))
			{
				xml.WriteStartElement("map");

				xml.WriteStartElement("shared");
				foreach (String ip in foundSharedIds)
				{
					xml.WriteStartElement("ip");
					xml.WriteElementString("source", ip);
					xml.WriteElementString("destination", "");
					xml.WriteEndElement(); //ip
				}
				xml.WriteEndElement(); // shared

				xml.WriteStartElement("exclusive");
				foreach(String ip in foundExclusiveIds)
				{
					xml.WriteStartElement("ip");
					xml.WriteElementString("source", ip);
					xml.WriteElementString("destination", "");

					xml.WriteEndElement(); //ip
				}
				xml.WriteEndElement(); // exclusive

				xml.WriteEndElement(); // map
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns a new connection separate from m_db; the caller owns it and must dispose it.
		/// </summary>
		protected DatabaseProxy createDatabaseProxy()
		{
			return new DatabaseProxy(getDatabaseAccessorType());
		}

		/// <summary>
		/// Matches the A record whose host is the domain's name column plus a trailing dot; for a
		/// name abc the host literal is 'abc.'. Single quotes are doubled to stay inside the SQL
		/// literal, and the domain id is inserted unquoted.
		/// </summary>
		protected virtual String getSqlQueryToGetDomainIpFromDns(String domainName)
		{
			return String.Format("SELECT `dns_recs`.`val` FROM `dns_recs`, `domains` WHERE `domains`.`dns_zone_id` = `dns_recs`.`dns_zone_id` AND `domains`.`id` = {0} AND `dns_recs`.`type` = 'A' AND `dns_recs`.`host` = '{1}'",
				m_domainIds[domainName], (m_domainAscNames[domainName] + ".").Replace("'", "''") );
		}

		/// <summary>
		/// Linear scan that returns the first key, in enumeration order, whose value equals
		/// neededValue, or null when none matches.
		/// </summary>
		private static string getKeyByValue(Dictionary<string, string> dictionary, string neededValue)
		{
			if(dictionary == null)
			{
				throw new ArgumentNullException("dictionary");
			}
			foreach (var kv in dictionary)
			{
				if (neededValue == kv.Value)
				{
					return kv.Key;
				}
			}
			return null;
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown login.
		/// </summary>
		public string ClientToId(string client)
		{
			if(client == null)
			{
				throw new ArgumentNullException("client");
			}

			return m_clientIds[client];
		}

		public string DomainToId(string domain)
		{
			if(domain == null)
			{
				throw new ArgumentNullException("domain");
			}
			return m_domainIds[ domain ];
		}

		/// <summary>
		/// Goes from display name to client id and then back to login by scanning m_clientIds; it
		/// returns null if that id has no login entry.
		/// </summary>
		public string GetClientOfDomain(string domain)
		{
			if(domain == null)
			{
				throw new ArgumentNullException("domain");
			}
			String clientId = m_domainsClientIds[domain];
			return getKeyByValue(m_clientIds, clientId);
		}

		/// <summary>
		/// Returns copies of the current keys, logins and display names, so later reloads do not
		/// change the lists already handed out.
		/// </summary>
		public void getAllClientsAndDomains( out ArrayList selectedClients, out ArrayList selectedDomains )
		{
			Logger.Debug("AgentQuickInfo::getAllClientsAndDomains");
			selectedClients = new ArrayList( m_clientIds.Keys );
			selectedDomains = new ArrayList( m_domainIds.Keys );
		}

		/// <summary>
		/// Reads every element at any depth, so account and domain names are gathered into flat
		/// lists without tracking which domain belongs to which account. A missing name attribute
		/// adds a null entry. Element names are matched case-insensitively, while the filter value
		/// must equal "only-phosting" exactly.
		/// </summary>
		public void parseClientsAndDomains( String selectedAccounts, out ArrayList selectedClients, out ArrayList selectedDomains, out BackupSettings backupSettings )
		{
			Logger.Debug("AgentQuickInfo::parseClientsAndDomains");
			ArrayList clients = new ArrayList();
			ArrayList domains = new ArrayList();
			backupSettings = new BackupSettings();
			
			try
			{
				using (var xmlReader = XmlReader.Create(new StringReader(selectedAccounts)))
				{
					while (xmlReader.Read())
					{
						switch (xmlReader.NodeType)
						{
							case XmlNodeType.Element:
								switch (xmlReader.Name.ToLower())
								{
									//client
									case "account":
										clients.Add(xmlReader.GetAttribute("name"));
										break;
									case "domain":
										domains.Add(xmlReader.GetAttribute("name"));
										break;
									case "accountslist":
										if (xmlReader.GetAttribute("filter") == "only-phosting")
										{
											backupSettings.OnlyHosting = true;
										}
										break;
									//server
									case "server":
										backupSettings.DumpServerInfo = true;
										break;
									default:
										break;
								}
								break;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(String.Format("AgentQuickInfo::parseClientsAndDomains processed Exception ({0})", e.ToString()));
			}// rethrowing forbidden - on exception on server the dialog will be empty
			finally
			{
				// Assigning in finally means the out lists are set on both the normal and the
				// error path.
				selectedClients = clients;
				selectedDomains = domains;
			}
		}

		/// <summary>
		/// Returns the text built at construction; GetShallowInfoXml does not refresh it.
		/// </summary>
		public String GetQuickInfoXml()
		{
			Logger.Debug("AgentQuickInfo::GetQuickInfoXml");
			return m_quickInfo;
		}

		/// <summary>
		/// Recomputes resource usage and replaces the four name maps, so later lookups and IP
		/// filtering use this data, while the IP maps stay as loaded in the constructor. Unlike
		/// initClientAndDomainIds, errors are not caught: a duplicate login or display name throws
		/// after the maps were reset, leaving them partly filled.
		/// </summary>
		public string GetShallowInfoXml()
		{
			getResourceUsage();

			m_clientIds = new Dictionary<String, String>();
			m_domainIds = new Dictionary<String, String>();
		    m_domainAscNames = new Dictionary<string, string>();
		    m_domainsClientIds = new Dictionary<string, string>();

			StringBuilder sb = new StringBuilder();

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.UTF8;

			using (var xml = XmlWriter.Create(sb, settings))
			{
				xml.WriteStartElement("migration-objects-list");
				xml.WriteAttributeString("agent-name", "ZalnotorX");
				xml.WriteAttributeString("dump-version", "11.5.30");
				xml.WriteStartElement("admin");
				xml.WriteStartElement("clients");

				using (var clientRs = m_db.query("SELECT id, pname, login FROM clients"))
				{
					while (clientRs.next())
					{
						String clientId = clientRs[0];
						String contactName = clientRs[1];
						String clientName = clientRs[2];
                        
						m_clientIds.Add(clientName, clientId);

						xml.WriteStartElement("client");
						xml.WriteAttributeString("name", clientName);
						xml.WriteAttributeString("contact", contactName);

						using (var domainRs = m_db.query("SELECT id, name, displayName FROM domains WHERE cl_id=" + clientId))
						{
							// Written before reading rows, so a client without domains still gets
							// an empty domains element.
							xml.WriteStartElement("domains");

							while (domainRs.next())
							{
								String domainId = domainRs[0];
								String domainAscName = domainRs[1];
								String domainName = domainRs[2];

								m_domainIds.Add(domainName, domainId);
								m_domainAscNames.Add(domainName, domainAscName);
								m_domainsClientIds.Add(domainName, clientId);

                                xml.WriteStartElement("domain");
								xml.WriteAttributeString("name", domainName);
								xml.WriteEndElement(); //domain
							}

							xml.WriteEndElement(); //domains
						}

						xml.WriteEndElement(); //client
					}
				}

				xml.WriteEndElement(); //clients
				xml.WriteEndElement(); //admin
				xml.WriteEndElement(); //migration-objects-list
			}

			return sb.ToString();
		}

		/// <summary>
		/// A null selection lists all addresses. Any other text is parsed first, and text that
		/// fails to parse gives empty lists, so the result is an empty map.
		/// </summary>
		public string GetIPAddressesXml( String selectedAccounts )
		{
			Logger.Debug("AgentQuickInfo::GetIPAddressesXml");
			if (selectedAccounts == null)
			{
				Logger.Info("AgentQuickInfo::GetIPAddressesXml IPAddresses for All accounts");
				return buildIPMapXml();
			}
			Logger.Info(String.Format("AgentQuickInfo::GetIPAddressesXml IPAddresses for Selected accounts: {0}", selectedAccounts));
			ArrayList clients;
			ArrayList domains;
			BackupSettings backupSettings;
			parseClientsAndDomains(selectedAccounts, out clients, out domains, out backupSettings);
			return buildIPMapXml(clients, domains);
		}

		/// <summary>
		/// Rebuilds the server and per-domain data from scratch on each call. getDomParams must run
		/// last because it indexes the map directly and only finds domains that earlier steps have
		/// already entered.
		/// </summary>
		protected virtual void getResourceUsage()
		{
			m_serverResourceUsage = new CapabilityInfo();

			getFreeDiskSpace( m_serverResourceUsage );
			getDatabaseServersInfo( m_serverResourceUsage );

			m_domainsResourceUsage = new Dictionary<String, CapabilityInfo>();

			getUsedSysUsers( m_domainsResourceUsage );

			getHardQuota( m_domainsResourceUsage );

			getUsedDomainsChildrenCount( m_domainsResourceUsage );
			getUsedDiskSpace( m_domainsResourceUsage );
			getUsedDbServers( m_domainsResourceUsage );
			getUsedScripting( m_domainsResourceUsage );
			getUsedSpamFilterResource( m_domainsResourceUsage );
			getUsedAntivirusResource( m_domainsResourceUsage );
			getUsedWebmail( m_domainsResourceUsage );
			getUsedMail( m_domainsResourceUsage );
			getUsedDns( m_domainsResourceUsage );

			getDomParams( m_domainsResourceUsage );
		}

		/// <summary>
		/// DISTINCT gives one row per domain that has any mail row, so each such domain is marked
		/// once.
		/// </summary>
		private void getUsedMail(Dictionary<string, CapabilityInfo> domainsResourceUsage)
		{
			using (var rs = m_db.query("SELECT DISTINCT domains.id FROM domains INNER JOIN mail ON domains.id = mail.dom_id"))
			{
				while (rs.next())
				{
					getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent( "mail", "true" );
				}
			}
		}

		/// <summary>
		/// Unlike the other steps, errors here are logged and skipped, so a failure leaves dns
		/// flags set only for the rows read so far and the remaining steps still run.
		/// </summary>
		private void getUsedDns( Dictionary<String, CapabilityInfo> domainsResourceUsage )
		{
			try
			{
				using (var rs = m_db.query("SELECT id FROM domains WHERE dns_zone_id <> 0"))
				{
					while (rs.next())
					{
						getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent( "dns", "true" );
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(String.Format("AgentQuickInfo::getUsedDns Exception processed ({0})", e.ToString()));
			}// rethrowing forbidden - on exception on server the dialog will be empty
		}

		/// <summary>
		/// Keeps only stat_ttl and iis_app_pool, matched case-insensitively. It writes through the
		/// field rather than the parameter, and its indexer throws KeyNotFoundException for a
		/// domain id that no earlier step added.
		/// </summary>
		private void getDomParams(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			using (var rs = m_db.query(getDomParamsSqlQuery()))
			{
				while (rs.next())
				{
					if( String.Compare(rs[1], "stat_ttl", StringComparison.OrdinalIgnoreCase) == 0 )
						m_domainsResourceUsage[rs[0]].AddMisc( rs[1], rs[2] );
					if( String.Compare(rs[1], "iis_app_pool", StringComparison.OrdinalIgnoreCase) == 0 )
						m_domainsResourceUsage[rs[0]].AddMisc( rs[1], rs[2] );
				}
			}
		}

		protected virtual String getDomParamsSqlQuery()
		{
			return "SELECT domains.id, dom_param.param, dom_param.val FROM domains INNER JOIN dom_param ON domains.id = dom_param.dom_id";
		}

		/// <summary>
		/// Skipped when no temp dir is configured; otherwise it records the free space of that
		/// location as text.
		/// </summary>
		private void getFreeDiskSpace(CapabilityInfo resourceUsage)
		{
			if (MigratorConfig.DumpTempDir == null)
			{
				return;
			}
			long value = WinAPI.GetFreeDiskSpace(MigratorConfig.DumpTempDir);
			resourceUsage.AddResource("resource.freespace", value.ToString() );
		}

		/// <summary>
		/// The localhost check for mssql uses SqlUtils, while every other type uses
		/// ConnectionParameters.
		/// </summary>
		private void getDatabaseServersInfo(CapabilityInfo resourceUsage)
		{
			using (var rs = m_db.query(getDatabaseServersSqlQuery()))
			{
				while (rs.next())
				{
					String type = rs[0];
					String host = rs[1];
					String port = rs[2];
					String version = rs[3];

					bool isLocalhost;
					if ("mssql" == type) isLocalhost = SqlUtils.IsLocalhostMSSQL(host);
					else isLocalhost = ConnectionParameters.IsLocalhost(host);

					resourceUsage.AddDatabaseServer(type, host, port, isLocalhost, version);
				}
			}
		}

		protected virtual String getDatabaseServersSqlQuery()
		{
			return "SELECT type, host, port, server_version from DatabaseServers";
		}

		/// <summary>
		/// Column 0 is the literal 'sysuser' or 'webuser', which getUsedSysUsers uses as the misc
		/// key, with the domain id in column 1 and the login in column 2.
		/// </summary>
		protected virtual String getSqlSelectForSystemUsers()
		{
			return "SELECT 'sysuser', d.id, s.login FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id UNION SELECT 'webuser', d.id, s.login FROM (domains AS d INNER JOIN web_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id";
		}

		/// <summary>
		/// Creates the domain entry if needed, then records each login under its sysuser or webuser
		/// key.
		/// </summary>
		private void getUsedSysUsers(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			String sqlSelect = getSqlSelectForSystemUsers();

			using (var rs = m_db.query(sqlSelect))
			{
				while (rs.next())
				{
					if( domainsResourceUsage.ContainsKey( rs[1] ) == false )
					{
						domainsResourceUsage[ rs[1] ] = new CapabilityInfo();
					}
					domainsResourceUsage[ rs[1] ].AddMisc( rs[0], rs[2] );
				}
			}
		}

		/// <summary>
		/// Marks hard_quota for domains whose hosting system user has a quota above zero.
		/// </summary>
		private void getHardQuota(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			String sqlSelect = "SELECT d.id FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id WHERE s.quota > 0";
			using (var rs = m_db.query(sqlSelect))
			{
				while (rs.next())
				{
					getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent("hard_quota", "true");
				}
			}
		}

		/// <summary>
		/// Columns 1 to 4 of the count query map, in order, to mail accounts, aliases, web users
		/// and mail lists; a subclass overriding the query must keep that column order.
		/// </summary>
		private void getUsedDomainsChildrenCount(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			using (var rs = m_db.query(getUsedDomainChildrenCountSqlQuery()))
			{
				while (rs.next())
				{
					CapabilityInfo resourceInfo = getDomainResourceUsage(domainsResourceUsage, rs[0]);

					resourceInfo.AddResource( "resource.mailaccounts", rs[1] );
					resourceInfo.AddResource( "resource.aliases", rs[2] );
					resourceInfo.AddResource( "resource.webusers", rs[3] );
					resourceInfo.AddResource( "resource.maillists", rs[4] );
				}
			}
		}

		protected virtual String getUsedDomainChildrenCountSqlQuery()
		{
			return "SELECT domains.id, COUNT(mail.dom_id), COUNT(domain_aliases.dom_id), COUNT(web_users.dom_id), COUNT(maillists.dom_id) FROM ((((domains LEFT JOIN mail ON domains.id = mail.dom_id) LEFT JOIN domain_aliases ON domains.id = domain_aliases.dom_id) LEFT JOIN web_users ON domains.id = web_users.dom_id) LEFT JOIN maillists ON domains.id = maillists.dom_id) GROUP BY domains.id";
		}

		/// <summary>
		/// Sums inclusive column ranges: 1–2 for db, 3–8 for vhost and 9–10 for mail. For example,
		/// mysql 100 and mssql 0 give diskusage.db "100".
		/// </summary>
		private void getUsedDiskSpace( Dictionary<String, CapabilityInfo> domainsResourceUsage )
		{
			// db + vhost + mailbox sizes
			using (var rs =
			       m_db.query(
				       "SELECT domains.id, mysql_dbases, mssql_dbases, httpdocs, httpsdocs, subdomains, web_users, anonftp, webapps, mailboxes, maillists FROM (domains INNER JOIN disk_usage ON domains.id = disk_usage.dom_id)"))
			{
				while (rs.next())
				{
					CapabilityInfo resourceInfo = getDomainResourceUsage(domainsResourceUsage, rs[0]);

					resourceInfo.AddResource( "diskusage.db", sumFieldsRangeValues(rs, 1, 2).ToString() );
					resourceInfo.AddResource( "diskusage.vhost", sumFieldsRangeValues(rs, 3, 8).ToString() );
					resourceInfo.AddResource( "diskusage.mail", sumFieldsRangeValues(rs, 9, 10).ToString() );
				}
			}
		}

		private void getUsedDbServers(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			using (var rs = m_db.query("SELECT DISTINCT domains.id, databaseservers.type, databaseservers.server_version FROM ((domains INNER JOIN data_bases ON domains.id = data_bases.dom_id) INNER JOIN databaseservers ON data_bases.db_server_id = databaseservers.id)"))
			{
				while (rs.next())
				{
					getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent( rs[1], rs[2] );
				}
			}
		}

		/// <summary>
		/// Adds columns begin to end inclusive. A null column counts as 0, because Convert.ToUInt64
		/// of a null string returns 0; non-numeric text throws FormatException, and negative text
		/// throws OverflowException.
		/// </summary>
		private ulong sumFieldsRangeValues(RecordsetProxy rs, int begin, int end)
		{
			ulong result = 0;
			for (int fieldIndex = begin; fieldIndex <= end; ++fieldIndex)
			{
				result += Convert.ToUInt64( rs[fieldIndex] );
			}
			return result;
		}
		
		private void getUsedSpamFilterResource(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			// MySQL needs CONCAT to build mailbox@domain, while other providers use the +
			// operator. This lets sa_conf mail names be matched against the mail and domain
			// tables.
			string concat = m_db.isMysqlProvider() ? "CONCAT(m.mail_name,'@',d.name)" : "m.mail_name + '@' + d.name";
			string sqlSelect = "SELECT DISTINCT d.id FROM domains d, mail m, sa_conf s WHERE d.id = m.dom_id AND s.mailname =  " + concat + " AND s.flt_enabled <> ''";
			using (var rs = m_db.query(sqlSelect))
			{
				while (rs.next())
				{
					getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent("spamfilter", "true");
				}
			}
		}

		/// <summary>
		/// Get-or-create: returns the existing entry for the domain id or adds an empty one, so
		/// steps can run in any order without overwriting each other.
		/// </summary>
		private static CapabilityInfo getDomainResourceUsage(Dictionary<string, CapabilityInfo> domainsResourceUsage, string domainId)
		{
			CapabilityInfo resourceInfo;
			if (domainsResourceUsage.ContainsKey( domainId ))
			{
				resourceInfo = domainsResourceUsage[domainId];
			}
			else
			{
				resourceInfo = new CapabilityInfo();
				domainsResourceUsage.Add( domainId, resourceInfo );
			}
			return resourceInfo;
		}

		/// <summary>
		/// Marks antivirus for domains that have at least one mailbox with an antivir_ parameter
		/// set to 'true'.
		/// </summary>
		private void getUsedAntivirusResource(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			using (var rs = m_db.query("SELECT DISTINCT domains.id FROM ((domains INNER JOIN mail ON domains.id = mail.dom_id) INNER JOIN mn_param ON mail.id = mn_param.mn_id) WHERE mn_param.param LIKE 'antivir_%' AND mn_param.val = 'true'"))
			{
				while (rs.next())
				{
					getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent("antivirus", "true");
				}
			}
		}

		/// <summary>
		/// Column layout: 1–7 follow the components array, then php is 8, asp_dot_net 9,
		/// managed_runtime_version 10, the second webstat 11, php_version 12 and php_handler_type
		/// 13. Changing the array shifts every later index.
		/// </summary>
		private void getUsedScripting(Dictionary<string, CapabilityInfo> domainsResourceUsage)
		{
			string[] components = new string[] { "fp", "coldfusion", "asp", "perl", "python", "webstat", "ssi" };
			string sqlSelect = "SELECT domains.id, " + String.Join(",", components) + ", php, asp_dot_net, managed_runtime_version, webstat, php_version, php_handler_type FROM (domains INNER JOIN hosting ON domains.id = hosting.dom_id)";
			using (var rs = m_db.query(sqlSelect))
			{
				while (rs.next())
				{
					CapabilityInfo resourceInfo = getDomainResourceUsage(domainsResourceUsage, rs[0]);

					// For example, pos 1 reads the fp column and records it as "fp". Only values
					// equal to "True", ignoring case, are added, and the original text is kept.
					for (int pos = 1; pos <= components.Length; ++pos)
					{
						string component = rs[pos];
						if (String.Compare(component, bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
						{
							resourceInfo.AddComponent(components[pos - 1], component, false);
						}
					}

					if (String.Compare(rs[8], bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
					{
						resourceInfo.AddComponent("php", rs[8], true);
						resourceInfo.AddComponent("php_version", rs[12], true);
						resourceInfo.AddComponent("php_handler_type", rs[13], true);
					}
					if (String.Compare(rs[9], bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
					{
						resourceInfo.AddComponent("asp_dot_net", rs[9], false);
						resourceInfo.AddComponent("managed_runtime_version", rs[10], false);
					}
					// Any value other than "none" becomes a component name of its own, set to
					// "true".
					if (String.Compare(rs[11], "none", StringComparison.OrdinalIgnoreCase) != 0)
					{
						resourceInfo.AddComponent(rs[11], "true", false);
					}
				}
			}
		}

		/// <summary>
		/// Records the webmail_type parameter value of each domain's services as its webmail
		/// component.
		/// </summary>
		private void getUsedWebmail(Dictionary<String, CapabilityInfo> domainsResourceUsage)
		{
			string sqlSelect = "SELECT d.id, p.value FROM ((domains AS d INNER JOIN domainservices AS ds ON d.id = ds.dom_id) INNER JOIN `parameters` AS p ON ds.parameters_id = p.id) WHERE p.parameter = 'webmail_type'";
			using (var rs = m_db.query(sqlSelect))
			{
				while (rs.next())
				{
					getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent("webmail", rs[1]);
				}
			}
		}

		/// <summary>
		/// Wraps an accessor of any type that has a public parameterless constructor, implements
		/// IDisposable, and exposes query(string) and providerName(). If there is no such
		/// constructor, GetConstructor returns null and the Invoke call throws
		/// NullReferenceException.
		/// </summary>
		protected class DatabaseProxy : IDisposable
		{
			private IDisposable m_instance;

			public DatabaseProxy(Type typeToProxy)
			{
				if(typeToProxy == null)
				{
					throw new ArgumentNullException("typeToProxy");
				}
				if (typeToProxy.GetInterface("IDisposable") == null)
				{
					throw new ArgumentException(string.Format("{0} does not implment IDisposable",typeToProxy));
				}
				m_instance = typeToProxy.GetConstructor(new Type[] { }).Invoke(new object[] { }) as IDisposable;
			}

			/// <summary>
			/// Looks up query(string) by reflection on each call. If the result is null or not
			/// IDisposable, RecordsetProxy throws ArgumentNullException.
			/// </summary>
			public RecordsetProxy query(String sqlQuery)
			{
				return new RecordsetProxy(
					m_instance.GetType().GetMethod("query", new Type[] { typeof(string) }).Invoke(m_instance, new object[] { sqlQuery }) as IDisposable);
			}

			/// <summary>
			/// Compares the provider name with "MySQL", ignoring case; a null name does not match.
			/// </summary>
			public bool isMysqlProvider()
			{
				return (0 == string.Compare(getProviderName(), "MySQL", true));
			}

			private string getProviderName()
			{
				return m_instance.GetType().GetMethod("providerName", new Type[] { }).Invoke(m_instance, new object[] { }) as string;
			}
			
			/// <summary>
			/// Can be called more than once; after the first call, query and isMysqlProvider fail
			/// because the instance is gone.
			/// </summary>
			public void Dispose()
			{
				if (m_instance != null)
				{
					m_instance.Dispose();
					m_instance = null;
				}
			}
		}

		/// <summary>
		/// Caches the next method and the int indexer once per recordset, so each row read avoids a
		/// repeated reflection lookup.
		/// </summary>
		protected class RecordsetProxy : IDisposable
		{
			private IDisposable m_instanceToProxy;
			private readonly MethodInfo m_nextMethodInfo;
			private readonly PropertyInfo m_itemPropertyInfo;

			public RecordsetProxy(IDisposable instanceToProxy)
			{
				if(instanceToProxy == null)
				{
					throw new ArgumentNullException("instanceToProxy");
				}
				m_instanceToProxy = instanceToProxy;
				m_nextMethodInfo = m_instanceToProxy.GetType().GetMethod("next", new Type[] { });
				m_itemPropertyInfo = m_instanceToProxy.GetType().GetProperty("Item", new Type[]{ typeof(int) });

			}

			/// <summary>
			/// Moves to the next row and returns false once rows run out; every caller loops on it
			/// before reading columns.
			/// </summary>
			public bool next()
			{
				return (bool) m_nextMethodInfo.Invoke(m_instanceToProxy, new object[] { });
			}

			/// <summary>
			/// Returns null for any column value that is not a string, because of the as cast.
			/// </summary>
			public string this[int index]
			{
				get
				{
					return m_itemPropertyInfo.GetValue(m_instanceToProxy, new object[] { index }) as string;
				}
			}

			public void Dispose()
			{
				if (m_instanceToProxy != null)
				{
					m_instanceToProxy.Dispose();
					m_instanceToProxy = null;
				}
			}
		}
	}
}
