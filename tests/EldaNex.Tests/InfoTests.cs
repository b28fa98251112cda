/*
 * Drives the app's public and private info screens end to end on a simulated phone and checks each
 * outcome against the service's REST API. Every test first calls SignInAsync, which sets _api and
 * _userId; the seeding, listing and document helpers all read those two fields. Data is seeded
 * over HTTP, the phone taps through the info view and its edit wizard, and the assertions compare
 * stored records, downloaded document bytes, on-screen texts and the words of exported PDFs.
 * Alerts are awaited and answered through AnswerAsync, which also checks their title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EldaNex.Helpers;
using EldaNex.Host;
using EldaNex.Views;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using Xamarin.Forms;
using Xunit;

namespace EldaNex.Tests
{
    /// <summary>
    /// Tests in the "app" collection run one at a time, which matters here because
    /// FinishRefusedAsync swaps the static Settings.AccessToken.
    /// </summary>
    [Collection("app")]
    public class InfoTests
    {
        /// <summary>
        /// One password for every account created here, so SignInAsync can fetch an API token with
        /// the same pair it used to sign in on the phone.
        /// </summary>
        private const string Password = "Secret-123";
        // The enums as the service's JSON has them: BloodType ZERO_NEG, AB_NEG, NO_ANSWER; Gender Female, Trasgender.
        private const int ZeroNeg = 6, AbNeg = 7, NoAnswer = 8, Female = 1, Trasgender = 2;
        private readonly ServiceFixture _fixture;
        /// <summary>
        /// Set by SignInAsync; xUnit builds a new instance for each test, so these fields never
        /// carry over from another test.
        /// </summary>
        private HttpClient _api;
        private string _userId;

        public InfoTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task PublicInfoViewShowsTheStoredFieldsAndLists()
        {
            using var phone = await SignInAsync();
            await StorePublicAsync();

            // The image button with this file name is the entry point to the public info view.
            await OpenAsync<PublicInfoView>(phone, "PublicEvteRexButton.png");

            // The seeded BloodType ZeroNeg is expected on screen as "0-", and the date in the
            // current culture's short format.
            AssertShows(phone, "ER-1", "Ann Old", "Carl Contact", "1 Road", new DateTime(1970, 2, 3).ToShortDateString(), "0-", "Female",
                "English", "180", "Tetanus", "Peanuts", "Aspirin");
        }

        [Fact]
        public async Task PublicEditSavesExactlyTheChangesAndTheViewShowsThem()
        {
            using var phone = await SignInAsync();
            // The stored Tetanus row lets the edit below prove that removing an existing row
            // deletes it.
            await SendAsync(HttpMethod.Post, "api/PublicVaccinations", new { Vaccination = "Tetanus" });
            await EditAsync<PublicInfoEditView>(phone, "PublicEvteRexButton.png");

            phone.Enter("Name", "Ann Example");
            phone.SetDate("Date of birth", new DateTime(1980, 5, 17));
            phone.Choose("Blood type", "AB-");
            phone.Choose("Gender", "Transgender");
            phone.Tap("Continue");
            phone.Enter("Emergency contact name", "Bob Example");
            phone.Tap("Continue");
            phone.Tap("Add vaccination");
            phone.Tap("Add vaccination");
            // Entry 0 is the stored Tetanus row, so the two new rows are entries 1 and 2; the
            // first image button then removes the Tetanus row, which the final assertions confirm.
            var entries = await InAsync(phone, "vaccinationsLayout", "entry");
            phone.Enter(entries[1], "Hepatitis B");
            phone.Enter(entries[2], "Yellow fever");
            phone.Tap((await InAsync(phone, "vaccinationsLayout", "imagebutton"))[0]);
            phone.Tap("Continue");
            phone.Tap("Finish");
            await AnswerAsync(phone, "Changes saved!");

            await phone.WaitForPageAsync<PublicInfoView>();
            var stored = await GetAsync("api/PublicLorsaniaUsers?userId=" + _userId);
            Assert.Equal(("Ann Example", "Bob Example"), ((string)stored["ContactName"], (string)stored["EmergencyContactName"]));
            // Checked against the enum numbers the service stores, not the texts picked on screen.
            Assert.Equal((AbNeg, Trasgender), ((int)stored["BloodType"], (int)stored["Gender"]));
            // Only the date part is compared, so any time part the service adds does not matter.
            Assert.Equal(new DateTime(1980, 5, 17), ((DateTime)stored["DateOfBirth"]).Date);
            Assert.Equal(new[] { "Hepatitis B", "Yellow fever" }, await ListAsync("PublicVaccinations", v => v["Vaccination"]));
            AssertShows(phone, "Ann Example", "AB-", "Transgender", "Hepatitis B", "Yellow fever");
            Assert.DoesNotContain("Tetanus", ServiceFixture.Texts(phone));
        }

        [Fact]
        public async Task PublicEditBackOnTheFirstPageLeavesAtOnceWithoutChangesElseOnlyAfterYesAndSavesNothing()
        {
            using var phone = await SignInAsync();
            await EditAsync<PublicInfoEditView>(phone, "PublicEvteRexButton.png");
            // With nothing changed, Back leaves at once and no alert appears.
            phone.Tap("Back");
            await phone.WaitForPageAsync<PublicInfoView>();
            Assert.Null(phone.Alert);

            phone.Tap("Edit");
            await phone.WaitForPageAsync<PublicInfoEditView>();
            phone.Choose("Blood type", "A+");
            phone.Tap("Back");
            // The default answer is no, so the wizard must stay open; the second Back accepts the
            // discard.
            await AnswerAsync(phone, "Discard changes");
            Assert.IsType<PublicInfoEditView>(phone.CurrentPage);
            phone.Tap("Back");
            await AnswerAsync(phone, "Discard changes", true);

            await phone.WaitForPageAsync<PublicInfoView>();
            // NoAnswer is what a fresh account holds, so the discarded A+ choice was never saved.
            Assert.Equal(NoAnswer, (int)(await GetAsync("api/PublicLorsaniaUsers?userId=" + _userId))["BloodType"]);
        }

        [Fact]
        public async Task PublicEditThatTheServiceRefusesStaysOpenAndIsSavedWhenTriedAgain()
        {
            using var phone = await SignInAsync();
            await EditAsync<PublicInfoEditView>(phone, "PublicEvteRexButton.png");
            // "Health" and "Other" jump straight to those wizard pages.
            phone.Tap("Health");
            phone.Tap("Add vaccination");
            phone.Enter((await InAsync(phone, "vaccinationsLayout", "entry"))[0], "Rabies");
            phone.Tap("Other");

            // The first Finish fails while the token is unknown; the Rabies row survives in the
            // open wizard and the second Finish saves it.
            await FinishRefusedAsync<PublicInfoEditView>(phone);
            phone.Tap("Finish");
            await AnswerAsync(phone, "Changes saved!");

            await phone.WaitForPageAsync<PublicInfoView>();
            Assert.Equal(new[] { "Rabies" }, await ListAsync("PublicVaccinations", v => v["Vaccination"]));
        }

        [Fact]
        public async Task PublicExportSavesAPdfOfTheUsersData()
        {
            using var phone = await SignInAsync();
            await StorePublicAsync();
            await OpenAsync<PublicInfoView>(phone, "PublicEvteRexButton.png");

            var text = await ExportAsync(phone, "PublicInfo.pdf");

            Assert.Contains("ContactName: Ann Old", text);
            // The PDF shows the enum names, not the on-screen texts such as "0-".
            Assert.Contains("BloodType: ZERO_NEG", text);
            Assert.Contains("- Tetanus", text);
            Assert.Contains("- Peanuts", text);
            Assert.Contains("- Aspirin", text);
        }

        [Fact]
        public async Task PrivateInfoViewShowsTheStoredDataItsWizardSavesListsAndDocumentsAndADocumentOpensByItsName()
        {
            using var phone = await SignInAsync();
            await StorePrivateAsync();
            await OpenAsync<PrivateInfoView>(phone, "PrivateEvteRexButton.png");
            AssertShows(phone, "Acme Health", "Dana Private", "2 Lane", "GP Street", "Rabies", "Insulin", "10 units", "old-record.pdf");

            phone.Tap("Edit");
            await phone.WaitForPageAsync<PrivateInfoEditView>();
            phone.Enter("Private insurance", "Beta Care");
            phone.Tap("Medication");
            phone.Tap("Add vaccination");
            // Row 0 holds the seeded Rabies entry, so the new row's date picker and entry are at
            // index 1.
            phone.SetDate((await InAsync(phone, "vaccinationsLayout", "date"))[1], new DateTime(2031, 3, 4));
            phone.Enter((await InAsync(phone, "vaccinationsLayout", "entry"))[1], "Typhoid");
            phone.Tap("Add medication");
            phone.Tap("Add medication");
            // Each medication row has two entries, name then dosage: Insulin uses 0 and 1, the new
            // rows 2 to 5; Vitamin D gets no dosage and the expected stored list leaves it out.
            var medications = await InAsync(phone, "medicationsLayout", "entry");
            phone.Enter(medications[2], "Ibuprofen");
            phone.Enter(medications[3], "200 mg");
            phone.Enter(medications[4], "Vitamin D");
            phone.Tap("Continue");
            // Removes the seeded old-record.pdf row; the later 404 shows its stored document is
            // deleted as well.
            phone.Tap((await InAsync(phone, "medicalRecordsLayout", "imagebutton"))[0]);
            var record = TempFile("scan.2024.pdf", 1, 2, 3);
            await PickAsync(phone, "Add medical record", record);
            // Picking the same file a second time must raise the duplicate error and leave a
            // single row.
            await PickAsync(phone, "Add medical record", record);
            await AnswerAsync(phone, "Error", message: "You can't add duplicated documents. There is already a document called scan.2024.pdf");
            Assert.Single(await InAsync(phone, "medicalRecordsLayout", "imagebutton"));
            phone.Tap("Continue");
            var blood = TempFile("blood.txt", 9, 8, 7);
            await PickAsync(phone, "Add blood result", blood);
            phone.Tap("Continue");
            phone.Tap("Finish");
            await AnswerAsync(phone, "Changes saved!");

            await phone.WaitForPageAsync<PrivateInfoView>();
            Assert.Equal("Beta Care", (string)(await GetAsync("api/PrivateLorsaniaUsers?userId=" + _userId))["PrivateInsurance"]);
            Assert.Equal(new[] { "Rabies 2030-01-02", "Typhoid 2031-03-04" }, await ListAsync("PrivateVaccinations", v => v["Vaccination"] + " " + Day(v["ExpirationDate"])));
            Assert.Equal(new[] { "Insulin 10 units", "Ibuprofen 200 mg" }, await ListAsync("PrivateMedications", m => m["Medication"] + " " + m["Dosage"]));
            Assert.Equal(new[] { "scan.2024.pdf" }, await ListAsync("PrivateMedicalRecords", r => r["FileName"]));
            Assert.Equal(new[] { "blood.txt" }, await ListAsync("PrivateBloodResults", r => r["FileName"]));
            // Documents are fetched by folder and file name and must match the picked bytes
            // exactly.
            Assert.Equal(File.ReadAllBytes(record), await _api.GetByteArrayAsync("api/Documents/medicalrecords/scan.2024.pdf"));
            Assert.Equal(File.ReadAllBytes(blood), await _api.GetByteArrayAsync("api/Documents/bloodresults/blood.txt"));
            Assert.Equal(HttpStatusCode.NotFound, (await _api.GetAsync("api/Documents/medicalrecords/old-record.pdf")).StatusCode);
            AssertShows(phone, "Beta Care", "Typhoid", "Ibuprofen", "scan.2024.pdf", "blood.txt");
            Assert.DoesNotContain("old-record.pdf", ServiceFixture.Texts(phone));

            // Tapping a document's name saves it to the device, and the saved copy must equal the
            // uploaded file.
            phone.Tap("scan.2024.pdf");
            Assert.Equal(File.ReadAllBytes(record), File.ReadAllBytes(await SavedAsync(phone, "scan.2024.pdf")));
        }

        [Fact]
        public async Task PrivateExportSavesAPdfOfThePrivateData()
        {
            using var phone = await SignInAsync();
            await StorePrivateAsync();
            await OpenAsync<PrivateInfoView>(phone, "PrivateEvteRexButton.png");

            var text = await ExportAsync(phone, "PrivateInfo.pdf");

            Assert.Contains("PrivateInsurance: Acme Health", text);
            Assert.Contains("- Rabies (expires 2030-01-02)", text);
            Assert.Contains("- Insulin, dosage 10 units", text);
            Assert.Contains("- old-record.pdf (2020-06-07)", text);
        }

        [Fact]
        public async Task ReplacingADocumentByOneOfTheSameNameKeepsTheNewFile()
        {
            using var phone = await SignInAsync();
            await StorePrivateAsync();
            await EditAsync<PrivateInfoEditView>(phone, "PrivateEvteRexButton.png");
            phone.Tap("Records");
            // Removing the old row and then adding a file of the same name must replace the stored
            // bytes, 7,7 with 5,5,5, and keep a single record.
            phone.Tap((await InAsync(phone, "medicalRecordsLayout", "imagebutton"))[0]);
            await PickAsync(phone, "Add medical record", TempFile("old-record.pdf", 5, 5, 5));
            phone.Tap("Other");
            await FinishRefusedAsync<PrivateInfoEditView>(phone);
            phone.Tap("Finish");
            await AnswerAsync(phone, "Changes saved!");

            await phone.WaitForPageAsync<PrivateInfoView>();
            Assert.Equal(new[] { "old-record.pdf" }, await ListAsync("PrivateMedicalRecords", r => r["FileName"]));
            Assert.Equal(new byte[] { 5, 5, 5 }, await _api.GetByteArrayAsync("api/Documents/medicalrecords/old-record.pdf"));
        }

        // ---- Helpers ----

        /// <summary>A new account signed in on UserHomeView; the client carries its token.</summary>
        private async Task<Phone> SignInAsync()
        {
            // A new address per test gives each test its own account and data.
            var email = ServiceFixture.NewEmail("info");
            var phone = await _fixture.SignedInAsync(email, Password);
            _api = _fixture.Api(await _fixture.TokenAsync(email, Password));
            // The email is escaped because addresses can hold characters that are special in a
            // query string.
            _userId = (string)(await GetAsync("api/LorsaniaUsers?email=" + Uri.EscapeDataString(email)))["UserId"];
            return phone;
        }

        private async Task StorePublicAsync()
        {
            // Read, change, write back: the whole fetched record is PUT again, so fields not set
            // here, including Id, keep their stored values.
            var user = await GetAsync("api/PublicLorsaniaUsers?userId=" + _userId);
            (user["EvteRex"], user["ContactName"], user["EmergencyContactName"], user["EmergencyContactAddressFirstLine"]) = ("ER-1", "Ann Old", "Carl Contact", "1 Road");
            (user["DateOfBirth"], user["BloodType"], user["Gender"], user["Language"], user["Height"]) = (new DateTime(1970, 2, 3), ZeroNeg, Female, "English", "180");
            await SendAsync(HttpMethod.Put, "api/PublicLorsaniaUsers/" + user["Id"], user);
            await SendAsync(HttpMethod.Post, "api/PublicVaccinations", new { Vaccination = "Tetanus" });
            await SendAsync(HttpMethod.Post, "api/PublicAllergies", new { Allergy = "Peanuts" });
            await SendAsync(HttpMethod.Post, "api/PublicMedications", new { Medication = "Aspirin" });
        }

        private async Task StorePrivateAsync()
        {
            var user = await GetAsync("api/PrivateLorsaniaUsers?userId=" + _userId);
            (user["PrivateInsurance"], user["ContactName"], user["UserAddressFirstLine"], user["GPAddressFirstLine"]) = ("Acme Health", "Dana Private", "2 Lane", "GP Street");
            await SendAsync(HttpMethod.Put, "api/PrivateLorsaniaUsers/" + user["Id"], user);
            await SendAsync(HttpMethod.Post, "api/PrivateVaccinations", new { Vaccination = "Rabies", ExpirationDate = new DateTime(2030, 1, 2) });
            await SendAsync(HttpMethod.Post, "api/PrivateMedications", new { Medication = "Insulin", Dosage = "10 units" });
            (await _api.PutAsync("api/Documents/medicalrecords/old-record.pdf", new ByteArrayContent(new byte[] { 7, 7 }))).EnsureSuccessStatusCode();
            await SendAsync(HttpMethod.Post, "api/PrivateMedicalRecords", new { FileName = "old-record.pdf", Date = new DateTime(2020, 6, 7) });
        }

        private Task SendAsync(HttpMethod method, string path, object body) => _api.SendJsonAsync(method, path, body);

        private Task<JToken> GetAsync(string path) => _api.GetJsonAsync(path);

        /// <summary>One text per record of the user's table, in the order stored.</summary>
        private async Task<List<string>> ListAsync(string table, Func<JToken, object> text) =>
            (await GetAsync($"api/{table}?userId={_userId}")).Select(r => text(r).ToString()).ToList();

        private static async Task OpenAsync<TPage>(Phone phone, string button) where TPage : Page
        {
            phone.Tap(button);
            await phone.WaitForPageAsync<TPage>();
        }

        /// <summary>Opens the info view with this button, then its edit wizard.</summary>
        private static async Task EditAsync<TEdit>(Phone phone, string button) where TEdit : Page
        {
            phone.Tap(button);
            // Settles rather than waiting for a page type, so the same helper serves both info
            // views before Edit is tapped.
            await phone.SettleAsync();
            phone.Tap("Edit");
            await phone.WaitForPageAsync<TEdit>();
        }

        /// <summary>
        /// The screen texts are read again for each expected text, and every one must appear
        /// somewhere.
        /// </summary>
        private static void AssertShows(Phone phone, params string[] texts) => Assert.All(texts, t => Assert.Contains(t, ServiceFixture.Texts(phone)));

        /// <summary>
        /// A fixed yyyy-MM-dd format, so the culture and any time part do not affect the
        /// comparison.
        /// </summary>
        private static string Day(JToken date) => ((DateTime)date).ToString("yyyy-MM-dd");

        /// <summary>The controls of one kind shown inside the named layout of the current page.</summary>
        private static Task<List<Control>> InAsync(Phone phone, string layout, string kind) => phone.Run(() =>
        {
            // Runs through phone.Run; if no element has the layout's name, owner is null, Inside
            // never matches and the list is empty.
            var owner = phone.CurrentPage.FindByName<Element>(layout);
            // Walks up the parent chain, so controls nested at any depth under the layout count.
            bool Inside(Element e) => e != null && (e == owner || Inside(e.Parent));
            return phone.Screen().Where(c => c.Kind == kind && Inside(c.Element)).ToList();
        });

        private static async Task AnswerAsync(Phone phone, string title, bool accept = false, string message = null)
        {
            var alert = await phone.WaitForAlertAsync();
            // A null message compares the alert's message with itself, so only the title is
            // checked.
            Assert.Equal((title, message ?? alert.Message), (alert.Title, alert.Message));
            alert.Answer(accept);
            await phone.SettleAsync();
        }

        /// <summary>Taps the Add button and answers the file picker with this file.</summary>
        private static async Task PickAsync(Phone phone, string button, string path)
        {
            phone.Tap(button);
            // Settles so the picker is open before it is answered, then again so the chosen file
            // is added.
            await phone.SettleAsync();
            phone.Pick(path);
            await phone.SettleAsync();
        }

        /// <summary>Taps Finish while the service no longer knows the session: the wizard stays open with an error.</summary>
        private static async Task FinishRefusedAsync<TEdit>(Phone phone) where TEdit : Page
        {
            var token = Settings.AccessToken;
            // Any token the service does not know makes it refuse the save, while the phone keeps
            // its signed-in session.
            Settings.AccessToken = "unknown";
            phone.Tap("Finish");
            await AnswerAsync(phone, "Error");
            Settings.AccessToken = token;
            Assert.IsType<TEdit>(phone.CurrentPage);
        }

        private static string TempFile(string name, params byte[] bytes)
        {
            // A fresh temporary folder for each file, so the same name can be picked several times
            // and the picked file keeps exactly that name.
            var path = Path.Combine(Directory.CreateTempSubdirectory("eldanex-pick").FullName, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>Answers the "File saved" alert; returns the path it names, in $HOME/Documents.</summary>
        private async Task<string> SavedAsync(Phone phone, string fileName)
        {
            // The alert must name exactly this path under the fixture's Documents folder.
            var path = Path.Combine(_fixture.Documents, "Documents", fileName);
            await AnswerAsync(phone, "File saved", message: "Saved to " + path);
            return path;
        }

        /// <summary>Taps "Export to PDF" and returns the words of the saved PDF.</summary>
        private async Task<string> ExportAsync(Phone phone, string fileName)
        {
            phone.Tap("Export to PDF");
            using var pdf = PdfDocument.Open(await SavedAsync(phone, fileName));
            // Words are joined with single spaces, so the Contains checks work on phrases such as
            // "ContactName: Ann Old".
            return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        }
    }
}
