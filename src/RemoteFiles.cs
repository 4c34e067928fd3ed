/*
 * Wraps one shared HttpClient that fetches paths relative to a base URL taken from the environment
 * or from a default. Get reads a whole response as UTF-8 text and blocks until it arrives.
 * DownloadAndSaveAsync streams a response into a file, and LoadDriverVersions parses the server's
 * index.json into a sorted list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NVCleanstall
{
    public static class RemoteFiles
    {
        // DOWNLOAD_SERVER points the program at another server, such as a local stand-in.
        static readonly string baseUrl = Environment.GetEnvironmentVariable("DOWNLOAD_SERVER") ?? "http://downloads.example/";
        static readonly HttpClient client;
        static RemoteFiles()
        {
            ServicePointManager.DefaultConnectionLimit = 10;
            client = new HttpClient();
        }

        static public string Get(string url)
        {
            // .Result blocks the caller until the whole body has arrived; a non-success status
            // throws HttpRequestException.
            var response = client.GetAsync(baseUrl + url).Result;
            response.EnsureSuccessStatusCode();
            byte[] data = response.Content.ReadAsByteArrayAsync().Result;
            return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        }

        static public async Task DownloadAndSaveAsync(string url, string filename)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams into the
            // file instead of being buffered in memory first.
            using (var response = await client.GetAsync(baseUrl + url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");

                using (var streamToReadFrom = await response.Content.ReadAsStreamAsync())
                using (Stream streamToWriteTo = File.Open(filename, FileMode.Create))
                {
                    await streamToReadFrom.CopyToAsync(streamToWriteTo);
                }
            }
        }

        public static List<DriverVersion> LoadDriverVersions()
        {
            var versions = JsonConvert.DeserializeObject<List<DriverVersion>>(RemoteFiles.Get("index.json"));
            // Orders the list by DriverVersion's own comparison.
            versions.Sort();
            return versions;
        }
    }
}
