/*
 * Tests for UpdateChecker that stand up a TestServer answering every request through a reply
 * callback, then call Check, ParseJson and GetTorrentFile against it. Check is exercised for a
 * well-formed config, a non-numeric size, bad bodies or statuses, and an unreachable proxy, while
 * GetTorrentFile is tested on both a matching and a mismatching torrent checksum.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace RemixOSPlayer.Tests
{
    public class UpdateCheckerTests
    {
        private const string Torrent = "d4:infod4:name4:teste";
        private const string TorrentSha1 = "6304e8d9f4853b1b60262a3626f161041f76931b";

        // Mono compiles its web and TLS code on first use, which can take most of the second that Check allows; one request does it first.
        static UpdateCheckerTests()
        {
            using (new TestServer(url => TestServer.Reply(200, "")))
            {
                WebRequest.Create("https://config.updates.example/").GetResponse().Close();
            }
        }

        /// <summary>
        /// Inserts size into the JSON text exactly as given, so Config("1048576") yields
        /// "size":1048576 while Config("\"big\"") yields a quoted string.
        /// </summary>
        private static string Config(string size)
        {
            return "{\"version\":\"2.0.0\",\"remixOSVersion\":\"3.0.207\",\"torrentUrl\":\"http://config.updates.example/new.torrent\"," +
                   "\"buildNumber\":\"207\",\"size\":" + size + ",\"sha1sum\":\"ab\",\"torrentSha1sum\":\"" + TorrentSha1 + "\"," +
                   "\"description\":\"Faster\",\"releaseDate\":\"2026-12-01\"}";
        }

        [Fact]
        public void Check_ParsesTheServersConfig()
        {
            using (TestServer server = new TestServer(url => TestServer.Reply(200, Config("1048576"))))
            {
                UpdateChecker.RemixOSPlayerVersion latest = UpdateChecker.Check();
                Assert.Equal(new Version(2, 0, 0), latest.version);
                Assert.Equal("http://config.updates.example/new.torrent", latest.torrentUrl);
                Assert.Equal(1048576, latest.size);
                Assert.Equal("2026-12-01", latest.releaseDate);
                // The first recorded request shows that Check asks for this fixed https config
                // path, with port 443 written out.
                Assert.Equal("https://config.updates.example:443/RemixOSPlayer/remixemu/windows/config.json", server.Requests.Take().Item1);
            }
        }

        [Fact]
        public void Check_GivesNullForASizeThatIsNoNumber()
        {
            // A size that is a JSON string rather than a number makes Check return null instead of
            // throwing.
            using (new TestServer(url => TestServer.Reply(200, Config("\"big\""))))
            {
                Assert.Null(UpdateChecker.Check());
            }
        }

        /// <summary>
        /// Malformed JSON under a 200 status and an empty 404 reply are both expected to surface as
        /// ServerFailureException.
        /// </summary>
        [Theory]
        [InlineData(200, "{not json")]
        [InlineData(404, "")]
        public void Check_FailsWithServerFailure(int status, string body)
        {
            using (new TestServer(url => TestServer.Reply(status, body)))
            {
                Assert.Throws<UpdateChecker.ServerFailureException>(() => UpdateChecker.Check());
            }
        }

        [Fact]
        public void Check_FailsWithInternetConnectionWhenNothingListens()
        {
            IWebProxy oldProxy = WebRequest.DefaultWebProxy;
            // Pointing the process-wide proxy at a free port where nothing listens makes the
            // connection fail, which Check must report as InternetConnectionException.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", TestServer.FreePort());
            try
            {
                Assert.Throws<UpdateChecker.InternetConnectionException>(() => UpdateChecker.Check());
            }
            finally
            {
                // DefaultWebProxy is shared static state, so it is restored even when the
                // assertion fails.
                WebRequest.DefaultWebProxy = oldProxy;
            }
        }

        [Fact]
        public void GetTorrentFile_SavesTheTorrentAndChecksItsSha1()
        {
            string path = Path.GetTempFileName();
            // GetTempFileName creates an empty file, so it is deleted to let GetTorrentFile write
            // the file itself.
            File.Delete(path);
            using (new TestServer(url => TestServer.Reply(200, Torrent)))
            {
                UpdateChecker.RemixOSPlayerVersion latest = UpdateChecker.ParseJson(Config("1"));
                UpdateChecker.GetTorrentFile(latest, path);
                Assert.Equal(Torrent, File.ReadAllText(path));

                File.Delete(path);
                // A checksum that cannot match the served bytes must make GetTorrentFile throw
                // ServerFailureException.
                latest.torrentSha1sum = "0000";
                Assert.Throws<UpdateChecker.ServerFailureException>(() => UpdateChecker.GetTorrentFile(latest, path));
            }
            File.Delete(path);
        }
    }
}
