/*
 * Fetches the published build description as JSON from a fixed URL and maps it to
 * RemixOSPlayerVersion; GetTorrentFile then downloads the torrent named there and checks it
 * against the expected SHA-1. Web failures become one of two exceptions: ServerFailureException
 * when the server answered with a failing status, and InternetConnectionException otherwise.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace RemixOSPlayer
{
    class UpdateChecker
    {
        /// <summary>
        /// One parsed config entry. torrentSha1sum must be lowercase hex with no separators to
        /// match the check in GetTorrentFile.
        /// </summary>
        public class RemixOSPlayerVersion
        {
            public Version version;
            public String remixOSVersion;
            public String torrentUrl;
            public String buildNumber;
            public long size;
            public long totalUncompressedSize;
            public String sha1sum;
            public String torrentSha1sum;
            public String description;
            public String releaseDate;
        }


        public class InternetConnectionException : Exception
        {
            public InternetConnectionException() {}
        }

        public class ServerFailureException : Exception
        {
            public ServerFailureException(String message) : base(message) {}
        }

        /// <summary>
        /// Returns null when size is not a whole number. A version string that Version can't parse
        /// throws FormatException, which Check reports as a server failure. totalUncompressedSize
        /// is optional and stays 0 when it is absent or not a number.
        /// </summary>
        public static RemixOSPlayerVersion ParseJson(String json)
        {
            JObject job = JObject.Parse(json);
            RemixOSPlayerVersion remixOSPlayerVersion = new RemixOSPlayerVersion();
            remixOSPlayerVersion.version = new Version(job["version"].ToString());
            remixOSPlayerVersion.remixOSVersion = job["remixOSVersion"].ToString();
            remixOSPlayerVersion.torrentUrl = job["torrentUrl"].ToString();
            remixOSPlayerVersion.buildNumber = job["buildNumber"].ToString();
            if (!Int64.TryParse(job["size"].ToString(), out remixOSPlayerVersion.size))
            {
                return null;
            }
            if (job["totalUncompressedSize"] != null && !Int64.TryParse(job["totalUncompressedSize"].ToString(), out remixOSPlayerVersion.totalUncompressedSize))
            {
                remixOSPlayerVersion.totalUncompressedSize = 0;
            }
            remixOSPlayerVersion.sha1sum = job["sha1sum"].ToString();
            remixOSPlayerVersion.torrentSha1sum = job["torrentSha1sum"].ToString();
            remixOSPlayerVersion.description = job["description"].ToString();
            remixOSPlayerVersion.releaseDate = job["releaseDate"].ToString();
            return remixOSPlayerVersion;
        }

        /// <summary>
        /// Always throws. 503, 500, 403 and 404 become ServerFailureException carrying the status
        /// description. Any other status, a missing response or a null exception becomes
        /// InternetConnectionException. The response is closed before throwing.
        /// </summary>
        private static void HandleWebException(WebException e)
        {
            if (e != null)
            {
                HttpWebResponse r = (HttpWebResponse)e.Response;
                if (r != null)
                {
                    HttpStatusCode code = r.StatusCode;
                    String description = r.StatusDescription;
                    r.Close();
                    switch (code)
                    {
                        case (HttpStatusCode.ServiceUnavailable):
                        case (HttpStatusCode.InternalServerError):
                        case (HttpStatusCode.Forbidden):
                        case (HttpStatusCode.NotFound):
                            throw new ServerFailureException(description);
                        default:
                            throw new InternetConnectionException();
                    }

                }
                else
                {
                    throw new InternetConnectionException();
                }
            }
            else
            {
                throw new InternetConnectionException();
            }
        }

        public static void GetTorrentFile(RemixOSPlayerVersion remixOSPlayerVersion, String filePath)
        {
            try
            {
                using (Stream stream = WebRequest.Create(remixOSPlayerVersion.torrentUrl).
                                      GetResponse().GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // CreateNew throws if filePath already exists, so an earlier download has
                        // to be removed first.
                        using (FileStream fileStream = new FileStream(filePath, FileMode.CreateNew))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }
            }
            catch (WebException e)
            {
                HandleWebException(e);
            }

            // Reached only after a completed download, since HandleWebException always throws.
            using (Stream s = File.OpenRead(filePath))
            {
                SHA1CryptoServiceProvider sha1sumProvider = new SHA1CryptoServiceProvider();
                byte[] hash = sha1sumProvider.ComputeHash(s);
                // BitConverter prints the 20-byte hash as dash-separated uppercase pairs such as
                // "0A-1B-..."; removing the dashes and lower-casing gives the 40-character form
                // compared here. On a mismatch the downloaded file stays on disk.
                if (!BitConverter.ToString(hash).Replace("-", "").ToLower().Equals(remixOSPlayerVersion.torrentSha1sum))
                {
                    throw new ServerFailureException("torrent sha1sum check fail");
                }
            }
        }

        public static RemixOSPlayerVersion Check()
        {
            String url = @"https://config.updates.example/RemixOSPlayer/remixemu/windows/config.json";

            try
            {
                WebRequest request = WebRequest.Create(url);
                // One-second limit, so a slow server ends in a WebException with no response and
                // therefore InternetConnectionException.
                request.Timeout = 1000;

                using (Stream stream = request.GetResponse().GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string json = reader.ReadToEnd();
                        return ParseJson(json);
                    }
                }
            }
            catch (WebException e)
            {
                HandleWebException(e);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                // Malformed JSON and bad number or version formats are both reported as
                // ServerFailureException, each with its own message.
                throw new ServerFailureException("json parse failure");   
            }
            catch (FormatException)
            {
                throw new ServerFailureException("json format error");
            }

            return null;
        }
    }
}
