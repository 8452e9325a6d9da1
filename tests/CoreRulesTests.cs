/*
 * Checks single rules of the core code, each against input it sets up itself, such as a served
 * file or a registry key. The rules covered are parsing of the server's app config, version
 * comparison by number, how sales catalog items resolve their parent and full name, the HMAC
 * signature on telemetry requests, and the proxy string handed to BITS.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MiviRex;
using PrisaRix.Core;
using PrisaRix.WindowsService.Drivers.RemoteServices;
using Xunit;

namespace PrisaRix.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void AppConfigIsParsedFromTheServerAndAnUrlOtherThanHttpIsRejected()
        {
            // The config lines are version, app URL, hash, polling minutes and a flag that turns
            // on telemetry logging; any 32-character string passes as the hash.
            string hash = new string('a', 32);
            StandIns.Serve("noauth/prisarix_appconfig_v1.txt", "9.1.0.0\nhttp://updater.example/Downloads/PrisaRix.msi\n" + hash + "\n60\n1");
            var config = AppConfigUtil.GetAppConfig();
            Assert.Equal(new Version(9, 1, 0, 0), config.AvailableVersion);
            // The http URL comes back as https.
            Assert.Equal("https://updater.example/Downloads/PrisaRix.msi", config.AppUrl);
            Assert.Equal(hash, config.AppHash);
            Assert.Equal(60, config.PollingIntervalMin);
            Assert.True(config.LogEventsToRenvovik);
            Assert.True(AppConfigUtil.UpgradeIsRequired(config));

            // This config has an ftp URL and no fifth line, and GetAppConfig returns null for it.
            StandIns.Serve("noauth/prisarix_appconfig_v1.txt", "9.1.0.0\nftp://updater.example/PrisaRix.msi\n" + hash + "\n60");
            Assert.Null(AppConfigUtil.GetAppConfig());
        }

        [Fact]
        public void BiosAndAppVersionsCompareByNumberNotText()
        {
            // CompareTo returns 1 when this version is newer, 2 when older and 0 when equal.
            // 1.10.0 against 1.9.2 shows that the parts compare as numbers, since as text 1.10
            // sorts before 1.9.
            Assert.Equal(2, new BiosVersion("A05").CompareTo(new BiosVersion("A10")));
            Assert.Equal(1, new BiosVersion("A10").CompareTo(new BiosVersion("A09")));
            Assert.Equal(0, new BiosVersion("A07").CompareTo(new BiosVersion("A07")));
            Assert.Equal(1, new BiosVersion("1.10.0").CompareTo(new BiosVersion("1.9.2")));
            Assert.Equal(2, new BiosVersion("1.9.2").CompareTo(new BiosVersion("1.10.0")));
            Assert.Equal(0, new BiosVersion("1.14.0").CompareTo(new BiosVersion("1.14.0")));
            // Version strings with different numbers of parts, such as 2.0 against 1.99.1, still
            // compare part by part.
            Assert.True(new AppVersionInfo("1.9.0.0").IsLessThan("1.10.0.0"));
            Assert.True(new AppVersionInfo("2.0").IsGreaterThan("1.99.1"));
        }

        [Fact]
        public void SalesCatalogPathsStartAtTheTopLevelItemAndFollowTheLatestLoad()
        {
            // A fresh code each run keeps these items apart from any that other tests made with a
            // code.
            string code = Guid.NewGuid().ToString("N");
            SalesCatalogItem category = null, product = null;
            foreach (string name in new[] { "Laptops", "Notebooks" })
            {
                category = new SalesCatalogItem { Code = code, Name = name };
                product = new SalesCatalogItem { Code = code + "-5430", Name = "Corvane 5430" };
                // The parent is given by code only; the assertions show that after two loads with
                // the same code, both the names and the parent follow the second.
                product.SetParent(code);
            }
            Assert.Equal("Notebooks", category.FullName);
            Assert.Equal("Notebooks/Corvane 5430", product.FullName);
            Assert.Same(category, product.Parent);
        }

        [Fact]
        public void TelemetryRequestIsSignedWithHmacOverTheSortedParameters()
        {
            StandIns.StartServer();
            // The unique marker, sent as ItemName, picks this request out of the recorded
            // telemetry.
            string marker = Guid.NewGuid().ToString("N");
            var evt = new Event { EventType = EventType.DownloadStarted, ApiKey = k.RenvovikApiKey, SecretKey = k.DSK, EventDateTime = DateTime.UtcNow, ItemName = marker };
            Assert.True(RenvovikLogger.LogEvent(evt));

            string line = StandIns.Telemetry(marker).Single(l => l.Contains(marker));
            var parameters = (System.Collections.Generic.Dictionary<string, object>)StandIns.Parse(line)["query"];
            // Rebuilds the signed text from every query parameter except hmac, sorted by key and
            // joined as key=value with '|', e.g. a=1|b=2. The hmac value must be the Base64 of
            // HMAC-SHA256 over that text, keyed with the secret key.
            string hashed = string.Join("|", parameters.Keys.Where(key => key != "hmac").OrderBy(key => key).Select(key => key + "=" + parameters[key]));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(k.DSK)))
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(hashed))), parameters["hmac"]);
            Assert.Equal("DownloadStarted", parameters["eventTypeName"]);
            // The API key travels as a request header, which appears in the recorded line.
            Assert.Contains("\"X-Torritix-RenvovikApiKey\": \"" + k.RenvovikApiKey + "\"", line);
        }

        [Theory]
        [InlineData("proxy.example:8080", "http=http://proxy.example:8080 https=http://proxy.example:8080")]
        [InlineData("http=proxy.example:8080;https=proxy.example:8443", "http=http://proxy.example:8080 https=http://proxy.example:8443")]
        public void BitsIsGivenTheUsersProxyWithAnHttpSchemeForBothProtocols(string proxyServer, string bitsProxy)
        {
            // The SID that the machine file's explorer.exe owner has.
            const string UserSid = "S-1-5-21-3623811015-3361044348-30300820-1001";
            // Writes the proxy under HKEY_USERS for that SID, where the code under test reads the
            // user's proxy setting.
            using (var settings = Microsoft.Win32.Registry.Users.CreateSubKey(UserSid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                settings.SetValue("ProxyServer", proxyServer);
            try
            {
                Assert.Equal(bitsProxy, NetworkUtils.GetBitsFormatedProxyServer());
            }
            finally
            {
                // Deletes the SID's whole subtree without throwing if it is gone, so later tests
                // see no proxy.
                Microsoft.Win32.Registry.Users.DeleteSubKeyTree(UserSid, false);
            }
        }
    }
}
