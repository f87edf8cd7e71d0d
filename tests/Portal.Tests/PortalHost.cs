using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Xunit;

namespace Portal.Tests
{
    /// <summary>Starts the Portal once with the README's start command and calls it over HTTP.</summary>
    public class PortalHost
    {
        public const string Address = "http://127.0.0.1:8080/";
        public static readonly string Root = FindRoot();
        static readonly object started = Start();

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static object Start()
        {
            var p = Process.Start(new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        public HttpClient Client { get; } = new HttpClient(new HttpClientHandler { UseCookies = true }) { BaseAddress = new Uri(Address) };

        public HttpResponseMessage Get(string path) => Client.GetAsync(path).Result;

        public string GetText(string path)
        {
            var response = Get(path);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, path + ": " + (int)response.StatusCode + " " + text);
            return text;
        }
    }

    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<PortalHost> { }
}
