-- Stand-in for the Zalnotor panel's database: the tables and columns that the agent reads,
-- and a small sample of two accounts.
DROP DATABASE IF EXISTS psa;
CREATE DATABASE psa CHARACTER SET utf8mb4;
USE psa;

CREATE TABLE clients (id INT PRIMARY KEY, pname VARCHAR(255), login VARCHAR(255), pool_id INT NOT NULL);
CREATE TABLE domains (id INT PRIMARY KEY, name VARCHAR(255), displayName VARCHAR(255), cl_id INT, dns_zone_id INT);
CREATE TABLE ip_addresses (id INT PRIMARY KEY, ip_address VARCHAR(39), type VARCHAR(16));
CREATE TABLE Repository (rep_id INT, component_id INT);
CREATE TABLE hosting (dom_id INT, ip_address_id INT, sys_user_id INT, fp VARCHAR(8), coldfusion VARCHAR(8), asp VARCHAR(8),
    perl VARCHAR(8), python VARCHAR(8), webstat VARCHAR(16), ssi VARCHAR(8), php VARCHAR(8), asp_dot_net VARCHAR(8),
    managed_runtime_version VARCHAR(8), php_version VARCHAR(8), php_handler_type VARCHAR(16));
CREATE TABLE forwarding (dom_id INT, ip_address_id INT);
CREATE TABLE DomainServices (dom_id INT, type VARCHAR(16), ipCollectionId INT, parameters_id INT);
CREATE TABLE IpAddressesCollections (ipCollectionId INT, ipAddressId INT);
CREATE TABLE dns_recs (dns_zone_id INT, type VARCHAR(8), host VARCHAR(255), val VARCHAR(255));
CREATE TABLE dom_param (dom_id INT, param VARCHAR(64), val VARCHAR(255));
CREATE TABLE DatabaseServers (id INT PRIMARY KEY, type VARCHAR(16), host VARCHAR(255), port INT, server_version VARCHAR(32));
CREATE TABLE sys_users (id INT PRIMARY KEY, login VARCHAR(64), quota BIGINT);
CREATE TABLE web_users (dom_id INT, sys_user_id INT);
CREATE TABLE mail (id INT PRIMARY KEY, dom_id INT, mail_name VARCHAR(255));
CREATE TABLE domain_aliases (dom_id INT);
CREATE TABLE maillists (dom_id INT);
CREATE TABLE disk_usage (dom_id INT, mysql_dbases BIGINT, mssql_dbases BIGINT, httpdocs BIGINT, httpsdocs BIGINT, subdomains BIGINT,
    web_users BIGINT, anonftp BIGINT, webapps BIGINT, mailboxes BIGINT, maillists BIGINT);
CREATE TABLE data_bases (dom_id INT, db_server_id INT);
CREATE TABLE sa_conf (mailname VARCHAR(255), flt_enabled VARCHAR(8));
CREATE TABLE mn_param (mn_id INT, param VARCHAR(64), val VARCHAR(255));
CREATE TABLE parameters (id INT, parameter VARCHAR(64), value VARCHAR(255));

INSERT INTO ip_addresses VALUES (1, '192.0.2.1', 'shared'), (2, '192.0.2.2', 'shared'), (3, '192.0.2.10', 'exclusive'), (4, '192.0.2.11', 'exclusive');
-- alice has a pool of IPs, bob has none
INSERT INTO clients VALUES (1, 'Alice Smith', 'alice', 1), (2, 'Bob Jones', 'bob', 2);
INSERT INTO Repository VALUES (1, 3), (1, 1);
-- alice.example is hosted, bücher.example has no IP but a DNS A record, bob.example is a forwarding
-- (on a panel before 10.2 on a shared IP, since then on an exclusive one)
INSERT INTO domains VALUES (1, 'alice.example', 'alice.example', 1, 1), (2, 'xn--bcher-kva.example', 'bücher.example', 2, 2),
    (3, 'bob.example', 'bob.example', 2, 0);
INSERT INTO hosting VALUES (1, 3, 1, 'false', 'false', 'false', 'true', 'true', 'awstats', 'false', 'true', 'false', '4.0', '8.2', 'fastcgi');
INSERT INTO forwarding VALUES (3, 2);
INSERT INTO DomainServices VALUES (1, 'web', 1, 0), (1, 'mail', 1, 1), (3, 'web', 2, 0);
INSERT INTO IpAddressesCollections VALUES (1, 3), (2, 4);
INSERT INTO parameters VALUES (1, 'webmail_type', 'roundcube');
INSERT INTO dns_recs VALUES (2, 'A', 'xn--bcher-kva.example.', '192.0.2.2'), (2, 'A', 'www.xn--bcher-kva.example.', '192.0.2.99'),
    (1, 'A', 'alice.example.', '192.0.2.10');
INSERT INTO dom_param VALUES (1, 'stat_ttl', '3');
INSERT INTO DatabaseServers VALUES (1, 'mysql', 'localhost', 3306, '10.11'), (2, 'mssql', '.\\SQLEXPRESS', 1433, '15.0');
INSERT INTO sys_users VALUES (1, 'alice_ftp', 1048576), (2, 'alice_web', 0);
INSERT INTO web_users VALUES (1, 2);
INSERT INTO mail VALUES (1, 1, 'info');
INSERT INTO domain_aliases VALUES (1);
INSERT INTO maillists VALUES (1);
INSERT INTO disk_usage VALUES (1, 100, 200, 1000, 0, 0, 10, 0, 0, 500, 5);
INSERT INTO data_bases VALUES (1, 1), (1, 2);
INSERT INTO sa_conf VALUES ('info@alice.example', 'checked');
INSERT INTO mn_param VALUES (1, 'antivir_incoming', 'true');
