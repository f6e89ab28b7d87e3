/*
 * Declares a connectable transport that reports CurrentState and raises StateChanged. Its Reset
 * takes an inactivity timeout as a TimeSpan.
 */
using System;

namespace Velvobex.Portable.Net
{
    public interface IInterruptTransport
    {
        event EventHandler<ConnectionStateChanged> StateChanged;

        void Reset(TimeSpan inactivityTimeout);

        ConnectionState CurrentState { get; }

        void Connect();

        void Disconnect();
    }
}
