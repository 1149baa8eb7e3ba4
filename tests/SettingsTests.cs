/*
 * Checks that Settings survives a round trip through a file, with every field given to Save coming
 * back unchanged from Load.
 */
using System.IO;
using Xunit;

namespace Talmedor.ShutdownAgent.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveThenLoadKeepsEveryField()
        {
            // The random folder name under the temp directory gives each run its own file, and
            // nothing here creates that folder before Save.
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "ShutdownAgent.config");
            new Settings
            {
                // Each field gets its own distinct value, so a field mixed up with another or left
                // out shows in its matching assertion.
                Port = 3262,
                ExecuteOnACFail = "acfail.exe",
                ExecuteOnACFailBefore = 45,
                ExecuteOnACFailRecover = "acrecover.exe",
                ExecuteOnLowBattery = "lowbattery.exe",
                ExecuteOnLowBatteryBefore = 5,
                ExecuteOnLowBatteryRecover = "lowrecover.exe",
            }.Save(fileName);

            Settings settings = Settings.Load(fileName);

            Assert.Equal(3262, settings.Port);
            Assert.Equal("acfail.exe", settings.ExecuteOnACFail);
            Assert.Equal(45, settings.ExecuteOnACFailBefore);
            Assert.Equal("acrecover.exe", settings.ExecuteOnACFailRecover);
            Assert.Equal("lowbattery.exe", settings.ExecuteOnLowBattery);
            Assert.Equal(5, settings.ExecuteOnLowBatteryBefore);
            Assert.Equal("lowrecover.exe", settings.ExecuteOnLowBatteryRecover);
        }
    }
}
