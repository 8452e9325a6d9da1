using System.Linq;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using Xunit;

namespace PrisaRix.Tests
{
    public class ScanTests
    {
        [Fact]
        public void PollListsTheOlderDriverTheAbsentAppAndTheNewerBios()
        {
            CatalogHelpers.Sample().Serve();
            using (var service = new ServiceRunner())
            {
                service.Start();
                using (var client = service.Connect())
                {
                    Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                    client.Session.SetAppSettingInt(k.ConfigKey.ManualCheckForUpdates, 1);
                    client.Session.PollForUpdates();
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Polling");
                    ServiceRunner.WaitForCallback(client, "SetAppStateData Listed", 120);
                    var status = client.Session.RequestApplicationStatus();
                    Assert.Equal(AppState.Listed, status.AppState);
                    Assert.Equal(new[] { "Intel Wi-Fi 6E AX211 Driver", "Torritix Power Manager", "Torritix Corvane 5430 System BIOS" },
                        status.Updates.Select(u => u.Name));
                    Assert.All(status.Updates, u => Assert.Equal(UpdateStatus.Listed, u.Status));
                }
            }
        }
    }
}
