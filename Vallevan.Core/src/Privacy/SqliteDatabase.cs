using System.Runtime.InteropServices;
using System.Text;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Privacy;

/// <summary>Minimal SQLite access through the system's own SQLite library, so the
/// browser's cookie files can be read without shipping a library.
///
/// <para>The platform library is resolved at runtime through <c>NativeLibrary</c> and
/// called through delegates.</para></summary>
public sealed class SqliteDatabase : IDisposable
{
    /// <summary>
    /// These values are SQLite's result codes and sqlite3_open_v2 flag bits as the C API defines
    /// them.
    /// </summary>
    private const int SQLITE_OK = 0;
    private const int SQLITE_ROW = 100;
    private const int SQLITE_DONE = 101;
    private const int OPEN_READONLY = 1;
    private const int OPEN_READWRITE = 2;
    private const int OPEN_CREATE = 4;

    /// <summary>
    /// −1 is SQLITE_TRANSIENT: SQLite copies bound text before sqlite3_bind_text returns, so the
    /// managed byte array need not outlive the call.
    /// </summary>
    private static readonly IntPtr Transient = new(-1);

    /// <summary>null when no system SQLite library could be loaded; <see cref="Open"/>
    /// then throws, and <see cref="IsAvailable"/> reports it.</summary>
    private static readonly Native? Api = Native.TryLoad();

    private nint _db;

    private SqliteDatabase(nint db) { _db = db; }

    public static bool IsAvailable => Api is not null;

    /// <summary>The name of the loaded system SQLite library, or null.</summary>
    public static string? LibraryName => Api?.Name;

    public static SqliteDatabase Open(string path, bool readOnly, bool create = false)
    {
        if (Api is null)
            throw new SqliteException(-1, L.T("Sistem SQLite kitaplığı bulunamadı."));

        // The conditional binds looser than the bitwise or, so read-only never creates. With
        // readOnly false and create true, flags are 2 | 4 = 6.
        int flags = readOnly ? OPEN_READONLY : OPEN_READWRITE | (create ? OPEN_CREATE : 0);

        // The final 0 selects the default VFS, and the path must be NUL-terminated, which Utf8
        // ensures.
        int r = Api.OpenV2(Utf8(path), out var db, flags, 0);

        if (r != SQLITE_OK)
        {
            string message = db != 0
                ? Marshal.PtrToStringUTF8(Api.ErrMsg(db)) ?? L.T($"SQLite hata kodu {r}")
                : L.T($"SQLite hata kodu {r}");

            // sqlite3_open_v2 can hand back a handle even when it fails, so the handle is closed
            // here to free it.
            if (db != 0) Api.CloseV2(db);

            throw new SqliteException(r, message);
        }

        // Calls then retry for up to 2000 ms on a locked database before returning SQLITE_BUSY.
        Api.BusyTimeout(db, 2000);

        return new SqliteDatabase(db);
    }

    public void Execute(string sql)
    {
        var api = Api!;
        int r = api.Exec(Handle, Utf8(sql), 0, 0, out var err);

        if (r != SQLITE_OK)
        {
            var message = err != 0 ? Marshal.PtrToStringUTF8(err) : null;

            // The error text is allocated by SQLite and must be released with sqlite3_free once it
            // has been copied into a managed string.
            if (err != 0) api.Free(err);

            throw new SqliteException(r, message ?? LastError());
        }
    }

    public List<string?[]> Query(string sql, params string[] parameters)
    {
        var rows = new List<string?[]>();
        Run(sql, parameters, stmt =>
        {
            var api = Api!;
            int count = api.ColumnCount(stmt);
            var row = new string?[count];
            for (int i = 0; i < count; i++)
            {
                // SQL NULL comes back as a zero pointer. Numbers are converted to text by SQLite.
                // The pointer is valid only until the next step, so it is copied at once.
                var ptr = api.ColumnText(stmt, i);
                row[i] = ptr == 0 ? null : Marshal.PtrToStringUTF8(ptr);
            }
            rows.Add(row);
        });
        return rows;
    }

    public int ExecuteNonQuery(string sql, params string[] parameters)
    {
        Run(sql, parameters, _ => { });
        // sqlite3_changes reports the rows changed by the most recent completed INSERT, UPDATE or
        // DELETE on this connection, which is the statement Run just finished.
        return Api!.Changes(Handle);
    }

    private void Run(string sql, string[] parameters, Action<nint> onRow)
    {
        var api = Api!;
        // A length of −1 makes SQLite read up to the NUL terminator. Any text after the first
        // statement is ignored, since the tail pointer is not requested.
        int r = api.PrepareV2(Handle, Utf8(sql), -1, out var stmt, 0);
        if (r != SQLITE_OK) throw new SqliteException(r, LastError());

        try
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                var bytes = Encoding.UTF8.GetBytes(parameters[i]);
                // Placeholders are numbered from 1, so parameters[0] fills ?1.
                r = api.BindText(stmt, i + 1, bytes, bytes.Length, Transient);
                if (r != SQLITE_OK) throw new SqliteException(r, LastError());
            }

            while ((r = api.Step(stmt)) == SQLITE_ROW)
                onRow(stmt);

