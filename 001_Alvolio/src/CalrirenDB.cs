/*
 * Keeps one static set of database settings read from the INI DATABASE entry and runs SQL against
 * either MySQL or an OLE DB Access file with them. Init must run first, because it fills DB_Ver,
 * DB_Host, DB_DB and the MySQL connection string that every MySQL helper reads. Each MySQL helper
 * opens its own connection through OpenAndPrepareAsync, runs one command with named parameters and
 * disposes the connection before returning. The Mdb helpers instead build their connection string
 * from DB_Ver and DB_Host on each call and run synchronous OLE DB calls on the thread pool. IsMdb
 * tells callers which family of helpers to use.
 */
using System;
using System.Data;
using System.Data.OleDb;
using MySqlConnector;
using System.Threading;
using System.Threading.Tasks;

namespace Alvolio
{
    /// <summary>
    /// CalrirenDB - MySQL 관리 클래스
    /// INI DATABASE 설정에 따라 연결 구성
    ///
    /// 모드:
    ///   MDB 모드:   IsMdb = true  → System.Data.OleDb.OleDbConnection 으로 MDB 접속
    ///   MySQL 모드: IsMdb = false → MySqlConnector 로 MySQL 접속
    /// </summary>
    public static class CalrirenDB
    {
        // =============================================
        // 상태
        // =============================================
        public static bool IsOpen { get; private set; } = false;
        /// <summary>
        /// These three fields stay empty until Init runs, so IsMdb is false and MdbConnStr has no
        /// data source before then.
        /// </summary>
        public static string DB_Ver { get; private set; } = "";
        public static string DB_Host { get; private set; } = "";
        public static string DB_DB { get; private set; } = "";
        /// <summary>
        /// The MySQL connection string, built only by Init and shared by every MySQL helper and
        /// NewConn.
        /// </summary>
        private static string _connStr = "";

        /// <summary>
        /// true → MDB OLEDB 모드 (버전 "12" = Access 2007+ ACE.OLEDB.12.0)
        /// false → MySQL 모드
        /// </summary>
        public static bool IsMdb => DB_Ver == "1" || DB_Ver == "12";

        /// <summary>
        /// MDB OLEDB 연결 문자열 반환
        /// DB_Ver="12" → ACE.OLEDB.12.0, 그 외 → Jet.OLEDB.4.0
        /// </summary>
        public static string MdbConnStr
        {
            get
            {
                // In MDB mode DB_Host holds the database file path, not a server name, so it
                // becomes the OLE DB Data Source.
                if (DB_Ver == "12")
                    return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + DB_Host + ";";
                else
                    return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + DB_Host + ";";
            }
        }

        /// <summary>
        /// Both values are filled by Init and are only reported in its log line in the code shown
        /// here.
        /// </summary>
        public static int IniFieldCount { get; private set; }
        public static bool UsedDefaultAccount { get; private set; }

        // =============================================
        // 초기화 - INI에서 DB 설정 로드 후 연결문자열 구성
        // =============================================
        /// <summary>
        /// INI DATABASE 필드 파싱: [Ver,Host,DB,User,Pw,Port]
        ///   Ver 기본 "51", Host 기본 "localhost", DB 기본 "erp"
        ///   User/Pw 가 없으면 기본 계정 사용, Port 기본 "3306"
        ///
        ///   vb6ServerLayout = true 이고 필드가 4~5개일 때:
        ///   기본 계정 사용, 4번째 필드를 포트로 사용 (비어 있으면 "3306")
        /// </summary>
        public static void Init(bool vb6ServerLayout = false)
        {
            // Split always returns at least one element, so dbParts[0] is always safe, but missing
            // trailing fields fall back to the defaults below.
            string iniIp = CalrirenIni.Get("DATABASE", "DB", "51,localhost,erp");
            string[] dbParts = iniIp.Split(',');

            // 기본 계정
            var defaultAcc = Calriren.FromBase64("dQBzAGUAcgAsAHAAYQBzAHMA").Split(',');

            // For example, "12,C:\data\a.mdb" gives DB_Ver "12", DB_Host "C:\data\a.mdb" and the
            // default DB_DB "erp".
            DB_Ver = dbParts.Length > 0 ? dbParts[0].Trim() : "51";
            DB_Host = dbParts.Length > 1 ? dbParts[1].Trim() : "localhost";
            DB_DB = dbParts.Length > 2 ? dbParts[2].Trim() : "erp";

            // Server layout applies only when the caller asks for it and the entry has exactly
            // four or five fields; with six fields the normal layout is used even if the flag is
            // set.
            bool serverLayout = vb6ServerLayout && (dbParts.Length == 4 || dbParts.Length == 5);
            // Outside server layout with exactly four fields, the user comes from the INI but the
            // password still comes from the default pair, while UsedDefaultAccount stays false.
            string dbUser = !serverLayout && dbParts.Length > 3 ? dbParts[3].Trim() : defaultAcc[0];
            string dbPw = !serverLayout && dbParts.Length > 4 ? dbParts[4].Trim() : defaultAcc[1];
            string portUsed;

            if (!serverLayout)
            {
                portUsed = dbParts.Length > 5 ? dbParts[5].Trim() : "3306";
            }
            else
            {
                string ip3 = dbParts[3].Trim();
                portUsed = !string.IsNullOrEmpty(ip3) ? ip3 : "3306";
            }

            IniFieldCount = dbParts.Length;
            // True when neither user nor password was read from the INI, that is, in server layout
            // or with three or fewer fields.
            UsedDefaultAccount = serverLayout || dbParts.Length < 4;
            PortUsed = portUsed;

            // Built even when IsMdb is true; the MySQL helpers do not check the mode.
            _connStr = $"Server={DB_Host};Port={portUsed};Database={DB_DB};" +
                       $"Uid={dbUser};Pwd={dbPw};" +
                       $"CharSet=utf8;" +
                       $"AllowPublicKeyRetrieval=false;" +
                       $"SslMode=Preferred;" +
                       $"OldGuids=true;";
            CalrirenLog.Write($"CalrirenDB.Init: ver={DB_Ver} host={DB_Host} db={DB_DB} fields={IniFieldCount} port={PortUsed} defaultAccount={UsedDefaultAccount}");
        }

