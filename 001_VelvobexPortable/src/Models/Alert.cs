/*
 * Carries one alert's message, sound, vibration and badge settings and its timestamps as settable
 * properties with no logic; apart from AlertId and UserId, every member is nullable or a string,
 * so any of them may be absent.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class Alert
    {
        public Guid AlertId { get; set; }

        public DateTimeOffset? Created { get; set; }

        public DateTimeOffset? NotifiedPush { get; set; }

        public DateTimeOffset? NotifiedLocal { get; set; }

        public Guid? DeviceIdentifier { get; set; }

        public string Message { get; set; }

        public string Sound { get; set; }

        public bool? Vibrate { get; set; }

        public int? BadgeIncrement { get; set; }

        public int? PushAttempts { get; set; }

        public Guid UserId { get; set; }

        public bool? LocalOnly { get; set; }

        public string UserFullName { get; set; }
    }
}
