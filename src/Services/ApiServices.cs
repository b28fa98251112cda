/*
 * Wraps each call to the web service in a typed method that returns null, false or an empty list
 * when the service answers with an error status or can't be reached. Every request goes through
 * one shared HttpClient and the response-returning SendAsync, which resolves the path against
 * BaseAddress and adds a bearer header only when a token is given. The remaining helpers build
 * JSON bodies or read JSON or bytes from the answer. LoginAsync writes the token and its expiry
 * into Settings, where IsTokenValid reads them. Apart from RegisterAsync, which stores the user
 * name, the other methods take the token as an argument and leave Settings alone.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using EldaNex.Helpers;
using EldaNex.Models;
using EldaNex.Services.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EldaNex.Services
{
    /// <summary>
    /// Client of the web service that stores the users' public and private information.
    /// </summary>
    public class ApiServices
    {
        /// <summary>
        /// Address of the web service, ending in '/'; the host sets it.
        /// </summary>
        public static string BaseAddress { get; set; } = "http://localhost:5080/";

        /// <summary>
        /// One client is shared by all instances. Each request carries its own Authorization
        /// header, so no token is kept in the client's default headers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// True when the device has a network connection up. It does not test BaseAddress itself,
        /// so an unreachable service still shows up as null or false results.
        /// </summary>
        public bool HasInternetConnection() => NetworkInterface.GetIsNetworkAvailable();

        /// <summary>
        /// Valid means a non-blank stored token whose expiry is still ahead. After a refused login
        /// the stored token is empty, so this is false whatever expiry remains stored.
        /// </summary>
        public bool IsTokenValid() => !string.IsNullOrWhiteSpace(Settings.AccessToken) && Settings.AccessTokenExpirationDate > DateTime.UtcNow;

        #region Account

        /// <summary>
        /// Stores the token and its expiry in Settings, or an empty token when the service refuses.
        /// </summary>
        public async Task<string> LoginAsync(string userName, string password)
        {
            // Sent as a form in the OAuth password-grant shape, not as JSON. Null credentials
            // become empty fields instead of being left out.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = userName ?? "",
                ["password"] = password ?? ""
            });
            // Uses the response-returning overload because the token has to be read from the body;
            // a null response means the service couldn't be reached.
            var response = await SendAsync(HttpMethod.Post, "token", form, null);
            // Stays empty unless a success status comes back. A success body without access_token
            // also ends as an empty token.
            var token = "";
            if (response != null && response.IsSuccessStatusCode)
            {
                var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                token = (string)result["access_token"] ?? "";
                // expires_in counts seconds from now: 86400 gives an expiry 24 hours after this
                // line runs. When it is missing the expiry is now, so IsTokenValid is false at
                // once.
                Settings.AccessTokenExpirationDate = DateTime.UtcNow.AddSeconds((double?)result["expires_in"] ?? 0);
            }
            // Overwriting on failure drops any earlier token, so after a refused login
            // IsTokenValid reports false.
            Settings.AccessToken = token;
            return token;
        }

        /// <summary>
        /// On success the new account's user name, which is its email, is stored in Settings.
        /// </summary>
        public async Task<bool> RegisterAsync(string email, string password, string confirmPassword)
        {
            // No token is sent. The anonymous object's names become the JSON property names, and
            // the result is true only on a success status.
            var registered = await SendAsync("api/Account/Register", HttpMethod.Post, new { Email = email, Password = password, ConfirmPassword = confirmPassword }, null);
            // Nothing is stored on failure, so an earlier UserName survives a refused
            // registration.
            if (registered)
            {
                Settings.UserName = email;
            }
            return registered;
        }

        /// <summary>
        /// Null when the token is refused or the service can't be reached, as for every GetAsync
        /// call.
        /// </summary>
        public Task<UserInfo> GetUserInfo(string token) => GetAsync<UserInfo>("api/Account/UserInfo", token);

        /// <summary>
        /// Both account changes send the token passed in, not Settings.AccessToken. A false result
        /// covers a refusal and a missing connection alike.
        /// </summary>
        public Task<bool> ChangeEmailAsync(string email, string token) => SendAsync("api/Account/ChangeEmail", HttpMethod.Post, new { Email = email }, token);

        public Task<bool> ChangePasswordAsync(string oldPassword, string newPassword, string confirmPassword, string token) =>
            SendAsync("api/Account/ChangePassword", HttpMethod.Post, new { OldPassword = oldPassword, NewPassword = newPassword, ConfirmPassword = confirmPassword }, token);

        #endregion

        #region Users

        /// <summary>
        /// Looked up without a token. The email is escaped for the query string, so '+' goes as %2B
        /// and is not read as a space, and '@' goes as %40. A null email becomes an empty value.
        /// </summary>
        public Task<LorsaniaUser> GetLorsaniaUserByEmailAsync(string email) => GetAsync<LorsaniaUser>("api/LorsaniaUsers?email=" + Uri.EscapeDataString(email ?? ""), null);

        /// <summary>
        /// Any non-success answer gives null, so a null result does not show whether the implant is
        /// unknown or the service was down.
        /// </summary>
        public Task<LorsaniaUser> GetLorsaniaUserByImplantIdAsync(string implantId) => GetAsync<LorsaniaUser>("api/LorsaniaUsers?implantId=" + Uri.EscapeDataString(implantId ?? ""), null);

        /// <summary>
        /// Post sends the whole record as JSON to the collection route.
        /// </summary>
        public Task<bool> PostLorsaniaUserAsync(LorsaniaUser user, string token) => SendAsync("api/LorsaniaUsers", HttpMethod.Post, user, token);

        /// <summary>
        /// The route is built from user.Id, so the object must already carry its stored Id. A null
        /// user throws before any request is sent.
        /// </summary>
        public Task<bool> PutLorsaniaUserAsync(LorsaniaUser user, string token) => SendAsync("api/LorsaniaUsers/" + user.Id, HttpMethod.Put, user, token);

        /// <summary>
        /// Read without a token; Post and Put below still send the caller's token.
        /// </summary>
        public Task<PublicLorsaniaUser> GetPublicLorsaniaUserByUserIdAsync(string userId) => GetAsync<PublicLorsaniaUser>(ByUser("api/PublicLorsaniaUsers", userId), null);

        public Task<bool> PostPublicLorsaniaUserAsync(PublicLorsaniaUser user, string token) => SendAsync("api/PublicLorsaniaUsers", HttpMethod.Post, user, token);

        public Task<bool> PutPublicLorsaniaUserAsync(PublicLorsaniaUser user, string token) => SendAsync("api/PublicLorsaniaUsers/" + user.Id, HttpMethod.Put, user, token);

        /// <summary>
        /// The private profile is read with the token. A refused token also gives null.
        /// </summary>
        public Task<PrivateLorsaniaUser> GetPrivateLorsaniaUserByUserIdAsync(string userId, string token) => GetAsync<PrivateLorsaniaUser>(ByUser("api/PrivateLorsaniaUsers", userId), token);

        public Task<bool> PostPrivateLorsaniaUserAsync(PrivateLorsaniaUser user, string token) => SendAsync("api/PrivateLorsaniaUsers", HttpMethod.Post, user, token);

        public Task<bool> PutPrivateLorsaniaUserAsync(PrivateLorsaniaUser user, string token) => SendAsync("api/PrivateLorsaniaUsers/" + user.Id, HttpMethod.Put, user, token);

        #endregion

        #region Public lists

        /// <summary>
        /// Each public list follows one pattern: Get by userId without a token, turned into an
        /// empty list on any failure, then Post, Put by item.Id and Delete by id, all with the
        /// token.
        /// </summary>
        public Task<List<PublicVaccination>> GetPublicVaccinationsByUserIdAsync(string userId) => GetListAsync<PublicVaccination>(ByUser("api/PublicVaccinations", userId), null);
        public Task<bool> PostPublicVaccinationAsync(PublicVaccination item, string token) => SendAsync("api/PublicVaccinations", HttpMethod.Post, item, token);
        public Task<bool> PutPublicVaccinationAsync(PublicVaccination item, string token) => SendAsync("api/PublicVaccinations/" + item.Id, HttpMethod.Put, item, token);
        /// <summary>
        /// Delete sends no body, only the id in the route; true means a success status.
        /// </summary>
        public Task<bool> DeletePublicVaccinationAsync(string id, string token) => SendAsync("api/PublicVaccinations/" + id, HttpMethod.Delete, null, token);

        public Task<List<PublicAllergy>> GetPublicAllergiesByUserIdAsync(string userId) => GetListAsync<PublicAllergy>(ByUser("api/PublicAllergies", userId), null);
        public Task<bool> PostPublicAllergyAsync(PublicAllergy item, string token) => SendAsync("api/PublicAllergies", HttpMethod.Post, item, token);
        public Task<bool> PutPublicAllergyAsync(PublicAllergy item, string token) => SendAsync("api/PublicAllergies/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePublicAllergyAsync(string id, string token) => SendAsync("api/PublicAllergies/" + id, HttpMethod.Delete, null, token);

        public Task<List<PublicMedication>> GetPublicMedicationsByUserIdAsync(string userId) => GetListAsync<PublicMedication>(ByUser("api/PublicMedications", userId), null);
        public Task<bool> PostPublicMedicationAsync(PublicMedication item, string token) => SendAsync("api/PublicMedications", HttpMethod.Post, item, token);
        public Task<bool> PutPublicMedicationAsync(PublicMedication item, string token) => SendAsync("api/PublicMedications/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePublicMedicationAsync(string id, string token) => SendAsync("api/PublicMedications/" + id, HttpMethod.Delete, null, token);

        #endregion

        #region Private lists

        /// <summary>
        /// The private lists repeat the public pattern, except that every Get passes the token too.
        /// </summary>
        public Task<List<PrivateVaccination>> GetPrivateVaccinationsByUserIdAsync(string userId, string token) => GetListAsync<PrivateVaccination>(ByUser("api/PrivateVaccinations", userId), token);
        public Task<bool> PostPrivateVaccinationAsync(PrivateVaccination item, string token) => SendAsync("api/PrivateVaccinations", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateVaccinationAsync(PrivateVaccination item, string token) => SendAsync("api/PrivateVaccinations/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateVaccinationAsync(string id, string token) => SendAsync("api/PrivateVaccinations/" + id, HttpMethod.Delete, null, token);

        public Task<List<PrivateMedication>> GetPrivateMedicationsByUserIdAsync(string userId, string token) => GetListAsync<PrivateMedication>(ByUser("api/PrivateMedications", userId), token);
        public Task<bool> PostPrivateMedicationAsync(PrivateMedication item, string token) => SendAsync("api/PrivateMedications", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateMedicationAsync(PrivateMedication item, string token) => SendAsync("api/PrivateMedications/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateMedicationAsync(string id, string token) => SendAsync("api/PrivateMedications/" + id, HttpMethod.Delete, null, token);

        /// <summary>
        /// These six document kinds each have their own route. The record holds only FileName and
        /// Date; the file's bytes go separately through UploadDocumentAsync.
        /// </summary>
        public Task<List<PrivateMedicalRecord>> GetPrivateMedicalRecordsByIdAsync(string userId, string token) => GetListAsync<PrivateMedicalRecord>(ByUser("api/PrivateMedicalRecords", userId), token);
        public Task<bool> PostPrivateMedicalRecordAsync(PrivateMedicalRecord item, string token) => SendAsync("api/PrivateMedicalRecords", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateMedicalRecordAsync(PrivateMedicalRecord item, string token) => SendAsync("api/PrivateMedicalRecords/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateMedicalRecordAsync(string id, string token) => SendAsync("api/PrivateMedicalRecords/" + id, HttpMethod.Delete, null, token);

        public Task<List<PrivateMedicalScan>> GetPrivateMedicalScansByIdAsync(string userId, string token) => GetListAsync<PrivateMedicalScan>(ByUser("api/PrivateMedicalScans", userId), token);
        public Task<bool> PostPrivateMedicalScanAsync(PrivateMedicalScan item, string token) => SendAsync("api/PrivateMedicalScans", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateMedicalScanAsync(PrivateMedicalScan item, string token) => SendAsync("api/PrivateMedicalScans/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateMedicalScanAsync(string id, string token) => SendAsync("api/PrivateMedicalScans/" + id, HttpMethod.Delete, null, token);

        public Task<List<PrivateBloodResult>> GetPrivateBloodResultsByIdAsync(string userId, string token) => GetListAsync<PrivateBloodResult>(ByUser("api/PrivateBloodResults", userId), token);
        public Task<bool> PostPrivateBloodResultAsync(PrivateBloodResult item, string token) => SendAsync("api/PrivateBloodResults", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateBloodResultAsync(PrivateBloodResult item, string token) => SendAsync("api/PrivateBloodResults/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateBloodResultAsync(string id, string token) => SendAsync("api/PrivateBloodResults/" + id, HttpMethod.Delete, null, token);

        public Task<List<PrivateUrineResult>> GetPrivateUrineResultsByIdAsync(string userId, string token) => GetListAsync<PrivateUrineResult>(ByUser("api/PrivateUrineResults", userId), token);
        public Task<bool> PostPrivateUrineResultAsync(PrivateUrineResult item, string token) => SendAsync("api/PrivateUrineResults", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateUrineResultAsync(PrivateUrineResult item, string token) => SendAsync("api/PrivateUrineResults/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateUrineResultAsync(string id, string token) => SendAsync("api/PrivateUrineResults/" + id, HttpMethod.Delete, null, token);

        public Task<List<PrivateOtherResult>> GetPrivateOtherResultsByIdAsync(string userId, string token) => GetListAsync<PrivateOtherResult>(ByUser("api/PrivateOtherResults", userId), token);
        public Task<bool> PostPrivateOtherResultAsync(PrivateOtherResult item, string token) => SendAsync("api/PrivateOtherResults", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateOtherResultAsync(PrivateOtherResult item, string token) => SendAsync("api/PrivateOtherResults/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateOtherResultAsync(string id, string token) => SendAsync("api/PrivateOtherResults/" + id, HttpMethod.Delete, null, token);

        public Task<List<PrivateOtherInformation>> GetPrivateOtherInformationsByUserIdAsync(string userId, string token) => GetListAsync<PrivateOtherInformation>(ByUser("api/PrivateOtherInformations", userId), token);
        public Task<bool> PostPrivateOtherInformationAsync(PrivateOtherInformation item, string token) => SendAsync("api/PrivateOtherInformations", HttpMethod.Post, item, token);
        public Task<bool> PutPrivateOtherInformationAsync(PrivateOtherInformation item, string token) => SendAsync("api/PrivateOtherInformations/" + item.Id, HttpMethod.Put, item, token);
        public Task<bool> DeletePrivateOtherInformationAsync(string id, string token) => SendAsync("api/PrivateOtherInformations/" + id, HttpMethod.Delete, null, token);

        #endregion

        #region Documents and PDF

        /// <summary>
        /// Sends raw bytes with PUT, not JSON, so uploading again to the same folder and name
        /// targets the same route. A null array becomes an empty body. An unreachable service and
        /// an error status both give false.
        /// </summary>
        public async Task<bool> UploadDocumentAsync(byte[] bytes, string fileName, string folder, string token) =>
            (await SendAsync(HttpMethod.Put, DocumentPath(folder, fileName), new ByteArrayContent(bytes ?? new byte[0]), token))?.IsSuccessStatusCode == true;

        /// <summary>
        /// Removes only the stored file. The matching document record needs its own Delete call.
        /// </summary>
        public Task<bool> DeleteDocumentAsync(string folder, string fileName, string token) => SendAsync(DocumentPath(folder, fileName), HttpMethod.Delete, null, token);

        /// <summary>
        /// Null on any failure, otherwise the raw bytes. No body goes with this GET because
        /// Json(null) is null.
        /// </summary>
        public Task<byte[]> GetDocumentAsync(string folder, string fileName, string token) => GetBytesAsync(HttpMethod.Get, DocumentPath(folder, fileName), null, token);

        /// <summary>
        /// The lists travel in the body, so the caller must fetch them first; that body is why this
        /// is a POST. The anonymous object's names User, Vaccinations, Allergies and Medications
        /// become the JSON property names.
        /// </summary>
        public Task<byte[]> GetPublicInfoPdfAsync(PublicLorsaniaUser user, List<PublicVaccination> vaccinations, List<PublicAllergy> allergies, List<PublicMedication> medications, string token) =>
            GetBytesAsync(HttpMethod.Post, "api/Pdf/Public", new { User = user, Vaccinations = vaccinations, Allergies = allergies, Medications = medications }, token);

        /// <summary>
        /// Same as the public PDF, but with the private profile and all eight lists. The token is
        /// sent, and null comes back on any failure.
        /// </summary>
        public Task<byte[]> GetPrivateInfoPdfAsync(PrivateLorsaniaUser user, List<PrivateVaccination> vaccinations, List<PrivateMedication> medications,
            List<PrivateMedicalRecord> medicalRecords, List<PrivateMedicalScan> medicalScans, List<PrivateBloodResult> bloodResults,
            List<PrivateUrineResult> urineResults, List<PrivateOtherResult> otherResults, List<PrivateOtherInformation> otherInformations, string token) =>
            GetBytesAsync(HttpMethod.Post, "api/Pdf/Private", new
            {
                User = user,
                Vaccinations = vaccinations,
                Medications = medications,
                MedicalRecords = medicalRecords,
                MedicalScans = medicalScans,
                BloodResults = bloodResults,
                UrineResults = urineResults,
                OtherResults = otherResults,
                OtherInformations = otherInformations
            }, token);

        #endregion

        #region HTTP

        /// <summary>
        /// Example: "api/PublicAllergies" with userId "a b" gives
        /// "api/PublicAllergies?userId=a%20b". A null userId gives an empty value instead of
        /// dropping the parameter.
        /// </summary>
        private static string ByUser(string path, string userId) => path + "?userId=" + Uri.EscapeDataString(userId ?? "");

        /// <summary>
        /// Folder and name are escaped separately, so a name with a '/' stays inside its own
        /// segment as %2F. Folder has no null fallback, and Uri.EscapeDataString throws
        /// ArgumentNullException on null.
        /// </summary>
        private static string DocumentPath(string folder, string fileName) => "api/Documents/" + Uri.EscapeDataString(folder) + "/" + Uri.EscapeDataString(fileName ?? "");

        /// <summary>
        /// A null body gives no content at all, which GETs and DELETEs rely on. Otherwise
        /// Newtonsoft.Json writes the object in its default shape as UTF-8 JSON, with names as
        /// declared and enums as numbers.
        /// </summary>
        private static HttpContent Json(object body) => body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        /// <summary>
        /// Null when the service cannot be reached.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content, string token)
        {
            // The path is resolved relative to BaseAddress. A base path of /api/ with "token"
            // gives /api/token, but without the trailing slash /api gives /token because the last
            // segment is replaced; that is why BaseAddress must end in '/'.
            var request = new HttpRequestMessage(method, new Uri(new Uri(BaseAddress), path)) { Content = content };
            // A null or empty token sends no Authorization header; public reads and registration
            // go out this way.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            try
            {
                // Non-success statuses do not throw here; they come back as a response for the
                // caller to check.
                return await Client.SendAsync(request);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // Connection failures and cancellations, timeouts included, become null. Any other
                // exception still reaches the caller.
                return null;
            }
        }

        /// <summary>
        /// This overload has the same name with the parameters in another order: the path comes
        /// first and an object that is serialized as JSON. The result is reduced to whether a
        /// success status came back.
        /// </summary>
        private static async Task<bool> SendAsync(string path, HttpMethod method, object body, string token)
        {
            var response = await SendAsync(method, path, Json(body), token);
            return response != null && response.IsSuccessStatusCode;
        }

        private static async Task<T> GetAsync<T>(string path, string token) where T : class
        {
            var response = await SendAsync(HttpMethod.Get, path, null, token);
            // A missing connection and an error status both give null, so callers cannot tell a
            // missing record from an outage.
            if (response == null || !response.IsSuccessStatusCode)
            {
                return null;
            }
            // A success body of "null" also deserializes to null.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Turns null into an empty list, so every list getter returns a list. An empty one may
        /// also mean the request failed.
        /// </summary>
        private static async Task<List<T>> GetListAsync<T>(string path, string token) where T : class =>
            await GetAsync<List<T>>(path, token) ?? new List<T>();

        /// <summary>
        /// Shared by bodiless GETs and by the PDF POSTs with a JSON body. It returns null on any
        /// failure, otherwise the whole body as bytes.
        /// </summary>
        private static async Task<byte[]> GetBytesAsync(HttpMethod method, string path, object body, string token)
        {
            var response = await SendAsync(method, path, Json(body), token);
            if (response == null || !response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadAsByteArrayAsync();
        }

        #endregion
    }
}
