// Stand-in for the Plugin.Permissions package, which is not served here: a desktop has no
// runtime permissions, so storage is always granted.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Disabled,
        Granted,
        Restricted,
        Unknown
    }
}

namespace Plugin.Permissions
{
    public class CrossPermissions
    {
        public static CrossPermissions Current { get; } = new CrossPermissions();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) =>
            Task.FromResult(permission == Permission.Storage ? PermissionStatus.Granted : PermissionStatus.Unknown);

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) => Task.FromResult(false);

        /// <summary>
        /// Asks nobody: each distinct permission just gets its check result, whereas the plugin
        /// shows the platform's permission prompt.
        /// </summary>
        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions.Distinct())
            {
                results[permission] = await CheckPermissionStatusAsync(permission);
            }
            return results;
        }
    }
}
