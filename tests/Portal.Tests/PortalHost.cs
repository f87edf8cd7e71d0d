/*
 * Runs start.sh once and then drives the portal over HTTP and through SQL. Static setup finds the
 * directory holding start.sh, runs the script there and fails unless it exits with 0. Every test
 * class in the "portal" collection shares one instance, so its cookie-keeping client carries the
 * session that Login sets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using Npgsql;
using Xunit;

namespace Portal.Tests
{
    /// <summary>Starts the Portal once with the README's start command and calls it over HTTP.</summary>
    public class PortalHost
    {
        public const string Address = "http://127.0.0.1:8080/";
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Declared after Root because static fields initialise in textual order and Start reads
        /// Root.
        /// </summary>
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
            // Reads all output before waiting, so a full output pipe cannot stall the script while
            // WaitForExit blocks.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        public HttpClient Client { get; } = new HttpClient(new HttpClientHandler { UseCookies = true }) { BaseAddress = new Uri(Address) };

        /// <summary>
        /// Returns the response unchecked, so a test can assert on an error status, as the
        /// transaction test expects 500.
        /// </summary>
        public HttpResponseMessage Get(string path) => Client.GetAsync(path).Result;

        public string GetText(string path) => Text(path, Get(path));

        /// <summary>Posts form fields, as the portal's pages post a form.</summary>
        public string PostText(string path, IDictionary<string, string> form) => Text(path, Client.PostAsync(path, new FormUrlEncodedContent(form)).Result);

        /// <summary>Posts a JSON body.</summary>
        public string PostJson(string path, string json) =>
            Text(path, Client.PostAsync(path, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result);

        static string Text(string path, HttpResponseMessage response)
        {
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, path + ": " + (int)response.StatusCode + " " + text);
            return text;
        }

        /// <summary>Signs in through the sign-in stand-in; later calls carry its session cookie.</summary>
        public void Login(string userCode = "admin") => Assert.Contains("\"success\":true", GetText("Account/Login?userCode=" + userCode));

        /// <summary>Runs SQL on the portal database (RuntimeC) to put in test data; returns the first value.</summary>
        public static object Sql(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["rt"].ConnectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                // Arguments bind as parameters named p0, p1 and so on by position; a null argument
                // is sent as a database NULL.
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// xUnit gives every class in this collection the same PortalHost and runs them one after
    /// another, not in parallel.
    /// </summary>
    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<PortalHost> { }
}
