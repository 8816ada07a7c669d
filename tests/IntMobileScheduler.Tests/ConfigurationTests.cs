/*
 * Checks, against the sandboxed registry, that DBList pairs come back as rows with their interval
 * strings, that a missing DBList throws RegConnectionEx, and that the stored login and password
 * decrypt to clear text. xUnit builds a new instance for each test, so the constructor resets the
 * sandbox and points RegConnection at its root before every test.
 */
using System.Data;

using Microsoft.Win32;

using ABSM_RegConnector;
using ABSM_VerDataCon;

using Xunit;

namespace IntMobileScheduler.Tests
{
    /// <summary>
    /// The registry and decryption rules that every job starts from.
    /// </summary>
    public class ConfigurationTests
    {
        public ConfigurationTests()
        {
            Sandbox.Reset();
            RegConnection.InitRegistryConnection(Sandbox.RootKey);
        }

        [Fact]
        public void PairsAndTheirIntervalsAreReadFromDBList()
        {
            Sandbox.WritePair("pair1", 1433, "CentralA", "MobileA", "1;2;3;4;5;6;7");
            using (RegistryKey pair = Registry.LocalMachine.CreateSubKey(Sandbox.RootKey + "\\DBList\\pair2"))
            {
                pair.SetValue("ServerName", "other");
            }

            DataTable bases = RegDataBaseManager.GetDataBaseList();

            Assert.Equal(2, bases.Rows.Count);
            DataRow row = bases.Select("UniqueId = 'pair1'")[0];
            // ServerName is the "localhost," prefix that WritePair joins to the port.
            Assert.Equal(new object[] { "pair1", "localhost,1433", "CentralA", "MobileA" }, row.ItemArray);
            Assert.Equal("1;2;3;4;5;6;7", RegDataBaseManager.GetDataBaseSetting("pair1"));
            // pair2 has no Intervals value, so the empty string comes back.
            Assert.Equal(string.Empty, RegDataBaseManager.GetDataBaseSetting("pair2"));
        }

        [Fact]
        public void MissingDBListKeyThrowsRegConnectionEx()
        {
            // Reset writes only the Data subkey, so DBList does not exist here.
            Assert.Throws<RegConnectionEx>(() => RegConnection.OpenRegistry("DBList", false, false));
        }

        [Fact]
        public void StoredCredentialsDecryptWithTheKeyPair()
        {
            RegData data = new RegData("Data");

            Assert.Equal(Sandbox.Login, VerDataCon.GetUnCryptData(data.GetKeyLogM(), data.GetKey(), data.GetKeySec()));
            Assert.Equal(Sandbox.Password, VerDataCon.GetUnCryptData(data.GetKeyLogCp(), data.GetKey(), data.GetKeySec()));
        }
    }
}
