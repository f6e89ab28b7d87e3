using System;

namespace Velvobex.Portable.Helpers
{
    /// <summary>
    /// A one-time password for an identifier that changes every 30 seconds: the time step is mixed with the identifier.
    /// </summary>
    public class TimeOneTimePassword : HmacOneTimePassword
    {
        public const int TimeStepSeconds = 30;

        public string GetPassword(Guid identifier)
        {
            var bytes = identifier.ToByteArray();
            var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / TimeStepSeconds;
            return GetPassword(step ^ BitConverter.ToInt64(bytes, 0) ^ BitConverter.ToInt64(bytes, 8));
        }
    }
}
