using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows;
using ApiServer;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Microsoft.AspNetCore.Builder;
using Microsoft.Phone.Tasks;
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
                json = userId == 0 ? null : Api.Addresses(this.Store.Find("users", userId).ToJsonString(), this.Url.TrimEnd('/'));
            }
            Lantero.Mobile.WindowsPhone.App.CurUser = json == null ? null : Lantero.Mobile.WindowsPhone.WPLib.Entity.UserProfile.FromJson(json);
            return this.Run("go /DPMainPage.xaml");
        }

        /// <summary>
        /// Runs the user's steps in one go on the app's own slow network (NetworkDAC.Delay), so the
        /// requests that they start are still on their way when the last step runs.
        /// </summary>
        public void DoOnASlowNetwork(Action steps)
        {
            NetworkDAC.Delay = 1;
            try
            {
                this.Phone.Do(steps);
            }
            finally
            {
                NetworkDAC.Delay = 0;
            }
        }

        public T Get<T>(string name) where T : class
        {
            return this.Phone.Get<T>(name);
        }

        /// <summary>
        /// The items that a list, picker or selector of the page shows.
        /// </summary>
        public List<T> Items<T>(string name)
        {
            return PhoneHost.Items(this.Get<UIElement>(name)).Cast<T>().ToList();
        }

        /// <summary>
        /// The last message box shown after the commands (one must be shown).
        /// </summary>
        public string Shown(params string[] commands)
        {
            int before = MessageBox.Log.Count;
            this.Run(commands);
            Assert.True(MessageBox.Log.Count > before, "no message after " + string.Join(", ", commands));
            return MessageBox.Log.Last();
        }

        /// <summary>
        /// Runs the commands with the photo chooser answering a new file that holds the given bytes.
        /// </summary>
        public string RunChoosing(byte[] photo, params string[] commands)
        {
            string before = PhotoChooserTask.NextPhotoFile;
            PhotoChooserTask.NextPhotoFile = Path.Combine(NewFolder(), "photo.jpg");
            File.WriteAllBytes(PhotoChooserTask.NextPhotoFile, photo);
            try
            {
                return this.Run(commands);
            }
            finally
            {
                PhotoChooserTask.NextPhotoFile = before;
            }
        }

        /// <summary>
        /// Copies of the stored rows of a collection, all or those of one user.
        /// </summary>
        public List<JsonObject> Rows(string collection, int userId = 0)
        {
            lock (this.Store.Lock)
            {
                return this.Store.Get(collection).OfType<JsonObject>().Where(r => userId == 0 || (int)r["UserID"] == userId)
                    .Select(r => (JsonObject)r.DeepClone()).ToList();
            }
        }

        /// <summary>
        /// A copy of one stored row.
        /// </summary>
        public JsonObject Find(string collection, int id)
        {
            lock (this.Store.Lock)
            {
                return (JsonObject)this.Store.Find(collection, id).DeepClone();
            }
        }

        /// <summary>
        /// Sets a value in the server's config.
        /// </summary>
        public void SetConfig(string key, object value)
        {
            lock (this.Store.Lock)
            {
                this.Store.Find("config", 0)[key] = JsonValue.Create(value);
            }
        }

        /// <summary>
        /// A user of the calling test alone (no links, no notifications) with a token of its own.
        /// </summary>
        public int NewUser(string prefix, int score = 0, string phone = "")
        {
            lock (this.Store.Lock)
            {
                int id = this.Store.NextId("users");
                this.Store.Get("users").Add(new JsonObject
                {
                    ["ID"] = id, ["UserID"] = id, ["Email"] = prefix + "-" + id + "@example.com", ["Password"] = "123456",
                    ["NickName"] = prefix + "用户" + id, ["Avatar"] = "", ["Level"] = CheckinEndpoints.LevelOf(score), ["Score"] = score,
                    ["UserPower"] = 0, ["FeedFlag"] = 0, ["Phone"] = phone, ["CityID"] = 1, ["Token"] = prefix + "-token-" + Guid.NewGuid().ToString("N")
                });
                return id;
            }
        }

        /// <summary>
        /// A restaurant of the calling test alone, named name + id, in no city the app lists (so no
        /// shop list shows it), without reviews, photos or check-ins, with the given mayor (0 none).
        /// </summary>
        public int NewShop(string name, double lat = 31.23, double lng = 121.47, int mayor = 0)
        {
            lock (this.Store.Lock)
            {
                int id = this.Store.NextId("shops");
                this.Store.Get("shops").Add(new JsonObject
                {
                    ["ID"] = id, ["Name"] = name + id, ["BranchName"] = "", ["CityID"] = 99, ["ShopType"] = 10, ["Status"] = 0,
                    ["ShopPower"] = 35, ["PhoneNo"] = "", ["Address"] = "测试路1号", ["Latitude"] = lat, ["Longitude"] = lng,
                    ["DefaultPic"] = "/photo/t.jpg", ["Extra"] = new JsonArray(), ["DishTags"] = "", ["PromoID"] = 0,
                    ["MayorID"] = mayor, ["MayorTime"] = new DateTime(2012, 5, 1).AddMinutes(id).ToString("s")
                });
                return id;
            }
        }

        /// <summary>
        /// What the server answers for an address or a path on it (the answer must be 200 OK).
        /// </summary>
        public byte[] Fetch(string url)
        {
            using (HttpClient http = new HttpClient())
            {
                HttpResponseMessage answer = http.GetAsync(new Uri(new Uri(this.Url), url)).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                return answer.Content.ReadAsByteArrayAsync().Result;
            }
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
        public static string Run(string api, string storage, string[] options, params string[] commands)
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
            foreach (string option in options ?? new string[0])
            {
                psi.ArgumentList.Add(option);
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
