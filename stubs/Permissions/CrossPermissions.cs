// Stands in for Plugin.Permissions: off a device the process may use the camera, so the status is Granted.
using System.Threading.Tasks;

namespace Plugin.Permissions.Abstractions
{
    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    using Plugin.Permissions.Abstractions;

    public class CameraPermission
    {
    }

    public class CrossPermissions
    {
        public static CrossPermissions Current { get; } = new CrossPermissions();

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : new() => Task.FromResult(PermissionStatus.Granted);

        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : new() => Task.FromResult(PermissionStatus.Granted);
    }
}