            // Any code other than SQLITE_DONE, such as SQLITE_BUSY, ends the loop as an error.
            if (r != SQLITE_DONE) throw new SqliteException(r, LastError());
        }
        finally
        {
            // Runs even after a bind or step failure, so no prepared statement stays open on the
            // connection.
            api.Finalize(stmt);
        }
    }

    private nint Handle
    {
        get
        {
            if (_db == 0) throw new ObjectDisposedException(nameof(SqliteDatabase));
            return _db;
        }
    }

    /// <summary>
    /// Reads _db directly rather than through Handle.
    /// </summary>
    private string LastError() =>
        Marshal.PtrToStringUTF8(Api!.ErrMsg(_db)) ?? L.T("bilinmeyen SQLite hatası");

    /// <summary>NUL-terminated UTF-8 for SQLite's C string parameters.</summary>
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + '\0');

    public void Dispose()
    {
        // A repeated Dispose does nothing. Zeroing the handle afterwards makes Handle reject later
        // use.
        if (_db == 0) return;
        Api?.CloseV2(_db);
        _db = 0;
    }

    /// <summary>SQLite C entry points of the platform library, resolved at runtime and
    /// called through Cdecl delegates.</summary>
    private sealed class Native
    {
        /// <summary>
        /// The order sets preference: on Windows winsqlite3.dll is tried before sqlite3.dll.
        /// </summary>
        private static readonly string[] Candidates = OperatingSystem.IsWindows()
            ? ["winsqlite3.dll", "sqlite3.dll"]
            : OperatingSystem.IsMacOS()
                ? ["libsqlite3.dylib"]
                : ["libsqlite3.so.0", "libsqlite3.so"];

        public required string Name { get; init; }
        public required OpenV2Fn OpenV2 { get; init; }
        public required CloseFn CloseV2 { get; init; }
        public required ErrMsgFn ErrMsg { get; init; }
        public required BusyTimeoutFn BusyTimeout { get; init; }
        public required ExecFn Exec { get; init; }
        public required FreeFn Free { get; init; }
        public required PrepareV2Fn PrepareV2 { get; init; }
        public required BindTextFn BindText { get; init; }
        public required StmtFn Step { get; init; }
        public required StmtFn Finalize { get; init; }
        public required StmtFn ColumnCount { get; init; }
        public required ColumnTextFn ColumnText { get; init; }
        public required DbIntFn Changes { get; init; }

        public static Native? TryLoad()
        {
            foreach (var candidate in Candidates)
            {
                // If a candidate lacks any one of the exports, GetExport throws
                // EntryPointNotFoundException and the next candidate is tried. When none
                // qualifies, the result is null and IsAvailable is false. A library that loads
                // successfully is never freed.
                if (!NativeLibrary.TryLoad(candidate, out var lib)) continue;
                try
                {
                    return new Native
                    {
                        Name = candidate,
                        OpenV2 = Export<OpenV2Fn>("sqlite3_open_v2", lib),
                        CloseV2 = Export<CloseFn>("sqlite3_close_v2", lib),
                        ErrMsg = Export<ErrMsgFn>("sqlite3_errmsg", lib),
                        BusyTimeout = Export<BusyTimeoutFn>("sqlite3_busy_timeout", lib),
                        Exec = Export<ExecFn>("sqlite3_exec", lib),
                        Free = Export<FreeFn>("sqlite3_free", lib),
                        PrepareV2 = Export<PrepareV2Fn>("sqlite3_prepare_v2", lib),
                        BindText = Export<BindTextFn>("sqlite3_bind_text", lib),
                        Step = Export<StmtFn>("sqlite3_step", lib),
                        Finalize = Export<StmtFn>("sqlite3_finalize", lib),
                        ColumnCount = Export<StmtFn>("sqlite3_column_count", lib),
                        ColumnText = Export<ColumnTextFn>("sqlite3_column_text", lib),
                        Changes = Export<DbIntFn>("sqlite3_changes", lib),
                    };
                }
                catch (EntryPointNotFoundException)
                {
                    NativeLibrary.Free(lib);
                }
            }
            return null;
        }

        /// <summary>Resolves an export of the loaded library as a delegate.</summary>
        private static T Export<T>(string export, IntPtr lib) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, export));

        /// <summary>
        /// Byte arrays are passed as pointers to their first element for the duration of the call,
        /// and out IntPtr receives the handle written by the C function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int OpenV2Fn(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CloseFn(IntPtr db);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr ErrMsgFn(IntPtr db);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int BusyTimeoutFn(IntPtr db, int ms);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ExecFn(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, out IntPtr errmsg);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeFn(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PrepareV2Fn(IntPtr db, byte[] sql, int nByte, out IntPtr stmt, IntPtr tail);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int BindTextFn(IntPtr stmt, int index, byte[] text, int n, IntPtr destructor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int StmtFn(IntPtr stmt);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr ColumnTextFn(IntPtr stmt, int col);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int DbIntFn(IntPtr db);
    }
}

/// <summary>An SQLITE_* error; <see cref="IsLocked"/>: the file is busy or locked,
/// typically by the running browser.</summary>
public sealed class SqliteException(int code, string message) : Exception(message)
{
    /// <summary>
    /// Besides SQLite codes, −1 comes from Open when no library loaded, and that gives −1 &amp;
    /// 0xFF = 255, not a locked code. An extended code such as 261 masks to 5 and counts as locked.
    /// </summary>
    public int Code { get; } = code;
    /// <summary>SQLITE_BUSY / SQLITE_LOCKED — note the masking: <c>SQLITE_BUSY_RECOVERY</c>
    /// and the rest come as <c>code &amp; 0xFF</c>.</summary>
    public bool IsLocked => (Code & 0xFF) is 5 or 6;
}