        /// <summary>
        /// Holds "3306" until Init overwrites it with the port chosen above.
        /// </summary>
        public static string PortUsed { get; private set; } = "3306";

        // =============================================
        // DB 연결
        // =============================================
        /// <summary>
        /// 서버 연결 확인
        /// </summary>
        public static async Task<bool> TestAsync()
        {
            try
            {
                // The connection is opened and prepared only to prove it works, and it is disposed
                // when the method returns.
                await using var conn = await OpenAndPrepareAsync();
                IsOpen = true;
                CalrirenLog.Write($"CalrirenDB 연결 성공: {DB_Host}/{DB_DB}");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including the session SET statement, is caught here, so callers get
                // false instead of an exception.
                IsOpen = false;
                CalrirenLog.WriteError($"CalrirenDB 연결 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// DB 연결 생성 (각 요청마다 새 연결)
        /// </summary>
        public static MySqlConnection NewConn()
        {
            // Returns an unopened connection that the caller must open and dispose; the
            // sql_big_selects session setting is not applied to it.
            return new MySqlConnection(_connStr);
        }

        // 연결 직후 sql_big_selects=1 설정
        private static async Task<MySqlConnection> OpenAndPrepareAsync(CancellationToken ct = default)
        {
            // The caller owns the returned open connection and must dispose it, as every helper
            // here does with await using.
            var conn = new MySqlConnection(_connStr);
            try
            {
                await conn.OpenAsync(ct);
                await using var setCmd = new MySqlCommand("SET SESSION sql_big_selects = 1", conn);
                await setCmd.ExecuteNonQueryAsync(ct);
            }
            catch
            {
                // Disposing before rethrowing keeps a connection that failed to open or to prepare
                // from being left behind.
                await conn.DisposeAsync();
                throw;
            }
            return conn;
        }

        // =============================================
        // SELECT - 조회 (DataTable 반환)
        // =============================================
        public static async Task<DataTable> DtAsync(string sql,
            params (string name, object? value)[] prms)
        {
            await using var conn = await OpenAndPrepareAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            foreach (var (name, value) in prms)
                cmd.Parameters.AddWithValue(name, value);

            // Columns are built by hand rather than with DataTable.Load so that repeated result
            // column names can be renamed by SafeColName instead of clashing.
            var dt = new DataTable();
            await using var reader = await cmd.ExecuteReaderAsync();
            for (int i = 0; i < reader.FieldCount; i++)
                dt.Columns.Add(SafeColName(dt, reader.GetName(i)), reader.GetFieldType(i) ?? typeof(object));
            while (await reader.ReadAsync())
            {
                var row = dt.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                dt.Rows.Add(row);
            }
            return dt;
        }

        public static async Task<DataTable> DtAsync(string sql, CancellationToken ct,
            params (string name, object? value)[] prms)
        {
            // The token is passed to the open, execute and read calls, so cancellation can stop
            // the query at any of those steps.
            await using var conn = await OpenAndPrepareAsync(ct);
            await using var cmd = new MySqlCommand(sql, conn);
            foreach (var (name, value) in prms)
                cmd.Parameters.AddWithValue(name, value);
            var dt = new DataTable();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            for (int i = 0; i < reader.FieldCount; i++)
                dt.Columns.Add(SafeColName(dt, reader.GetName(i)), reader.GetFieldType(i) ?? typeof(object));
            while (await reader.ReadAsync(ct))
            {
                var row = dt.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                dt.Rows.Add(row);
            }
            return dt;
        }

        // Command 타임아웃을 지정할 수 있는 오버로드 (기본 30초 → 늘려야 하는 쿼리용)
        public static async Task<DataTable> DtAsync(string sql, int timeout,
            CancellationToken ct = default, params (string name, object? value)[] prms)
        {
            await using var conn = await OpenAndPrepareAsync(ct);
            await using var cmd = new MySqlCommand(sql, conn);
            // CommandTimeout is in seconds; the three-argument call DtAsync(sql, 120) binds here
            // because 120 is an int.
            cmd.CommandTimeout = timeout;
            foreach (var (name, value) in prms)
                cmd.Parameters.AddWithValue(name, value);
            var dt = new DataTable();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            for (int i = 0; i < reader.FieldCount; i++)
                dt.Columns.Add(SafeColName(dt, reader.GetName(i)), reader.GetFieldType(i) ?? typeof(object));
            while (await reader.ReadAsync(ct))
            {
                var row = dt.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                dt.Rows.Add(row);
            }
            return dt;
        }

        // 컬럼명 중복 방지 (MariaDB 파생테이블 alias 생략 시 동일 이름 컬럼 발생)
        private static string SafeColName(DataTable dt, string name)
        {
            // For example, three result columns all named "id" become "id", "id1" and "id2"; the
            // loop also skips any suffix already taken.
            if (!dt.Columns.Contains(name)) return name;
            int n = 1;
            while (dt.Columns.Contains(name + n)) n++;
            return name + n;
        }

        // =============================================
        // INSERT/UPDATE/DELETE - 실행 (rows affected 반환)
        // =============================================
        public static async Task<int> ExecuteAsync(string sql,
            params (string name, object? value)[] prms)
        {
            await using var conn = await OpenAndPrepareAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            foreach (var (name, value) in prms)
                cmd.Parameters.AddWithValue(name, value);
            // Returns the affected row count reported by MySqlConnector for the single command.
            return await cmd.ExecuteNonQueryAsync();
        }

        // =============================================
        // 단일값 조회 (COUNT, MAX 등)
        // =============================================
        public static async Task<string> ScalarAsync(string sql,
            params (string name, object? value)[] prms)
        {
            await using var conn = await OpenAndPrepareAsync();
            await using var cmd = new MySqlCommand(sql, conn);
            foreach (var (name, value) in prms)
                cmd.Parameters.AddWithValue(name, value);
            var result = await cmd.ExecuteScalarAsync();
            // Conversion of a null or DBNull result is left to Calriren.CalrirenNull.
            return Calriren.CalrirenNull(result);
        }

        // =============================================
        // MDB (OLEDB) 전용 쿼리 - IsMdb=true 일 때 MySQL 대신 사용
        // =============================================
        public static async Task<DataTable> MdbDtAsync(string sql)
        {
            // The OLE DB calls are synchronous, so Task.Run moves them off the caller's thread.
            // The SQL is run as given, because these helpers take no parameters.
            return await Task.Run(() =>
            {
                using var conn = new OleDbConnection(MdbConnStr);
                conn.Open();
                using var cmd = new OleDbCommand(sql, conn);
                var dt = new DataTable();
                using var reader = cmd.ExecuteReader();
                // Load fills columns and rows straight from the reader, so duplicate column names
                // are not renamed here as they are in DtAsync.
                dt.Load(reader);
                return dt;
            });
        }

        public static async Task<int> ExecuteMdbAsync(string sql)
        {
            return await Task.Run(() =>
            {
                using var conn = new OleDbConnection(MdbConnStr);
                conn.Open();
                using var cmd = new OleDbCommand(sql, conn);
                return cmd.ExecuteNonQuery();
            });
        }

        public static async Task<string> MdbScalarAsync(string sql)
        {
            return await Task.Run(() =>
            {
                using var conn = new OleDbConnection(MdbConnStr);
                conn.Open();
                using var cmd = new OleDbCommand(sql, conn);
                // A missing row (null) gives an empty string, and a DBNull value also gives an
                // empty string through its ToString.
                return cmd.ExecuteScalar()?.ToString() ?? "";
            });
        }
    }
}
