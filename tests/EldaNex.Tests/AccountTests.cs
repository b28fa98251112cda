/*
 * Drives the app through a Phone started from ServiceFixture to check account flows end to end:
 * registering, a mismatched confirmation, logging in with an unconfirmed and then a confirmed
 * email, a missing or wrong password, logging out and an expired session. Each test taps and types
 * by the labels the app shows, waits for the page or alert a step should bring, answers alerts,
 * then checks both the static Settings the app keeps and the records the service returns over
 * HTTP.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using EldaNex.Helpers;
using EldaNex.Host;
using EldaNex.Views;
using Xamarin.Forms;
using Xunit;

namespace EldaNex.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one at a time, so these tests and
    /// ImplantTests, which joins the same "app" collection, never change the static Settings
    /// together.
    /// </summary>
    [Collection("app")]
    public class AccountTests
    {
        private const string Password = "Secret-123";
        private readonly ServiceFixture _service;

        public AccountTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task RegisteringCreatesTheAccountAndItsThreeRecords()
        {
            var email = ServiceFixture.NewEmail("ann");
            using var phone = await ServiceFixture.StartAsync();

            await ServiceFixture.RegisterAsync(phone, email, Password);

            // Registration leaves three records sharing one UserId: the user found by email, its
            // public record and its private record, and only the private read is sent with a
            // token.
            var user = await _service.Api().GetJsonAsync("api/LorsaniaUsers?email=" + email);
            Assert.Equal(email, (string)user["Email"]);
            var userId = (string)user["UserId"];
            Assert.Equal(userId, (string)(await _service.Api().GetJsonAsync("api/PublicLorsaniaUsers?userId=" + userId))["UserId"]);
            Assert.Equal(userId, (string)(await _service.Api(await _service.TokenAsync(email, Password)).GetJsonAsync("api/PrivateLorsaniaUsers?userId=" + userId))["UserId"]);
            // Mail gathers what the service sent, so a line naming the new address shows that
            // registering mailed the account.
            Assert.Contains("Mail to " + email, _service.Mail.ToString());
        }

        [Fact]
        public async Task RegisteringWithAMismatchedConfirmationCreatesNothing()
        {
            var email = ServiceFixture.NewEmail("bob");
            using var phone = await ServiceFixture.StartAsync();
            phone.Tap("Login");
            await phone.WaitForPageAsync<LoginView>();
            phone.Tap("Register");
            await phone.WaitForPageAsync<RegisterView>();

            // The confirmation differs by one trailing x, and the checks after the alert find
            // neither a user (404) nor a token for this email.
            await ServiceFixture.FillRegisterAsync(phone, email, Password, Password + "x");

            var alert = await phone.WaitForAlertAsync();
            Assert.Equal("Passwords don't match.", alert.Message);
            alert.Answer(true);
            await phone.SettleAsync();
            Assert.IsType<RegisterView>(phone.CurrentPage);
            Assert.Equal(HttpStatusCode.NotFound, (await _service.Api().GetAsync("api/LorsaniaUsers?email=" + email)).StatusCode);
            Assert.Null(await _service.TokenAsync(email, Password));
        }

        [Fact]
        public async Task LoggingInNeedsAConfirmedEmailAndStoresTheSession()
        {
            var email = ServiceFixture.NewEmail("cat");
            using var phone = await ServiceFixture.StartAsync();
            await ServiceFixture.RegisterAsync(phone, email, Password);

            // Before ConfirmAsync the same credentials lead to ConfirmAccountView rather than the
            // home page.
            await ServiceFixture.LoginAsync(phone, email, Password);
            await phone.WaitForPageAsync<ConfirmAccountView>();

            await _service.ConfirmAsync(email);
            // Nothing is typed again after Back, so this Login sends the email and password
            // LoginAsync left in the form.
            phone.Back();
            await phone.WaitForPageAsync<NormalLoginView>();
            phone.Tap("Login");
            await phone.WaitForPageAsync<UserHomeView>();

            // The home page has become the NavigationPage's root, so no login page stays below it.
            Assert.Same(phone.CurrentPage, await phone.Run(() => ((NavigationPage)phone.App.MainPage).RootPage));
            Assert.False(string.IsNullOrEmpty(Settings.AccessToken));
            Assert.True(Settings.AccessTokenExpirationDate > DateTime.UtcNow);
            Assert.Equal(email, Settings.Email);
            Assert.Equal((string)(await _service.Api().GetJsonAsync("api/LorsaniaUsers?email=" + email))["UserId"], Settings.UserId);
        }

        [Fact]
        public async Task LoggingInRefusesAWrongOrMissingPassword()
        {
            var email = ServiceFixture.NewEmail("dan");
            var other = ServiceFixture.NewEmail("dora");
            using var phone = await ServiceFixture.StartAsync();
            await ServiceFixture.RegisterAsync(phone, other, Password);
            phone.Back();
            await phone.WaitForPageAsync<MainView>();
            await ServiceFixture.RegisterAsync(phone, email, Password);
            await _service.ConfirmAsync(email);
            await _service.ConfirmAsync(other);
            // A dummy token shows which failure touches the session: the empty password leaves it
            // as it was, the refused password clears it to an empty string.
            Settings.AccessToken = "earlier";

            await ServiceFixture.LoginAsync(phone, email, "");
            var alert = await phone.WaitForAlertAsync();
            Assert.Equal("Please, provide a password.", alert.Message);
            alert.Answer(true);
            Assert.Equal("earlier", Settings.AccessToken);

            // The login form is still open after the alert, so only the password is typed again.
            phone.Enter("Password:", "wrong");
            phone.Tap("Login");
            alert = await phone.WaitForAlertAsync();
            Assert.Equal("Invalid password.", alert.Message);
            alert.Answer(true);
            await phone.SettleAsync();
            Assert.Equal("", Settings.AccessToken);
            Assert.IsType<NormalLoginView>(phone.CurrentPage);

            // Another account's email, typed after the refusal, is the one that logs in.
            phone.Enter("Email:", other);
            phone.Enter("Password:", Password);
            phone.Tap("Login");
            await phone.WaitForPageAsync<UserHomeView>();
            Assert.Equal(other, Settings.Email);
        }

        [Fact]
        public async Task LoggingOutClearsTheSessionAndReturnsToTheStart()
        {
            using var phone = await _service.SignedInAsync(ServiceFixture.NewEmail("eve"));
            phone.Tap("SettingsIcon.png");
            await phone.WaitForPageAsync<SettingsView>();

            phone.Tap("Logout");
            var alert = await phone.WaitForAlertAsync();
            Assert.Equal("Logout", alert.Title);
            // Answering true confirms the Logout alert; the checks below expect token, email and
            // user name all cleared to empty strings.
            alert.Answer(true);

            await phone.WaitForPageAsync<MainView>();
            Assert.Equal("", Settings.AccessToken);
            Assert.Equal("", Settings.Email);
            Assert.Equal("", Settings.UserName);
        }

        [Fact]
        public async Task AnExpiredSessionSendsTheUserBackToTheStart()
        {
            using var phone = await _service.SignedInAsync(ServiceFixture.NewEmail("fay"));
            // Only the stored expiry moves a minute into the past; the token itself is left as
            // issued, yet the private button is expected to end the session and clear it.
            Settings.AccessTokenExpirationDate = DateTime.UtcNow.AddMinutes(-1);

            phone.Tap("PrivateEvteRexButton.png");
            var alert = await phone.WaitForAlertAsync();
            Assert.Equal("Session expired", alert.Title);
            alert.Answer(true);

            await phone.WaitForPageAsync<MainView>();
            Assert.Equal("", Settings.AccessToken);
        }
    }
}
