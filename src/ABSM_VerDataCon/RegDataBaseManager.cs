/*
 * Reads the database pairs from the registry through RegConnection, so InitRegistryConnection must
 * have set the root path before either method is called. GetDataBaseList gives one table row per
 * subkey of DBList, and GetDataBaseSetting reads the interval string of one pair. Both throw
 * RegConnectionEx when DBList itself is missing.
 */
using System.Data;

using Microsoft.Win32;

using ABSM_RegConnector;

namespace ABSM_VerDataCon
{
    /// <summary>
    /// Reads the database pairs, one subkey of DBList each, named by the pair's unique id.
    /// </summary>
    public static class RegDataBaseManager
    {
        public static DataTable GetDataBaseList()
        {
            DataTable dtBases = new DataTable("DBList");
            dtBases.Columns.Add("UniqueId");
            dtBases.Columns.Add("ServerName");
            dtBases.Columns.Add("CentralBaseName");
            dtBases.Columns.Add("MobileBaseName");

            using (RegistryKey dbList = RegConnection.OpenRegistry("DBList", false, false))
            {
                foreach (string uniqueId in dbList.GetSubKeyNames())
                {
                    using (RegistryKey pair = dbList.OpenSubKey(uniqueId))
                    {
                        // A value the subkey lacks comes back from GetValue as null, which the row
                        // stores as DBNull; pair2 in the tests, which has only ServerName, is such
                        // a row.
                        dtBases.Rows.Add(uniqueId, pair.GetValue("ServerName"), pair.GetValue("CentralBaseName"), pair.GetValue("MobileBaseName"));
                    }
                }
            }
            return dtBases;
        }

        /// <summary>
        /// The pair's interval string, string.Empty when it has none.
        /// </summary>
        public static string GetDataBaseSetting(string uniqueId)
        {
            using (RegistryKey dbList = RegConnection.OpenRegistry("DBList", false, false))
            using (RegistryKey pair = dbList.OpenSubKey(uniqueId))
            {
                // A uniqueId with no subkey gives string.Empty instead of an exception, the same
                // as a pair that has no Intervals value.
                return pair == null ? string.Empty : (string)pair.GetValue("Intervals", string.Empty);
            }
        }
    }
}
