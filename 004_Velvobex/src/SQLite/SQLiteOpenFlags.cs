/*
 * Lists the flag values for opening a SQLite database; members combine with bitwise OR, for
 * example ReadWrite | Create gives 6.
 */
using System;
using System.Linq.Expressions;

using Velvobex.Portable.Query;
using SQLite;
using Result = SQLite.SQLite3.Result;
using System.Data.Common;
using Velvobex.Portable.Database;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Model;

#pragma warning disable 1591 // xml doc comments

namespace SQLite
{
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1, ReadWrite = 2, Create = 4,
        NoMutex = 0x8000, FullMutex = 0x10000,
        SharedCache = 0x00020000, PrivateCache = 0x00040000,
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        /// <summary>
        /// 0x00300000 is the bitwise OR of the two values above, so HasFlag on this value also
        /// matches both of them.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }
}
#pragma warning restore 1591 // xml doc comments
