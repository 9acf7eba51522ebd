/*
 * Tests Updates against a local HttpListener that answers exactly once. The tests cover fetching
 * the version file, remembering the last answer in the profile, a failing fetch that keeps that
 * answer, and comparing version strings. Each fact starts with a fresh profile through
 * Temp.Profil, so remembered answers don't carry over between tests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MelneTro.Tests
{
    public class UpdatesTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. The listener stops at once so the port can be taken
        /// by HttpListener, or left with nobody listening on it.
        /// </summary>
        private static int FreierPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Fragt Updates.Abfragen gegen einen Lauscher auf 127.0.0.1, der einmal antwortet.</summary>
        private static UpdateInfo Abfragen(string json)
        {
            var adresse = "http://127.0.0.1:" + FreierPort() + "/";
            using (var lauscher = new HttpListener())
            {
                lauscher.Prefixes.Add(adresse);
                lauscher.Start();
                // GetContext blocks until Updates.Abfragen connects, so the single response has to
                // be served from a background task.
                var antwort = Task.Run(() =>
                {
                    var k = lauscher.GetContext();
                    var daten = Encoding.UTF8.GetBytes(json);
                    k.Response.OutputStream.Write(daten, 0, daten.Length);
                    k.Response.Close();
                });
                Updates.Adresse = adresse + "version.json";
                var info = Updates.Abfragen();
                // Waiting ensures the response was written, and lets an error in the task surface
                // before the listener is disposed.
                antwort.Wait();
                return info;
            }
        }

        [Fact]
        public void DieNeuesteVersionWirdAbgefragtUndGemerkt()
        {
            Temp.Profil();
            bool fehlgeschlagen;
            // In an empty profile nothing is remembered yet, and the out flag is expected to
            // report that as a failure.
            Assert.Null(Updates.Gemerkt(out fehlgeschlagen));
            Assert.True(fehlgeschlagen);

            var info = Abfragen("{\"version\": \"0.5\", \"seite\": \"https://example.org/neu\"}");
            Assert.Equal("0.5", info.Version);
            Assert.Equal("https://example.org/neu", info.Seite);

            var gemerkt = Updates.Gemerkt(out fehlgeschlagen);
            Assert.False(fehlgeschlagen);
            Assert.Equal("0.5", gemerkt.Version);
            Assert.Equal("https://example.org/neu", gemerkt.Seite);
        }

        [Fact]
        public void EineGescheiterteAbfrageWirftUndBehaeltDieLetzteAntwort()
        {
            Temp.Profil();
            Abfragen("{\"version\": \"0.5\", \"seite\": \"https://example.org/neu\"}");

            // A port freed just before has no listener, so the request is expected to fail with a
            // WebException.
            Updates.Adresse = "http://127.0.0.1:" + FreierPort() + "/version.json";
            Assert.Throws<WebException>(() => Updates.Abfragen());

            bool fehlgeschlagen;
            // After the failed fetch the flag is true, yet the answer from the earlier successful
            // fetch is still returned.
            var gemerkt = Updates.Gemerkt(out fehlgeschlagen);
            Assert.True(fehlgeschlagen);
            Assert.Equal("0.5", gemerkt.Version);
        }

        /// <summary>
        /// Parts are compared as numbers: 0.10 is newer than 0.4 because 10 &gt; 4. 0.4.1 is newer
        /// than 0.4, but 0.4.0 is not. A v prefix or null gives false.
        /// </summary>
        [Theory]
        [InlineData("0.10", "0.4", true)]
        [InlineData("0.4.1", "0.4", true)]
        [InlineData("0.4.0", "0.4", false)]
        [InlineData("0.3", "0.4", false)]
        [InlineData("v0.5", "0.4", false)]
        [InlineData(null, "0.4", false)]
        public void IstNeuerVergleichtZahlFuerZahl(string neu, string alt, bool erwartet)
        {
            Assert.Equal(erwartet, Updates.IstNeuer(neu, alt));
        }
    }
}
