using PrisaRix.Core;
using Xunit;

namespace PrisaRix.Tests
{
    public class ServiceSessionTests
    {
        [Fact]
        public void TrayClientInitializesWithTheAuthKeyAndPingsTheService()
        {
            using (var service = new ServiceRunner())
            {
                service.Start();
                Assert.Contains("AppConfig processed.", service.Log());
                using (var client = service.Connect())
                {
                    Assert.True(client.Session.Initialize(1, k.WcfAuthKey));
                    Assert.Equal(typeof(k).Assembly.GetName().Version.ToString(), client.Session.PingService("PING"));
                }
            }
        }
    }
}
