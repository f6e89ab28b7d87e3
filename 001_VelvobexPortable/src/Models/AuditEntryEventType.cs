/*
 * Declares audit event kinds numbered from 0 to 15, with Table as the default.
 * IAuditRepository.WriteAudit takes one of these as its eventType.
 */
namespace Velvobex.Portable.Models
{
    public enum AuditEntryEventType
    {
        Table = 0,
        Login = 1,
        LoginOff = 2,
        UserRegistered = 3,
        CustomerCreated = 4,
        ReportRender = 5,
        RoleAssigned = 6,
        RoleUnassigned = 7,
        SetDeviceFlags = 8,
        ClearDeviceFlags = 9,
        DeviceDeleted = 10,
        DeviceBanned = 11,
        DeviceAuthorised = 12,
        Impersonated = 13,
        Updated = 14,
        Deleted = 15
    }
}
