// Stand-in for the Zalnotor panel's psacommon.dll: the panel's version and its database accessor,
// both read from the panel's registry key.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using MySqlConnector;

namespace psacommon
{
    public static class PSAUtils
    {
        internal static string getConfigValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config"))
            {
                return (string)key.GetValue(name);
            }
        }

        public static Version getPSAVersion()
        {
            return new Version(getConfigValue("PRODUCT_VERSION"));
        }
    }

    public class DBAccessor : IDisposable
    {
        private readonly MySqlConnection m_connection;

        public DBAccessor()
        {
            m_connection = new MySqlConnection(PSAUtils.getConfigValue("DB_CONNECTION"));
            m_connection.Open();
        }

        // reads all the rows, so that another query can run while this recordset is open
        public Recordset query(string sql)
        {
            using (MySqlCommand command = new MySqlCommand(sql, m_connection))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                return new Recordset(reader);
            }
        }

        public string providerName()
        {
            return "MySQL";
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }
    }

    public class Recordset : IDisposable
    {
        private readonly List<string[]> m_rows = new List<string[]>();
        private int m_current = -1;

        internal Recordset(MySqlDataReader reader)
        {
            while (reader.Read())
            {
                string[] row = new string[reader.FieldCount];
                for (int i = 0; i < row.Length; ++i)
                {
                    row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                }
                m_rows.Add(row);
            }
        }

        public bool next()
        {
            return ++m_current < m_rows.Count;
        }

        public string this[int index]
        {
            get { return m_rows[m_current][index]; }
        }

        public void Dispose()
        {
            m_rows.Clear();
        }
    }
}
