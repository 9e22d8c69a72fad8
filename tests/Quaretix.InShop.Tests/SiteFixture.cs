/*
 * Starts the shop site once for the whole "site" test collection, polls Default.aspx until it
 * answers 200 OK, and stops the site again when xUnit disposes the fixture. Tests reach the site
 * through Url, Request, Get and Post, and Get and Post fail the test on any status other than OK.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Quaretix.InShop.Tests
{
    /// <summary>
    /// The shop site started with the README's start script on a free port of 127.0.0.1, stopped after the tests
    /// </summary>
    public class SiteFixture : IDisposable
    {
        private readonly Process _start;
        /// <summary>
        /// Redirects are not followed, so tests see 3xx responses themselves.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };

        public SiteFixture()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output directory to the first directory containing the
            // "start" file.
            while (!File.Exists(Path.Combine(Root, "start")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));

            // Port 0 makes the system pick a free port, which is released right away so the start
            // script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _start = Process.Start(new ProcessStartInfo("bash", "start " + Port)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Redirected output has to be read, or the started process can block once its pipes
            // fill up; these handlers simply discard it.
            _start.OutputDataReceived += (s, e) => { };
            _start.ErrorDataReceived += (s, e) => { };
            _start.BeginOutputReadLine();
            _start.BeginErrorReadLine();

            // Gives the site five minutes. A refused connection surfaces as AggregateException
            // from Result and just means "try again", while an exited start script fails at once.
            var until = DateTime.Now.AddMinutes(5);
            while (true)
            {
                try
                {
                    if (_client.GetAsync(Url("Default.aspx")).Result.StatusCode == HttpStatusCode.OK)
                        break;
                }
                catch (AggregateException)
                {
                }
                if (_start.HasExited || DateTime.Now > until)
                    throw new Exception("the shop did not start on port " + Port);
                Thread.Sleep(1000);
            }
        }

        public string Root { get; }
        public int Port { get; }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + "/" + path;
        }

        public HttpResponseMessage Request(string path)
        {
            return _client.GetAsync(Url(path)).Result;
        }

        public string Get(string path)
        {
            return okBody(path, Request(path));
        }

        public string Post(string path, System.Collections.Generic.Dictionary<string, string> fields)
        {
            return okBody(path, _client.PostAsync(Url(path), new FormUrlEncodedContent(fields)).Result);
        }

        private static string okBody(string path, HttpResponseMessage response)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            // The message carries the body, so a failing page shows its error text in the test
            // output.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + " answered " + response.StatusCode + ": " + body);
            return body;
        }

        /// <summary>
        /// marks a site file as edited now
        /// </summary>
        public void Touch(string sitePath)
        {
            // Sets the file's last write time to now, so code comparing write times, such as
            // GetPhysTemplatePath's lastWrite, sees a newer file.
            File.SetLastWriteTime(Path.Combine(Root, "site", sitePath), DateTime.Now);
        }

        public void Dispose()
        {
            // Runs the stop script and waits up to a minute, then kills the start process if it is
            // still running.
            using (var stop = Process.Start(new ProcessStartInfo("bash", "start stop " + Port) { WorkingDirectory = Root, UseShellExecute = false }))
                stop.WaitForExit(60000);
            if (!_start.HasExited)
                _start.Kill();
            _client.Dispose();
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
