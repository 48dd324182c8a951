using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ApiServer;
using Microsoft.AspNetCore.Builder;
using Phone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lantero.Tests
{
    /// <summary>
    /// The API replacement on a free loopback port and one phone running the app (the App is
    /// static, so one per test run), started as a user in 上海 with location consent given.
    /// </summary>
    public class PhoneFixture : IDisposable
    {
        public const string Position = "31.2304,121.4737";

        public string Url { get; private set; }

        public Store Store { get; private set; }

        public PhoneHost Phone { get; private set; }

        private readonly WebApplication server;

        public PhoneFixture()
        {
            this.Url = "http://127.0.0.1:" + FreePort() + "/";
            var started = Server.Start(this.Url.TrimEnd('/'), Path.Combine(AppContext.BaseDirectory, "data.json"));
            this.server = started.app;
            this.Store = started.store;
            this.Phone = PhoneHost.Start(this.Url, NewFolder(), Position);
            // The first launch opens the city list; 上海 is the located city (item 0).
            this.Phone.Run("select lls_CityList 0");
        }

        /// <summary>
        /// Runs typed commands as the phone does and returns the page as it then shows.
        /// </summary>
        public string Run(params string[] commands)
        {
            foreach (string c in commands)
            {
                string output = this.Phone.Run(c);
                Assert.False(this.Phone.Exited, "the app exited at: " + c + "\n" + output);
            }
            return this.Phone.Print();
        }

        /// <summary>
        /// A fresh home page, logged out unless a user is given (then that seed user is the stored
        /// user, as after an earlier login).
        /// </summary>
        public string Home(int userId = 0)
        {
            string json;
            lock (this.Store.Lock)
            {
                json = userId == 0 ? null : this.Store.Find("users", userId).ToJsonString();
            }
            Lantero.Mobile.WindowsPhone.App.CurUser = json == null ? null : Lantero.Mobile.WindowsPhone.WPLib.Entity.UserProfile.FromJson(json);
            return this.Run("go /DPMainPage.xaml");
        }

        public T Get<T>(string name) where T : class
        {
            return this.Phone.Get<T>(name);
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lantero-phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            this.server.StopAsync().Wait();
        }
    }

    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture>
    {
    }

    /// <summary>
    /// The phone as its own process (stubs/Phone), for jobs that span a restart or leave the app.
    /// Commands go in on standard input; the returned text is all that the phone printed.
    /// </summary>
    public static class PhoneProcess
    {
        public static string Run(string api, string storage, string answer, params string[] commands)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Phone.dll"));
            psi.ArgumentList.Add("--api");
            psi.ArgumentList.Add(api);
            psi.ArgumentList.Add("--storage");
            psi.ArgumentList.Add(storage);
            psi.ArgumentList.Add("--position");
            psi.ArgumentList.Add(PhoneFixture.Position);
            if (answer != null)
            {
                psi.ArgumentList.Add("--answer");
                psi.ArgumentList.Add(answer);
            }
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                foreach (string c in commands)
                {
                    p.StandardInput.WriteLine(c);
                }
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                }
                return output + err.Result;
            }
        }
    }
}
