/*
 * Binds the native e_sqlite3 library through P/Invoke for opening connections, preparing and
 * stepping statements, binding parameters, reading columns and incremental blob I/O. Callers hold
 * raw handles. A db handle from Open feeds Prepare2, BusyTimeout, Changes and GetErrmsg. A
 * statement handle from Prepare2 is bound, stepped until Done, read column by column and released
 * with Finalize. A blob handle from BlobOpen is read or written and released with BlobClose. SQL
 * text, column text and messages cross as UTF-16, while blob names cross as null-terminated UTF-8.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SQLite
{
    public static class SQLite3
    {
        /// <summary>
        /// Values mirror SQLite's primary result codes; Row and Done are the non-error results of
        /// Step, meaning a row is ready or the statement has finished.
        /// </summary>
        public enum Result : int
        {
            OK = 0, Error = 1, Internal = 2, Perm = 3, Abort = 4, Busy = 5, Locked = 6, NoMem = 7, ReadOnly = 8,
            Interrupt = 9, IOError = 10, Corrupt = 11, NotFound = 12, Full = 13, CannotOpen = 14, LockErr = 15,
            Empty = 16, SchemaChngd = 17, TooBig = 18, Constraint = 19, Mismatch = 20, Misuse = 21,
            NotImplementedLFS = 22, AccessDenied = 23, Format = 24, Range = 25, NonDBFile = 26, Notice = 27,
            Warning = 28, Row = 100, Done = 101
        }

        /// <summary>
        /// Matches the datatype codes sqlite3_column_type returns, so it serves directly as that
        /// import's return type.
        /// </summary>
        public enum ColType : int
        {
            Integer = 1, Float = 2, Text = 3, Blob = 4, Null = 5
        }

        const string LibraryPath = "e_sqlite3";

        /// <summary>
        /// sqlite3_open_v2 reads the filename as null-terminated UTF-8, so the bytes must already
        /// be in that form; IntPtr.Zero for zvfs selects the default VFS.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Open(byte[] filename, out IntPtr db, int flags, IntPtr zvfs);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Close(IntPtr db);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Initialize();

        [DllImport(LibraryPath, EntryPoint = "sqlite3_shutdown", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Shutdown();

        /// <summary>
        /// SQLite retries a locked database for up to this many milliseconds before returning Busy.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result BusyTimeout(IntPtr db, int milliseconds);

        /// <summary>
        /// Counts rows changed by the most recent INSERT, UPDATE or DELETE on this connection.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_changes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Changes(IntPtr db);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_libversion", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr LibVersion();

        public static string Version()
        {
            // The version string is static memory owned by SQLite, so it is copied and never
            // freed.
            return Marshal.PtrToStringAnsi(LibVersion());
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_errmsg16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Errmsg(IntPtr db);

        public static string GetErrmsg(IntPtr db)
        {
            // The message describes the latest failing call on this connection and can change with
            // the next call, so it is copied at once.
            return Marshal.PtrToStringUni(Errmsg(db));
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_prepare16_v2", CallingConvention = CallingConvention.Cdecl)]
        static extern Result Prepare16(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql, int numBytes, out IntPtr stmt, IntPtr pzTail);

        public static Result Prepare2(IntPtr db, string query, out IntPtr stmt)
        {
            // The length is in bytes of UTF-16, two per char, so "SELECT 1" with 8 chars passes
            // 16; no tail pointer is requested, so any statement after the first is ignored.
            return Prepare16(db, query, query.Length * 2, out stmt, IntPtr.Zero);
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Step(IntPtr stmt);

        /// <summary>
        /// Each handle from Prepare2 needs exactly one Finalize.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Finalize(IntPtr stmt);

        /// <summary>
        /// Bind calls take 1-based parameter indexes and return raw result codes as int rather than
        /// Result.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_null", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindNull(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_int64", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindInt64(IntPtr stmt, int index, long val);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_double", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindDouble(IntPtr stmt, int index, double val);

        /// <summary>
        /// n is a byte count. The marshalled string lives only for this call, so the free argument
        /// must make SQLite take its own copy.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_text16", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int BindText(IntPtr stmt, int index, [MarshalAs(UnmanagedType.LPWStr)] string val, int n, IntPtr free);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_blob", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindBlob(IntPtr stmt, int index, byte[] val, int n, IntPtr free);

        /// <summary>
        /// Column reads take 0-based indexes, unlike the bind calls.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_count", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ColumnCount(IntPtr stmt);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_name16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnName16Internal(IntPtr stmt, int index);

        public static string ColumnName16(IntPtr stmt, int index)
        {
            return Marshal.PtrToStringUni(ColumnName16Internal(stmt, index));
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_table_name16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnTableName16(IntPtr stmt, int index);

        public static string ColumnTableName(IntPtr stmt, int index)
        {
            // A column computed by an expression has no source table, so the native pointer is
            // null and the string is null.
            return Marshal.PtrToStringUni(ColumnTableName16(stmt, index));
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_origin_name16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnOriginName16(IntPtr stmt, int index);

        public static string ColumnOriginName(IntPtr stmt, int index)
        {
            // Gives the column's name in its table, which can differ from ColumnName16 when the
            // query uses an alias.
            return Marshal.PtrToStringUni(ColumnOriginName16(stmt, index));
        }

        /// <summary>
        /// Valid for the current row only, so call it after Step returns Row and before any
        /// conversion on that column.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_type", CallingConvention = CallingConvention.Cdecl)]
        public static extern ColType ColumnType(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_int64", CallingConvention = CallingConvention.Cdecl)]
        public static extern long ColumnInt64(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_double", CallingConvention = CallingConvention.Cdecl)]
        public static extern double ColumnDouble(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_text16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnText16(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_bytes16", CallingConvention = CallingConvention.Cdecl)]
        static extern int ColumnBytes16(IntPtr stmt, int index);

        public static string ColumnString(IntPtr stmt, int index)
        {
            // Text is fetched before its byte count, since fetching it can convert the value and
            // change its length.
            var text = ColumnText16(stmt, index);
            // The count is in bytes and halved to chars, e.g. 10 bytes give a 5-char string; a SQL
            // NULL yields a null pointer and so null.
            return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, ColumnBytes16(stmt, index) / 2);
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_blob", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnBlob(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl)]
        static extern int ColumnBytes(IntPtr stmt, int index);

        public static byte[] ColumnByteArray(IntPtr stmt, int index)
        {
            // A zero-length or NULL value returns an empty array rather than null, and the copy is
            // skipped because the blob pointer may then be null.
            var length = ColumnBytes(stmt, index);
            var result = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(ColumnBlob(stmt, index), result, 0, length);
            }
            return result;
        }

        [DllImport(LibraryPath, EntryPoint = "sqlite3_blob_open", CallingConvention = CallingConvention.Cdecl)]
        static extern Result BlobOpen(IntPtr db, byte[] dbName, byte[] table, byte[] column, long rowId, int flags, out IntPtr blob);

        public static Result BlobOpen(IntPtr db, string dbName, string table, string column, long rowId, int flags, out IntPtr blob)
        {
            // Each name becomes zero-terminated UTF-8, as sqlite3_blob_open expects.
            return BlobOpen(db, Utf8Z(dbName), Utf8Z(table), Utf8Z(column), rowId, flags, out blob);
        }

        static byte[] Utf8Z(string s)
        {
            // Appending the zero char before encoding adds the single terminating zero byte, e.g.
            // "t" becomes 0x74 0x00.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        /// <summary>
        /// Copies n bytes starting at offset; reading past BlobBytes fails with Error rather than
        /// returning fewer bytes.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_blob_read", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result BlobRead(IntPtr blob, byte[] buffer, int n, int offset);

        /// <summary>
        /// Writes cannot change the blob's size, so offset plus n must stay within BlobBytes.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_blob_write", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result BlobWrite(IntPtr blob, byte[] buffer, int n, int offset);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_blob_bytes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BlobBytes(IntPtr blob);

        /// <summary>
        /// Releases the handle from BlobOpen; each opened blob needs exactly one close.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_blob_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result BlobClose(IntPtr blob);
    }
}
