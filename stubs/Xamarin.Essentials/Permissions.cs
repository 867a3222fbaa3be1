// Stand-in for Xamarin.Essentials.Permissions: every permission is granted unless the run denies it
// (AndroidHost.DeniedPermissions, from CALNOMEX_DENY_PERMISSIONS); a denied one stays Denied, asking
// again changes nothing, and the system would show a rationale for it.
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Granted }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class Camera : BasePermission { }
        public class StorageRead : BasePermission { }
        public class StorageWrite : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => Task.FromResult(Status<TPermission>());

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            var status = Status<TPermission>();
            AndroidHost.Log($"[Device] permission {typeof(TPermission).Name}: {status}");
            return Task.FromResult(status);
        }

        public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new() => Status<TPermission>() == PermissionStatus.Denied;

        static PermissionStatus Status<TPermission>() =>
            AndroidHost.DeniedPermissions.Contains(typeof(TPermission).Name, StringComparer.OrdinalIgnoreCase) ? PermissionStatus.Denied : PermissionStatus.Granted;
    }
}
