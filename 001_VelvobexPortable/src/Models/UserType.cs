/*
 * Declares a Flags enum, so a value holding both User | Client is 3.
 */
using System;

namespace Velvobex.Portable.Models
{
    [Flags]
    public enum UserType
    {
        User = 1,
        Client = 2
    }
}
