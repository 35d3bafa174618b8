using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Brivelix.Sync.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the update catalog, the event log and the server's errors.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Sixty-four lower-case hex digits, the length of a SHA-256 digest in hex.
        /// </summary>
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void CatalogMustNameAWindowsPackageWithSizeHashAndVersion()
        {
            Assert.Equal("1.2.0", Updates.Parse("{\"version\":\"1.2.0\",\"platform\":\"windows-x64\",\"sha256\":\"" + Hash + "\",\"bytes\":10}").version);
            // Each entry spoils one field of the accepted one: the platform, the hash case, a zero
            // size, a leading zero in the version, or a two-part version.
            foreach (string json in new[] {
                "{\"version\":\"1.2.0\",\"platform\":\"linux-x64\",\"sha256\":\"" + Hash + "\",\"bytes\":10}",
                "{\"version\":\"1.2.0\",\"platform\":\"windows-x64\",\"sha256\":\"" + Hash.ToUpperInvariant() + "\",\"bytes\":10}",
                "{\"version\":\"1.2.0\",\"platform\":\"windows-x64\",\"sha256\":\"" + Hash + "\",\"bytes\":0}",
                "{\"version\":\"01.2.0\",\"platform\":\"windows-x64\",\"sha256\":\"" + Hash + "\",\"bytes\":10}",
                "{\"version\":\"1.2\",\"platform\":\"windows-x64\",\"sha256\":\"" + Hash + "\",\"bytes\":10}" })
                Assert.Throws<InvalidDataException>(() => Updates.Parse(json));
        }

        [Fact]
        public void UpdateCheckIsDueAfterSixHoursOrWhenTheClockWentBack()
        {
            DateTime now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
            // A zero tick count for the last check makes a check due at once.
            Assert.True(Updates.Due(now, 0));
            Assert.False(Updates.Due(now, now.AddHours(-5).Ticks));
            // Exactly six hours is already due; five hours before is not.
            Assert.True(Updates.Due(now, now.AddHours(-6).Ticks));
            // A last check one minute ahead of now means the clock went back, which also makes a
            // check due.
            Assert.True(Updates.Due(now, now.AddMinutes(1).Ticks));
        }

        [Fact]
        public void LogKeepsTheNewest100AndSkipsARepeat()
        {
            DateTime time = new DateTime(2026, 12, 1, 12, 0, 0);
            // Appends entries 0 to 99 in order; Append puts the newest first.
            string[] log = Enumerable.Range(0, 100).Aggregate(new string[0], (previous, i) => Diagnostics.Append(previous, "Envio", "arquivo " + i, time));
            Assert.Equal(100, log.Length);
            Assert.Equal("2026-12-01 12:00:00 | Envio · arquivo 99", log[0]);
            // Appending the same category and text as the newest entry returns the very same
            // array, even a minute later.
            Assert.Same(log, Diagnostics.Append(log, "Envio", "arquivo 99", time.AddMinutes(1)));
            // A 101st entry drops the oldest, entry 0, so entry 1 becomes the last.
            Assert.Equal("2026-12-01 12:00:00 | Envio · arquivo 1", Diagnostics.Append(log, "Envio", "novo", time).Last());
        }

        [Fact]
        public void ServerRefusalsBecomeApiErrorsWithTheServersReason()
        {
            Machine.Clear(); // starts the stand-in server
            ApiError wrongCode = Assert.Throws<ApiError>(() => Store.Post("pair", new { companyCode = Machine.Company, activationCode = "errado", credential = "x" }, null));
            Assert.Equal("Código da empresa ou do sincronizador inválido.", wrongCode.Message);
            Assert.Equal(401, Assert.Throws<ApiError>(() => Store.Post("contact", new { }, "desconhecida")).Code);

            string secret = Store.NewSecret();
            Store.Post("pair", new { companyCode = Machine.Company, activationCode = Machine.Activation, credential = secret }, null);
            ApiError invalid = Assert.Throws<ApiError>(() => Store.Post("load", new { file = Convert.ToBase64String(new byte[] { 0xff, 0xfe }) }, secret));
            Assert.Equal(422, invalid.Code);
            Assert.Equal("INVALID_PRODUCT_FILE", invalid.Reason);
            Assert.Equal("HTTP 404", Assert.Throws<ApiError>(() => Store.Post("desconhecida", new { }, secret)).Message);
        }
    }
}
