/*
 * Checks the launcher model in isolation. The XML server-list serializer writes an array to a
 * StringWriter and reads it back through a StringReader. An expiration model built for one
 * expiration kind must ignore an update of the other kind.
 */
using System.IO;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Model.Serialization;
using TradePlatformAdapter.Objects;
using Xunit;

namespace SelveRo.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ServerListRoundTrips()
        {
            var serializer = new XmlServerDataSerializer();
            var writer = new StringWriter();
            // The two entries have different names and ports, so the read-back names and the
            // second address show the array comes back in order, not just with the right count.
            serializer.Serialize(writer, new[] { new ServerData { Name = "Main", Address = "net.tcp://127.0.0.1:1/A" }, new ServerData { Name = "Backup", Address = "net.tcp://127.0.0.1:2/B" } });

            ServerData[] servers = serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(new[] { "Main", "Backup" }, new[] { servers[0].Name, servers[1].Name });
            Assert.Equal("net.tcp://127.0.0.1:2/B", servers[1].Address);
        }

        [Fact]
        public void EmptyServerListReadsAsEmpty()
        {
            var serializer = new XmlServerDataSerializer();
            var writer = new StringWriter();
            // A zero-length array must read back as an empty array, not null and not an error.
            serializer.Serialize(writer, new ServerData[0]);

            Assert.Empty(serializer.Deserialize(new StringReader(writer.ToString())));
        }

        [Fact]
        public void ExpirationKeepsItsKindOnUpdateWithTheOtherKind()
        {
            var model = new BinaryExpirationModel(new BinaryExpirationInfo { Symbol = "EURUSD", PeriodSeconds = 60 });

            model.Update(new BinaryRangeExpirationInfo { Symbol = "GBPUSD", PeriodSeconds = 300 });

            Assert.Equal(BinaryExpirationType.Binary, model.ExpirationType);
            Assert.Null(model.RangeExpiration);
            Assert.Equal(60, model.PeriodSeconds);
        }
    }
}
