using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EldaNex.ApiServer;
using EldaNex.Host;
using EldaNex.Services;
using EldaNex.Views;
using Lottie.Forms;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaNex.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The web-service stand-in on a free loopback port, with the app pointed at it, animations
    /// short and the device's documents folder in a fresh temporary folder.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        private WebApplication _server;

        public StringWriter Mail { get; } = new StringWriter();
        public string Address { get; private set; }
        public string Documents { get; private set; }

        public async Task InitializeAsync()
        {
            _server = ApiServerApp.Create("http://127.0.0.1:0", TextWriter.Synchronized(Mail));
            await _server.StartAsync();
            Address = _server.Urls.First() + "/";
            ApiServices.BaseAddress = Address;
            AnimationView.PlaybackTime = TimeSpan.FromMilliseconds(300);
            Documents = Directory.CreateTempSubdirectory("eldanex-home").FullName;
            Environment.SetEnvironmentVariable("HOME", Documents);
        }

        public async Task DisposeAsync() => await _server.DisposeAsync();

        /// <summary>Opens the confirmation link the service mailed to this address.</summary>
        public async Task ConfirmAsync(string email)
        {
            var match = Regex.Matches(Mail.ToString(), "Mail to " + Regex.Escape(email) + @":.* (http\S+)").Last();
            using var client = new HttpClient();
            (await client.GetAsync(match.Groups[1].Value)).EnsureSuccessStatusCode();
        }

        /// <summary>A client of the web service, sending this bearer token when one is given.</summary>
        public HttpClient Api(string token = null)
        {
            var client = new HttpClient { BaseAddress = new Uri(Address) };
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        /// <summary>The service's token for this account, or null when it refuses one.</summary>
        public async Task<string> TokenAsync(string email, string password)
        {
            var response = await Api().PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = email,
                ["password"] = password
            }));
            return response.IsSuccessStatusCode ? (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"] : null;
        }

        /// <summary>The texts the screen shows (labels, links, entries).</summary>
        public static List<string> Texts(Phone phone) => phone.Screen().Select(c => c.Text).ToList();

        /// <summary>Starts the app and waits for the launch screen to hand over to MainView.</summary>
        public static async Task<Phone> StartAsync()
        {
            var phone = Phone.Start();
            await phone.WaitForPageAsync<MainView>();
            return phone;
        }

        /// <summary>Registers through RegisterView (from the login menu) and answers its alert.</summary>
        public static async Task RegisterAsync(Phone phone, string email, string password)
        {
            phone.Tap("Login");
            await phone.WaitForPageAsync<LoginView>();
            phone.Tap("Register");
            await phone.WaitForPageAsync<RegisterView>();
            await FillRegisterAsync(phone, email, password, password);
            var alert = await phone.WaitForAlertAsync();
            Assert.Equal("Confirm your email", alert.Title);
            alert.Answer(true);
            await phone.WaitForPageAsync<LoginView>();
        }

        public static async Task FillRegisterAsync(Phone phone, string email, string password, string confirmPassword)
        {
            phone.Enter("Email:", email);
            phone.Enter("Password:", password);
            phone.Enter("Confirm password:", confirmPassword);
            phone.Tap("I accept the Terms And Conditions and the Privacy Policy");
            phone.Tap("Register");
            await phone.SettleAsync();
        }

        /// <summary>Logs in through NormalLoginView, starting from LoginView.</summary>
        public static async Task LoginAsync(Phone phone, string email, string password)
        {
            phone.Tap("Login with email");
            await phone.WaitForPageAsync<NormalLoginView>();
            phone.Enter("Email:", email);
            phone.Enter("Password:", password);
            phone.Tap("Login");
            await phone.SettleAsync();
        }

        /// <summary>A new confirmed account, signed in on UserHomeView.</summary>
        public async Task<Phone> SignedInAsync(string email, string password = "Secret-123")
        {
            var phone = await StartAsync();
            await RegisterAsync(phone, email, password);
            await ConfirmAsync(email);
            await LoginAsync(phone, email, password);
            await phone.WaitForPageAsync<UserHomeView>();
            return phone;
        }

        public static string NewEmail(string name) => name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
    }

    /// <summary>The web service's JSON, in the app's own form (Newtonsoft).</summary>
    public static class ApiJson
    {
        public static async Task<JToken> GetJsonAsync(this HttpClient api, string path) => JToken.Parse(await api.GetStringAsync(path));

        public static async Task SendJsonAsync(this HttpClient api, HttpMethod method, string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            (await api.SendAsync(new HttpRequestMessage(method, path) { Content = content })).EnsureSuccessStatusCode();
        }
    }
}
