// Stands in for EldaNex's web service, which cannot be had here: an ASP.NET Core minimal API that
// does the real work of the contract that src/Services/ApiServices.cs calls, with its data in
// memory: accounts with PBKDF2-hashed passwords and a mailed confirmation link, bearer tokens with an
// expiry, records owned by the token's account, documents per account, and PDFs built with PdfPig.
// JSON is in Newtonsoft.Json's default form (PascalCase names, enums as numbers), as the app's client uses.

using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EldaNex.Models;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace EldaNex.ApiServer
{
    public static class ApiServerApp
    {
        /// <summary>
        /// Builds the service bound to <paramref name="urls"/> ("http://127.0.0.1:0" for a free port). Each app
        /// keeps its own data; its mail (the confirmation links) goes to <paramref name="mail"/>, or the console.
        /// </summary>
        public static WebApplication Create(string urls, TextWriter mail = null, TimeSpan? tokenLifetime = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(ApiServerApp).Assembly.GetName().Name });
            builder.WebHost.UseUrls(urls);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            new Service(mail ?? Console.Out, tokenLifetime ?? TimeSpan.FromHours(24)).Map(app);
            return app;
        }
    }

    internal sealed class Account
    {
        public string UserId, UserName, Email, ConfirmCode;
        public bool EmailConfirmed;
        public byte[] Password; // 16 bytes of salt, then the 32-byte PBKDF2 hash
    }

    internal sealed record RegisterBody(string Email, string Password, string ConfirmPassword);
    internal sealed record EmailBody(string Email);
    internal sealed record PasswordBody(string OldPassword, string NewPassword, string ConfirmPassword);
    internal sealed record PublicPdfBody(PublicLorsaniaUser User, List<PublicVaccination> Vaccinations, List<PublicAllergy> Allergies,
        List<PublicMedication> Medications);
    internal sealed record PrivatePdfBody(PrivateLorsaniaUser User, List<PrivateVaccination> Vaccinations, List<PrivateMedication> Medications,
        List<PrivateMedicalRecord> MedicalRecords, List<PrivateMedicalScan> MedicalScans, List<PrivateBloodResult> BloodResults,
        List<PrivateUrineResult> UrineResults, List<PrivateOtherResult> OtherResults, List<PrivateOtherInformation> OtherInformations);

    /// <summary>Who may GET ?userId= on a record route: anyone, the owner's token only, or no such GET.</summary>
    internal enum Read { Anyone, Owner, None }

    internal sealed class Service
    {
        readonly TextWriter mail;
        readonly TimeSpan tokenLifetime;
        readonly List<Account> accounts = new(); // locked on itself
        readonly ConcurrentDictionary<string, (string UserId, DateTime Expires)> tokens = new();
        readonly ConcurrentDictionary<(string UserId, string Folder, string FileName), byte[]> documents = new();

        public Service(TextWriter mail, TimeSpan tokenLifetime) => (this.mail, this.tokenLifetime) = (mail, tokenLifetime);

        public void Map(WebApplication app)
        {
            MapAccount(app);

            var users = MapRecords<LorsaniaUser>(app, "LorsaniaUsers", Read.None, single: true, delete: false,
                conflict: (rows, u) => !Blank(u.ImplantId) && rows.Any(r => r.UserId != u.UserId && Match(r.ImplantId, u.ImplantId)));
            app.MapGet("api/LorsaniaUsers", (HttpContext c) =>
            {
                string email = c.Request.Query["email"], implantId = c.Request.Query["implantId"];
                var found = users.Find(u => email != null ? Match(u.Email, email) : Match(u.ImplantId, implantId)).FirstOrDefault();
                return found == null ? Results.NotFound() : Results.Ok(found);
            });

            MapRecords<PublicLorsaniaUser>(app, "PublicLorsaniaUsers", Read.Anyone, single: true);
            MapRecords<PublicVaccination>(app, "PublicVaccinations", Read.Anyone);
            MapRecords<PublicAllergy>(app, "PublicAllergies", Read.Anyone);
            MapRecords<PublicMedication>(app, "PublicMedications", Read.Anyone);

            MapRecords<PrivateLorsaniaUser>(app, "PrivateLorsaniaUsers", Read.Owner, single: true);
            MapRecords<PrivateVaccination>(app, "PrivateVaccinations", Read.Owner);
            MapRecords<PrivateMedication>(app, "PrivateMedications", Read.Owner);
            MapRecords<PrivateMedicalRecord>(app, "PrivateMedicalRecords", Read.Owner);
            MapRecords<PrivateMedicalScan>(app, "PrivateMedicalScans", Read.Owner);
            MapRecords<PrivateBloodResult>(app, "PrivateBloodResults", Read.Owner);
            MapRecords<PrivateUrineResult>(app, "PrivateUrineResults", Read.Owner);
            MapRecords<PrivateOtherResult>(app, "PrivateOtherResults", Read.Owner);
            MapRecords<PrivateOtherInformation>(app, "PrivateOtherInformations", Read.Owner);

            const string document = "api/Documents/{folder}/{fileName}";
            app.MapPut(document, async (HttpContext c, string folder, string fileName) =>
            {
                if (Auth(c) is not { } a) return Results.Unauthorized();
                using var bytes = new MemoryStream();
                await c.Request.Body.CopyToAsync(bytes);
                documents[(a.UserId, folder, fileName)] = bytes.ToArray();
                return Results.Ok();
            });
            app.MapGet(document, (HttpContext c, string folder, string fileName) =>
                Auth(c) is not { } a ? Results.Unauthorized()
                : documents.TryGetValue((a.UserId, folder, fileName), out var bytes) ? Results.Bytes(bytes, "application/octet-stream")
                : Results.NotFound());
            app.MapDelete(document, (HttpContext c, string folder, string fileName) =>
                Auth(c) is not { } a ? Results.Unauthorized()
                : documents.TryRemove((a.UserId, folder, fileName), out _) ? Results.Ok() : Results.NotFound());

            app.MapPost("api/Pdf/Public", WithBody<PublicPdfBody>((_, _, b) => Pdf("EldaNex - public (emergency) information",
                Fields(b.User)
                    .Concat(Section("Vaccinations", b.Vaccinations, v => v.Vaccination))
                    .Concat(Section("Allergies", b.Allergies, x => x.Allergy))
                    .Concat(Section("Medications", b.Medications, m => m.Medication)))));
            app.MapPost("api/Pdf/Private", WithBody<PrivatePdfBody>((_, _, b) => Pdf("EldaNex - private medical information",
                Fields(b.User)
                    .Concat(Section("Vaccinations", b.Vaccinations, v => $"{v.Vaccination} (expires {Day(v.ExpirationDate)})"))
                    .Concat(Section("Medications", b.Medications, m => Blank(m.Dosage) ? m.Medication : $"{m.Medication}, dosage {m.Dosage}"))
                    .Concat(Documents("Medical records", b.MedicalRecords))
                    .Concat(Documents("Medical scans", b.MedicalScans))
                    .Concat(Documents("Blood results", b.BloodResults))
                    .Concat(Documents("Urine results", b.UrineResults))
                    .Concat(Documents("Other results", b.OtherResults))
                    .Concat(Documents("Other information", b.OtherInformations)))));
        }

        void MapAccount(WebApplication app)
        {
            app.MapPost("api/Account/Register", async (HttpContext c) =>
            {
                var b = await Body<RegisterBody>(c);
                if (b == null || Blank(b.Email) || Blank(b.Password) || Blank(b.ConfirmPassword) || b.Password != b.ConfirmPassword)
                    return Results.BadRequest();
                var account = new Account
                {
                    UserId = Guid.NewGuid().ToString(), UserName = b.Email, Email = b.Email,
                    ConfirmCode = RandomText(16), Password = HashPassword(b.Password)
                };
                lock (accounts)
                {
                    if (accounts.Any(a => Match(a.Email, b.Email) || Match(a.UserName, b.Email))) return Results.BadRequest();
                    accounts.Add(account);
                }
                var link = $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}/api/Account/ConfirmEmail" +
                           $"?userId={Uri.EscapeDataString(account.UserId)}&code={account.ConfirmCode}";
                lock (mail)
                {
                    mail.WriteLine($"Mail to {account.Email}: confirm your EldaNex account by opening {link}");
                    mail.Flush();
                }
                return Results.Ok();
            });

            app.MapGet("api/Account/ConfirmEmail", (HttpContext c) =>
            {
                string userId = c.Request.Query["userId"], code = c.Request.Query["code"];
                lock (accounts)
                {
                    var a = accounts.FirstOrDefault(x => x.UserId == userId);
                    if (a == null || code == null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a.ConfirmCode), Encoding.UTF8.GetBytes(code)))
                        return Results.Text("This confirmation link is not valid.", statusCode: 400);
                    a.EmailConfirmed = true;
                }
                return Results.Text("Your email is confirmed: you can now sign in to EldaNex.");
            });

            app.MapPost("token", async (HttpContext c) =>
            {
                var refused = Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                if (!c.Request.HasFormContentType) return refused;
                var form = await c.Request.ReadFormAsync();
                string userName = form["username"], password = form["password"];
                Account a;
                lock (accounts) a = accounts.FirstOrDefault(x => Match(x.UserName, userName));
                if (form["grant_type"] != "password" || a == null || password == null || !CheckPassword(a.Password, password)) return refused;
                var token = RandomText(32);
                tokens[token] = (a.UserId, DateTime.UtcNow + tokenLifetime);
                return Results.Json(new { access_token = token, token_type = "bearer", expires_in = (long)tokenLifetime.TotalSeconds });
            });

            app.MapGet("api/Account/UserInfo", (HttpContext c) =>
            {
                if (Auth(c) is not { } a) return Results.Unauthorized();
                lock (accounts) return Results.Ok(new { a.Email, a.EmailConfirmed });
            });

            app.MapPost("api/Account/ChangeEmail", WithBody<EmailBody>((_, a, b) =>
            {
                lock (accounts)
                {
                    if (Blank(b.Email) || accounts.Any(x => x != a && (Match(x.Email, b.Email) || Match(x.UserName, b.Email)))) return Results.BadRequest();
                    a.Email = b.Email; // the user name stays, so signing in with it keeps working
                }
                return Results.Ok();
            }));

            app.MapPost("api/Account/ChangePassword", WithBody<PasswordBody>((_, a, b) =>
            {
                if (b.OldPassword == null || !CheckPassword(a.Password, b.OldPassword) || Blank(b.NewPassword) || b.NewPassword != b.ConfirmPassword)
                    return Results.BadRequest();
                a.Password = HashPassword(b.NewPassword);
                return Results.Ok();
            }));
        }

        /// <summary>
        /// GET ?userId= (one object when <paramref name="single"/>, else a list), POST, PUT {id} and DELETE {id} of one
        /// record type; changes need the token and touch only the token's own records.
        /// </summary>
        Table<T> MapRecords<T>(WebApplication app, string name, Read read, bool single = false, bool delete = true,
            Func<IEnumerable<T>, T, bool> conflict = null) where T : class
        {
            var table = new Table<T>(conflict);
            var path = "api/" + name;
            if (read != Read.None)
                app.MapGet(path, (HttpContext c) =>
                {
                    string userId = c.Request.Query["userId"];
                    Account a = null;
                    if (read == Read.Owner && (a = Auth(c)) == null) return Results.Unauthorized();
                    if (Blank(userId)) return Results.BadRequest();
                    if (read == Read.Owner && userId != a.UserId) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    var rows = table.Find(r => Table<T>.UserId(r) == userId);
                    return !single ? Results.Ok(rows) : rows.Count == 0 ? Results.NotFound() : Results.Ok(rows[^1]);
                });
            app.MapPost(path, WithBody<T>((_, a, item) => table.Post(item, a.UserId)));
            app.MapPut(path + "/{id}", WithBody<T>((c, a, item) => table.Put((string)c.Request.RouteValues["id"], item, a.UserId)));
            if (delete)
                app.MapDelete(path + "/{id}", (HttpContext c, string id) => Auth(c) is { } a ? table.Delete(id, a.UserId) : Results.Unauthorized());
            return table;
        }

        /// <summary>The account of the request's bearer token, or null when it has none, an unknown or an expired one.</summary>
        Account Auth(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            var token = header["Bearer ".Length..].Trim();
            if (!tokens.TryGetValue(token, out var t)) return null;
            if (t.Expires <= DateTime.UtcNow)
            {
                tokens.TryRemove(token, out _);
                return null;
            }
            lock (accounts) return accounts.FirstOrDefault(a => a.UserId == t.UserId);
        }

        /// <summary>A handler that answers 401 without a valid token, 400 without a readable JSON body (checked in that
        /// order), else what <paramref name="handle"/> answers. (Typed, so that its IResult is written, not dropped.)</summary>
        Delegate WithBody<T>(Func<HttpContext, Account, T, IResult> handle) where T : class =>
            (Func<HttpContext, Task<IResult>>)(async c =>
                Auth(c) is not { } a ? Results.Unauthorized() : await Body<T>(c) is { } body ? handle(c, a, body) : Results.BadRequest());

        static async Task<T> Body<T>(HttpContext c) where T : class
        {
            var options = c.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
            try { return await JsonSerializer.DeserializeAsync<T>(c.Request.Body, options); }
            catch (JsonException) { return null; }
        }

        static byte[] HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            return salt.Concat(Pbkdf2(password, salt)).ToArray();
        }

        static bool CheckPassword(byte[] stored, string password) =>
            CryptographicOperations.FixedTimeEquals(stored.AsSpan(16), Pbkdf2(password, stored[..16]));

        static byte[] Pbkdf2(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

        static string RandomText(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

        static bool Blank(string s) => string.IsNullOrWhiteSpace(s);

        static bool Match(string a, string b) => !Blank(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // PDF: lines of (text, heading); one per non-empty field of the user and one per list item.

        static IEnumerable<(string Text, bool Heading)> Fields(object user) =>
            from p in user?.GetType().GetProperties() ?? []
            where p.Name is not ("Id" or "UserId")
            let value = p.GetValue(user)
            let text = value is DateTime d ? Day(d) : value?.ToString() // enums by name
            where !Blank(text)
            select ($"{p.Name}: {text}", false);

        static IEnumerable<(string Text, bool Heading)> Section<T>(string heading, List<T> items, Func<T, string> text) =>
            items == null || items.Count == 0 ? []
                : items.Select(i => ("- " + text(i), false)).Prepend((heading, true));

        static IEnumerable<(string Text, bool Heading)> Documents<T>(string heading, List<T> items) where T : PrivateDocument =>
            Section(heading, items, d => $"{d.FileName} ({Day(d.Date)})");

        static IResult Pdf(string title, IEnumerable<(string Text, bool Heading)> lines)
        {
            const double margin = 50;
            var builder = new PdfDocumentBuilder();
            var regular = builder.AddStandard14Font(Standard14Font.Helvetica);
            var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
            PdfPageBuilder page = null;
            double y = 0;
            void Write(string text, PdfDocumentBuilder.AddedFont font, double size)
            {
                foreach (var part in Wrap(text, 90))
                {
                    if (page == null || y < margin)
                    {
                        page = builder.AddPage(PageSize.A4);
                        y = page.PageSize.Height - margin;
                    }
                    page.AddText(part, size, new PdfPoint(margin, y), font);
                    y -= size * 1.5;
                }
            }
            Write(title, bold, 16);
            foreach (var (text, heading) in lines)
                Write(text, heading ? bold : regular, heading ? 13 : 11);
            return Results.Bytes(builder.Build(), "application/pdf");
        }

        /// <summary>
        /// Splits text into lines of at most <paramref name="width"/> characters at spaces. PdfPig writes its standard
        /// fonts in StandardEncoding, which matches only ASCII: accents are dropped ("é" → "e"), other letters become '?'.
        /// </summary>
        static IEnumerable<string> Wrap(string text, int width)
        {
            var printable = new string(text.Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                .Select(ch => ch is '\n' or >= ' ' and <= '~' ? ch : ch is '\t' or '\r' ? ' ' : '?').ToArray());
            foreach (var paragraph in printable.Split('\n'))
            {
                var line = new StringBuilder();
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    for (var rest = word; rest.Length > 0;)
                    {
                        if (line.Length > 0 && line.Length + 1 + rest.Length > width)
                        {
                            yield return line.ToString();
                            line.Clear();
                        }
                        var take = Math.Min(rest.Length, width - line.Length - (line.Length > 0 ? 1 : 0));
                        if (line.Length > 0) line.Append(' ');
                        line.Append(rest[..take]);
                        rest = rest[take..];
                    }
                }
                if (line.Length > 0) yield return line.ToString();
            }
        }
    }

    /// <summary>The records of one type, in the order posted; Id and UserId are read and set by reflection.</summary>
    internal sealed class Table<T>(Func<IEnumerable<T>, T, bool> conflict) where T : class
    {
        static readonly PropertyInfo IdProperty = typeof(T).GetProperty("Id"), UserIdProperty = typeof(T).GetProperty("UserId");
        public static string Id(T r) => (string)IdProperty.GetValue(r);
        public static string UserId(T r) => (string)UserIdProperty.GetValue(r);
        readonly List<T> rows = new();

        public List<T> Find(Func<T, bool> match)
        {
            lock (rows) return rows.Where(match).ToList();
        }

        /// <summary>Stores the item as the account's (a new Id when blank); 409 when its Id is another account's or it conflicts.</summary>
        public IResult Post(T item, string userId)
        {
            UserIdProperty.SetValue(item, userId);
            if (string.IsNullOrWhiteSpace(Id(item))) IdProperty.SetValue(item, Guid.NewGuid().ToString());
            lock (rows)
            {
                var i = rows.FindIndex(r => Id(r) == Id(item));
                if (i >= 0 && UserId(rows[i]) != userId || conflict?.Invoke(rows, item) == true) return Results.Conflict();
                if (i >= 0) rows[i] = item;
                else rows.Add(item);
            }
            return Results.Ok(item);
        }

        public IResult Put(string id, T item, string userId)
        {
            IdProperty.SetValue(item, id);
            UserIdProperty.SetValue(item, userId);
            lock (rows)
            {
                var i = rows.FindIndex(r => Id(r) == id && UserId(r) == userId);
                if (i < 0) return Results.NotFound();
                if (conflict?.Invoke(rows, item) == true) return Results.Conflict();
                rows[i] = item;
            }
            return Results.Ok(item);
        }

        public IResult Delete(string id, string userId)
        {
            lock (rows)
            {
                var i = rows.FindIndex(r => Id(r) == id && UserId(r) == userId);
                if (i < 0) return Results.NotFound();
                rows.RemoveAt(i);
            }
            return Results.Ok();
        }
    }
}
