/*
 * Checks the app's implant flows end to end: an SOS scan that shows an owner's public data,
 * registering and logging in by implant, account settings opened by implant or password, saving
 * account fields, changing the password, swapping the implant, and the About page with its links.
 * An implant is a random tag id; ScanAsync opens a scan page and touches the tag to the phone's
 * NFC reader, and the service keeps it in the Hex form. Tests set up and check server data through
 * the small HTTP helpers at the end, and the multi-step helpers start and end on named pages so
 * they can be chained in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EldaNex.Host;
using EldaNex.Views;
using Lottie.Forms;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace EldaNex.Tests
{
    /// <summary>
    /// Sharing the "app" collection keeps this class from running beside AccountTests; it changes
    /// the static AnimationView.PlaybackTime, the process-wide Console output and Settings, which
    /// both would see.
    /// </summary>
    [Collection("app")]
    public class ImplantTests
    {
        private const string Password = "Secret-123";
        private readonly ServiceFixture _fixture;

        public ImplantTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task SosScanShowsTheOwnersPublicDataOrSendsBackWhenNoOneIsFound()
        {
            var tag = NewTag();
            var email = ServiceFixture.NewEmail("sos");
            using var phone = await ServiceFixture.StartAsync();
            await RegisterWithImplantAsync(phone, email, tag);
            var token = await TokenAsync(email);
            var user = await UserAsync(email);
            // The SOS page is expected to show public data only, so the owner's public record, one
            // allergy and one medication are written through the API with the owner's token before
            // the scan.
            var data = await GetAsync("api/PublicLorsaniaUsers?userId=" + user["UserId"]);
            data["ContactName"] = "Ada Lovelace";
            data["BloodType"] = 7; // AB_NEG
            await SendAsync(HttpMethod.Put, "api/PublicLorsaniaUsers/" + data["Id"], data, token);
            await SendAsync(HttpMethod.Post, "api/PublicAllergies", new { Id = Guid.NewGuid().ToString(), Allergy = "Penicillin" }, token);
            await SendAsync(HttpMethod.Post, "api/PublicMedications", new { Id = Guid.NewGuid().ToString(), Medication = "Insulin" }, token);
            phone.Back();
            await phone.WaitForPageAsync<MainView>();

            await ScanAsync<SOSScanView>(phone, "SOS", tag);
            var info = await phone.WaitForPageAsync<PublicSOSInfoView>();

            // The scan page is gone from the stack once the data shows, so Back returns straight
            // to MainView.
            Assert.Equal(new[] { typeof(MainView), typeof(PublicSOSInfoView) },
                await phone.Run(() => info.Navigation.NavigationStack.Select(p => p.GetType()).ToArray()));
            // Texts collects what the current page shows; the blood type stored as 7 above is
            // expected to read AB-.
            var shown = ServiceFixture.Texts(phone);
            Assert.Contains("Ada Lovelace", shown);
            Assert.Contains("AB-", shown);
            Assert.Contains("Penicillin", shown);
            Assert.Contains("Insulin", shown);

            phone.Back();
            await phone.WaitForPageAsync<MainView>();
            // A fresh tag belongs to nobody, so this scan ends in an alert and back on MainView.
            await ScanAsync<SOSScanView>(phone, "SOS", NewTag());
            await ExpectAlertAsync(phone, "User not found");
            await phone.WaitForPageAsync<MainView>();

            // No tag is touched after this tap, so the scan page runs its playback at whatever
            // PlaybackTime holds outside ScanAsync, and the test expects the Not found alert once
            // it has waited in vain.
            phone.Tap("SOS");
            await ExpectAlertAsync(phone, "Not found");
            await phone.WaitForPageAsync<MainView>();
        }

        [Fact]
        public async Task AnUnknownImplantRegistersAndAKnownOneLogsInWithThePassword()
        {
            var tag = NewTag();
            var email = ServiceFixture.NewEmail("implant");
            using var phone = await ServiceFixture.StartAsync();

            await RegisterWithImplantAsync(phone, email, tag);
            // The service keeps the scanned tag as the user's ImplantId in Hex form, for example
            // 04-A1-B2-... for a tag starting with those bytes.
            Assert.Equal(Hex(tag), (string)(await UserAsync(email))["ImplantId"]);

            await _fixture.ConfirmAsync(email);
            // Once the email is confirmed, the known tag leads to ImplantLoginView, which asks for
            // the password alone.
            await ScanAsync<LoginScanView>(phone, "Scan implant", tag);
            await phone.WaitForPageAsync<ImplantLoginView>();
            phone.Enter("Password:", "wrong");
            phone.Tap("Continue");
            await ExpectAlertAsync(phone, "Error", "Invalid password.");
            phone.Enter("Password:", Password);
            phone.Tap("Continue");

            var home = await phone.WaitForPageAsync<UserHomeView>();
            // As with email login, the home page becomes the NavigationPage's root.
            Assert.Same(home, await phone.Run(() => ((NavigationPage)phone.App.MainPage).RootPage));
        }

        [Fact]
        public async Task AccountSettingsShowTheAccountAndOpenEditingOnlyForItsImplantOrPassword()
        {
            var tag = NewTag();
            var email = ServiceFixture.NewEmail("settings");
            using var phone = await SignedInWithImplantAsync(email, tag);
            var user = await UserAsync(email);
            user["Name"] = "Ada Lovelace";
            user["PhoneNumber"] = "555-0199";
            // DateOfBirth goes in as an ISO string; the page is expected to show it in this
            // machine's short date format, as ToShortDateString gives it.
            user["DateOfBirth"] = "1990-05-17T00:00:00";
            await SendAsync(HttpMethod.Put, "api/LorsaniaUsers/" + user["Id"], user, await TokenAsync(email));

            await AccountSettingsAsync(phone);
            var shown = ServiceFixture.Texts(phone);
            Assert.Contains("Ada Lovelace", shown);
            Assert.Contains(new DateTime(1990, 5, 17).ToShortDateString(), shown);
            Assert.Contains(email, shown);
            Assert.Contains("555-0199", shown);
            Assert.Contains(Hex(tag), shown);

            // Editing opens only for the account's own tag: a fresh one brings Invalid implant and
            // leaves AccountSettingsView open, the right one opens the edit page.
            await ScanAsync<AccountSettingsScanView>(phone, "Scan to Edit", NewTag());
            await ExpectAlertAsync(phone, "Invalid implant");
            await phone.WaitForPageAsync<AccountSettingsView>();
            await ScanAsync<AccountSettingsScanView>(phone, "Scan to Edit", tag);
            await phone.WaitForPageAsync<AccountSettingsEditView>();

            phone.Back();
            await phone.WaitForPageAsync<AccountSettingsView>();
            // The password route opens the same edit page without any tag.
            phone.Tap("No implant edit");
            await phone.WaitForPageAsync<AccountSettingsNoImplantView>();
            phone.Enter("Password:", "wrong");
            phone.Tap("Continue");
            await ExpectAlertAsync(phone, "Error", "Invalid password.");
            phone.Enter("Password:", Password);
            phone.Tap("Continue");
            await phone.WaitForPageAsync<AccountSettingsEditView>();
        }

        [Fact]
        public async Task SavingTheAccountStoresItsFieldsAndTheNewEmailLogsIn()
        {
            var email = ServiceFixture.NewEmail("edit");
            var newEmail = ServiceFixture.NewEmail("edited");
            var taken = ServiceFixture.NewEmail("taken");
            // This address is registered over HTTP first, so saving the account with it as the new
            // email is expected to fail.
            await SendAsync(HttpMethod.Post, "api/Account/Register", new { Email = taken, Password, ConfirmPassword = Password });
            using var phone = await _fixture.SignedInAsync(email, Password);
            await EditAccountAsync(phone);

            phone.Enter("Name:", "Grace Hopper");
            phone.Enter("Phone Number:", "555-0100");
            phone.SetDate("Date of Birth:", new DateTime(1906, 12, 9));
            phone.Enter("Email:", taken);
            phone.Tap("Save changes");
            await ExpectAlertAsync(phone, "Error");
            // After that failure Name is still null on the service, so none of the fields typed
            // with the taken email were stored.
            Assert.Equal(JTokenType.Null, (await UserAsync(email))["Name"].Type);
            // The form keeps the other fields, so only the email is changed before saving again.
            phone.Enter("Email:", newEmail);
            phone.Tap("Save changes");
            await ExpectAlertAsync(phone, "Changes saved!");

            var stored = await UserAsync(newEmail);
            Assert.Equal("Grace Hopper", (string)stored["Name"]);
            Assert.Equal("555-0100", (string)stored["PhoneNumber"]);
            Assert.Equal(new DateTime(1906, 12, 9), (DateTime)stored["DateOfBirth"]);
            // Logging in through the app with the new address checks that it signs in, not only
            // that it is stored.
            await LogOutAndInAsync(phone, newEmail, Password);
        }

        [Fact]
        public async Task ChangingThePasswordNeedsEachPartAndTheNewOneLogsIn()
        {
            var email = ServiceFixture.NewEmail("password");
            using var phone = await _fixture.SignedInAsync(email, Password);
            await EditAccountAsync(phone);

            // Each refused case answers with its own message; the last call still gives Password
            // as the old one and succeeds, so none of the refused calls changed it, and only
            // New-456 logs in afterwards.
            Assert.Equal("Please enter your old password.", await SavePasswordAsync(phone, "", "New-456", "New-456"));
            Assert.Equal("Please enter your new password.", await SavePasswordAsync(phone, Password, "", "New-456"));
            Assert.Equal("Passwords must match.", await SavePasswordAsync(phone, Password, "New-456", ""));
            Assert.Equal("Passwords must match.", await SavePasswordAsync(phone, Password, "New-456", "Other-789"));
            Assert.Equal("Your changes have been saved", await SavePasswordAsync(phone, Password, "New-456", "New-456"));

            await LogOutAndInAsync(phone, email, "New-456");
        }

        [Fact]
        public async Task ScanningANewImplantTakesOnlyAFreeOne()
        {
            var taken = NewTag();
            var free = NewTag();
            var email = ServiceFixture.NewEmail("rescan");
            // The taken tag belongs to another account made over HTTP; the free one belongs to
            // nobody.
            await UserWithImplantAsync(Hex(taken));
            using var phone = await _fixture.SignedInAsync(email, Password);
            await EditAccountAsync(phone);

            // Scanning another account's tag from the edit page is refused, and the edit page
            // stays open.
            await ScanAsync<EditImplantScanView>(phone, "Scan", taken);
            await ExpectAlertAsync(phone, "Implant already registered");
            await phone.WaitForPageAsync<AccountSettingsEditView>();
            await ScanAsync<EditImplantScanView>(phone, "Scan", free);
            await phone.WaitForPageAsync<AccountSettingsEditView>();
            // The free tag shows on the edit page at once, but reaches the service only through
            // Save changes below.
            Assert.Contains(Hex(free), ServiceFixture.Texts(phone));

            phone.Tap("Save changes");
            await ExpectAlertAsync(phone, "Changes saved!");
            var stored = await UserAsync(email);
            Assert.Equal(Hex(free), (string)stored["ImplantId"]);
            Assert.Equal(JTokenType.Null, stored["DateOfBirth"].Type); // the date picker was left alone
        }

        [Fact]
        public async Task AboutShowsVersionAndPlatformAndLinksOpenTheirAddresses()
        {
            using var phone = await _fixture.SignedInAsync(ServiceFixture.NewEmail("about"), Password);
            phone.Tap("SettingsIcon.png");
            await phone.WaitForPageAsync<SettingsView>();
            // Launcher.OpenAsync writes each address it opens to Console, so output is captured
            // here; the finally puts the process-wide writer back even when a wait throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The three links are tapped on SettingsView without waiting, and About is tapped
                // on that same page next.
                foreach (var link in new[] { "Terms And Conditions", "Privacy Policy", "Help" })
                {
                    phone.Tap(link);
                }
                phone.Tap("About");
                await phone.WaitForPageAsync<AboutView>();
                var shown = ServiceFixture.Texts(phone);
                Assert.Contains("1.0.0", shown);
                // Built as DeviceInfo gives it: the platform name, a space, then
                // Environment.OSVersion.Version.
                var platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
                Assert.Contains(platform + " " + Environment.OSVersion.Version, shown);
                // SettleAsync lets the site link's open run before the captured output is read.
                phone.Tap("eldanex.example");
                await phone.SettleAsync();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal(new[] { "terms", "privacy", "help", "" }.Select(p => "Launcher opens https://eldanex.example/" + p),
                output.ToString().Split(Environment.NewLine).Where(l => l.StartsWith("Launcher opens")));
        }

        private static byte[] NewTag()
        {
            // Seven bytes, the first fixed at 0x04 and six random, so two tags made here match
            // only by rare chance.
            var tag = new byte[7];
            Random.Shared.NextBytes(tag);
            tag[0] = 0x04;
            return tag;
        }

        /// <summary>
        /// Same form as NFCUtils.ByteArrayToHexString with a - separator: { 0x04, 0xA1, 0xB2 }
        /// gives 04-A1-B2.
        /// </summary>
        private static string Hex(byte[] tag) => string.Join("-", tag.Select(b => b.ToString("X2")));

        /// <summary>Opens a scan page with this button and touches the tag to the phone while the page listens.</summary>
        private static async Task ScanAsync<TScanPage>(Phone phone, string button, byte[] tag) where TScanPage : Page
        {
            // A long play, so that a slow machine does not end the scan before the tag comes.
            var playbackTime = AnimationView.PlaybackTime;
            // PlaybackTime is static, so every AnimationView sees this value until the finally
            // restores it, which it does even when the wait throws.
            AnimationView.PlaybackTime = TimeSpan.FromMinutes(1);
            try
            {
                phone.Tap(button);
                await phone.WaitForPageAsync<TScanPage>();
                // The tag is touched only once the scan page is current; the reader passes a touch
                // on to the app only while it listens.
                phone.Nfc(tag);
            }
            finally
            {
                AnimationView.PlaybackTime = playbackTime;
            }
        }

        /// <summary>
        /// A null message skips that check; Answer(true) is the reply that goes ahead, as it does
        /// for Logout and Register.
        /// </summary>
        private static async Task ExpectAlertAsync(Phone phone, string title, string message = null)
        {
            var alert = await phone.WaitForAlertAsync();
            Assert.Equal(title, alert.Title);
            if (message != null)
            {
                Assert.Equal(message, alert.Message);
            }
            alert.Answer(true);
        }

        /// <summary>From MainView: an unknown implant at login, "Yes" to register, the form; ends on LoginView.</summary>
        private static async Task RegisterWithImplantAsync(Phone phone, string email, byte[] tag)
        {
            phone.Tap("Login");
            await phone.WaitForPageAsync<LoginView>();
            await ScanAsync<LoginScanView>(phone, "Scan implant", tag);
            // Answering true to Register leads to the form, and the tag scanned here ends up as
            // the new user's ImplantId.
            await ExpectAlertAsync(phone, "Register");
            await phone.WaitForPageAsync<RegisterView>();
            await ServiceFixture.FillRegisterAsync(phone, email, Password, Password);
            await ExpectAlertAsync(phone, "Confirm your email");
            await phone.WaitForPageAsync<LoginView>();
        }

        private async Task<Phone> SignedInWithImplantAsync(string email, byte[] tag)
        {
            // The caller owns the returned phone and disposes it; the final login is by email, not
            // by tag.
            var phone = await ServiceFixture.StartAsync();
            await RegisterWithImplantAsync(phone, email, tag);
            await _fixture.ConfirmAsync(email);
            await ServiceFixture.LoginAsync(phone, email, Password);
            await phone.WaitForPageAsync<UserHomeView>();
            return phone;
        }

        private static async Task AccountSettingsAsync(Phone phone)
        {
            phone.Tap("SettingsIcon.png");
            await phone.WaitForPageAsync<SettingsView>();
            phone.Tap("Account Settings");
            await phone.WaitForPageAsync<AccountSettingsView>();
        }

        private static async Task EditAccountAsync(Phone phone)
        {
            // Takes the password route, so no tag is needed, and types the class Password, so the
            // account must use it.
            await AccountSettingsAsync(phone);
            phone.Tap("No implant edit");
            await phone.WaitForPageAsync<AccountSettingsNoImplantView>();
            phone.Enter("Password:", Password);
            phone.Tap("Continue");
            await phone.WaitForPageAsync<AccountSettingsEditView>();
        }

        /// <summary>Fills the three password boxes, saves, and answers the alert; returns its message.</summary>
        private static async Task<string> SavePasswordAsync(Phone phone, string oldPassword, string newPassword, string confirmPassword)
        {
            // All three boxes are typed each time, empty ones included, so nothing from the
            // previous call stays in them.
            phone.Enter("Old Password:", oldPassword);
            phone.Enter("New Password:", newPassword);
            phone.Enter("Confirm Password:", confirmPassword);
            phone.Tap("Save changes");
            var alert = await phone.WaitForAlertAsync();
            // The message is read after answering; the alert object still holds it.
            alert.Answer(true);
            return alert.Message;
        }

        /// <summary>From AccountSettingsEditView: back to the settings, log out, and log in by email.</summary>
        private static async Task LogOutAndInAsync(Phone phone, string email, string password)
        {
            phone.Back();
            await phone.WaitForPageAsync<AccountSettingsView>();
            phone.Back();
            await phone.WaitForPageAsync<SettingsView>();
            phone.Tap("Logout");
            await ExpectAlertAsync(phone, "Logout");
            await phone.WaitForPageAsync<MainView>();
            phone.Tap("Login");
            await phone.WaitForPageAsync<LoginView>();
            await ServiceFixture.LoginAsync(phone, email, password);
            await phone.WaitForPageAsync<UserHomeView>();
        }

        private Task<string> TokenAsync(string email) => _fixture.TokenAsync(email, Password);

        private Task<JToken> GetAsync(string path) => _fixture.Api().GetJsonAsync(path);

        /// <summary>
        /// Escaping sends characters such as @ or + as %40 and %2B in the query.
        /// </summary>
        private Task<JToken> UserAsync(string email) => GetAsync("api/LorsaniaUsers?email=" + Uri.EscapeDataString(email));

        /// <summary>
        /// token stays null for calls made without signing in, such as registration.
        /// </summary>
        private Task SendAsync(HttpMethod method, string path, object body, string token = null) => _fixture.Api(token).SendJsonAsync(method, path, body);

        /// <summary>Another account, made over HTTP, whose user has this implant.</summary>
        private async Task UserWithImplantAsync(string implantId)
        {
            // This account is registered but never confirmed or opened in the app; its own token
            // adds a user record carrying the implant id, so that tag counts as taken.
            var email = ServiceFixture.NewEmail("other");
            await SendAsync(HttpMethod.Post, "api/Account/Register", new { Email = email, Password, ConfirmPassword = Password });
            var user = new { Id = Guid.NewGuid().ToString(), Email = email, UserName = email, ImplantId = implantId };
            await SendAsync(HttpMethod.Post, "api/LorsaniaUsers", user, await TokenAsync(email));
        }
    }
}
