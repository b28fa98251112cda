/*
 * Keeps the session and identity values in the device's settings store through
 * CrossSettings.Current, which is read and written on every access; nothing is cached here. Each
 * value is stored under its property's name via nameof, so renaming a property leaves what was
 * stored under the old name unreachable. A string that was never stored reads as empty.
 */
using System;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace EldaNex.Helpers
{
    /// <summary>
    /// The signed-in user's session and identity, kept in the device's settings store.
    /// </summary>
    public static class Settings
    {
        private static ISettings AppSettings => CrossSettings.Current;

        public static string AccessToken
        {
            get => AppSettings.GetValueOrDefault(nameof(AccessToken), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(AccessToken), value);
        }

        public static DateTime AccessTokenExpirationDate
        {
            // Before any login has stored an expiry, the fallback is the moment of reading. A
            // check such as ApiServices.IsTokenValid reads UtcNow again afterwards, finds the
            // expiry not later, and treats the token as expired.
            get => AppSettings.GetValueOrDefault(nameof(AccessTokenExpirationDate), DateTime.UtcNow);
            set => AppSettings.AddOrUpdateValue(nameof(AccessTokenExpirationDate), value);
        }

        public static string UserName
        {
            get => AppSettings.GetValueOrDefault(nameof(UserName), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(UserName), value);
        }

        public static string ImplantId
        {
            get => AppSettings.GetValueOrDefault(nameof(ImplantId), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(ImplantId), value);
        }

        public static string UserId
        {
            get => AppSettings.GetValueOrDefault(nameof(UserId), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(UserId), value);
        }

        public static string Email
        {
            get => AppSettings.GetValueOrDefault(nameof(Email), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(Email), value);
        }

        public static string Password
        {
            get => AppSettings.GetValueOrDefault(nameof(Password), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(Password), value);
        }
    }
}
