/*
 * Mirrors each userpass account into rbac_users keyed by user_code, gives non-master users one
 * starting role and stores password hashes. EnsureRbacUserAsync is the entry point: it either
 * returns the mirrored user_id or inserts a row and reads the new id back. BulkGenerateHashAsync
 * sends every userpass row through it, then fills an empty login_id and an empty pwd_hash through
 * SetPwdHashAsync. Every write matches rows by user_code, so an account must be mirrored before
 * SetPwdHashAsync or UpdateUserInfoAsync changes anything.
 */
using System.Data;

namespace Alvolio.ERP.Services;

/// <summary>
/// 사용자 관리(MDI008) 서비스 — userpass 사용자를 rbac_users로 미러링하고 비밀번호 해시를 관리.
///
///   1) userpass.code(int) = rbac_users.user_code  ← 진짜 PK. user_id는 신규 rbac용 id일 뿐.
///   2) 마스터 사용자: gu='M' / 'm' / 'ⓜ' → is_master=1
///   3) 일반 사용자: gu='1' → 관리자 그룹에 가입
///                    gu='5' → 조회 그룹 가입
///                    그 외   → 일반 그룹 가입
///   4) pw 평문 → CryptoService.Hash, pwd_hash 컬럼에 저장.
///
/// 단일값 SELECT는 ScalarAsync, 2개 이상 행은 DtAsync.
/// </summary>
public class UserService
{
    /// <summary>rbac_users에 사용자 미러링. 없으면 INSERT. userpass.code가 진짜 PK.</summary>
    public async Task<int> EnsureRbacUserAsync(int userCode, string userName, string userGu, string loginId = "")
    {
        // user_id는 신규 rbac용 — 원본 ERP에 user_id 개념은 없고 code가 PK.
        string findSql = $"SELECT user_id FROM rbac_users WHERE user_code = {userCode}";
        // A result that is blank or not numeric counts as "not found" and falls through to the
        // insert.
        string existing = await CalrirenDB.ScalarAsync(findSql);
        // When a mirror row already exists, its id is returned and nothing is written, so a later
        // change to the user's gu never changes is_master or the role.
        if (!string.IsNullOrEmpty(existing) && int.TryParse(existing, out int ex1)) return ex1;

        // gu가 M/m/ⓜ이면 마스터
        int isMaster = (userGu == "M" || userGu == "m" || userGu == "ⓜ") ? 1 : 0;
        // One timestamp string is shared by the user row and its role row, so both carry the same
        // a_tm.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // Rows start with enabled=1, so they show up in GetAllUsersAsync. The default loginId of
        // "" leaves login_id empty for BulkGenerateHashAsync to fill later.
        string insSql = $"INSERT INTO rbac_users (user_code, name, login_id, is_master, enabled, a_tm) " +
                        $"VALUES ({userCode}, @name, @login_id, {isMaster}, 1, '{now}')";
        await CalrirenDB.ExecuteAsync(insSql, ("@name", (object)(userName ?? "")), ("@login_id", (object)loginId));

        // 일반 사용자면 userpass.gu 기반으로 그룹 자동 부여 — gu1: 관리자, gu5: 조회, 그 외: 일반
        int newUserId = int.Parse(await CalrirenDB.ScalarAsync(
            $"SELECT user_id FROM rbac_users WHERE user_code = {userCode}"));
        // Master users get no role row. Only non-masters receive a group here.
        if (isMaster == 0)
        {
            // The match is exact, for example gu "1" gives 관리자, "5" gives 조회, and "3" or "" gives
            // 일반.
            string roleName = userGu switch { "1" => "관리자", "5" => "조회", _ => "일반" };
            // If no rbac_roles row has that name, the SELECT returns nothing and the user is left
            // without any role.
            string roleSql = $"INSERT IGNORE INTO rbac_user_roles (user_id, role_id, a_tm) " +
                             $"SELECT {newUserId}, r.role_id, '{now}' FROM rbac_roles r WHERE r.name = '{roleName}'";
            await CalrirenDB.ExecuteAsync(roleSql);
        }

        return newUserId;
    }

    /// <summary>rbac_users.pwd_hash 저장/갱신.</summary>
    public async Task SetPwdHashAsync(int userCode, string newPwdHash)
    {
        // rbac_users.pwd_hash 갱신 (RBAC 신규 로그인)
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Matches by user_code and also stamps u_tm. When the user has no mirror row, the UPDATE
        // matches nothing.
        string u = $"UPDATE rbac_users SET pwd_hash=@pwd_hash, u_tm='{now}' " +
                   $"WHERE user_code = {userCode}";
        await CalrirenDB.ExecuteAsync(u, ("@pwd_hash", (object)newPwdHash));
    }

    /// <summary>전체 userpass 일괄 변환 + rbac 미러링 (최초 1회 실행 권장)</summary>
    public async Task BulkGenerateHashAsync()
    {
        // Reads every userpass row, plaintext pw included, in a single query before any writes
        // begin.
        DataTable dt = await CalrirenDB.DtAsync("SELECT code, name, gu, pw, id FROM userpass");
        foreach (DataRow row in dt.Rows)
        {
            int code = (int)Calriren.CalrirenVal(Calriren.CalrirenNull(row["code"]));
            string name = Calriren.CalrirenNull(row["name"]);
            string gu = Calriren.CalrirenNull(row["gu"]);
            // 1) rbac_users 미러링 (user_code = userpass.code가 PK)
            await EnsureRbacUserAsync(code, name, gu);

            // id 컬럼 값이 있으면 비어 있는 login_id 갱신 — userpass.id와 일치시킴
            string idVal = Calriren.WCnvt(Calriren.CalrirenNull(row["id"]));
            // The value "Err" is treated like an empty id and skipped.
            if (idVal != "Err" && !string.IsNullOrEmpty(idVal))
            {
                // Only an empty login_id is filled, so an id already set, for example through
                // UpdateUserInfoAsync, is never overwritten, and a rerun changes nothing.
                await CalrirenDB.ExecuteAsync(
                    $"UPDATE rbac_users SET login_id=@login_id" +
                    $" WHERE user_code = {code} AND (login_id IS NULL OR login_id='')",
                    ("@login_id", (object)idVal));
            }

            // 2) pwd_hash가 비어 있으면 해시로 채움
            string existing = await CalrirenDB.ScalarAsync(
                $"SELECT IFNULL(pwd_hash,'') FROM rbac_users WHERE user_code = {code}");
            // A stored hash is never replaced here, so a rerun hashes only new users, and a
            // changed userpass.pw does not reach pwd_hash.
            if (!string.IsNullOrEmpty(existing)) continue;

            string pw = Calriren.WCnvt(Calriren.CalrirenNull(row["pw"]));
            // An empty or "Err" password leaves pwd_hash empty, and that user shows HasHash false.
            if (pw == "Err" || string.IsNullOrEmpty(pw)) continue;
            string hashed = CryptoService.Hash(pw);
            await SetPwdHashAsync(code, hashed);
        }
    }

    /// <summary>rbac_users의 name과 login_id만 갱신. 비밀번호는 별도.</summary>
    public async Task UpdateUserInfoAsync(int userCode, string name, string loginId)
    {
        // Both columns are overwritten as passed, so an empty name or loginId clears the stored
        // value.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        await CalrirenDB.ExecuteAsync(
            $"UPDATE rbac_users SET name=@name, login_id=@login_id, u_tm='{now}'" +
            $" WHERE user_code = {userCode}",
            ("@name", (object)name), ("@login_id", (object)loginId));
    }

    /// <summary>활성 사용자 목록 (MDI008 콤보용), user_code 순.</summary>
    public async Task<List<RbacUserInfo>> GetAllUsersAsync()
    {
        // has_hash is computed in SQL, so the hash itself is never read. Disabled users are left
        // out.
        DataTable dt = await CalrirenDB.DtAsync(
            "SELECT u.user_id, u.user_code, u.name, u.login_id, u.is_master, u.enabled, " +
            " CASE WHEN u.pwd_hash IS NULL OR u.pwd_hash='' THEN 0 ELSE 1 END AS has_hash " +
            "FROM rbac_users u WHERE u.enabled=1 ORDER BY u.user_code");
        var list = new List<RbacUserInfo>();
        // Each row maps one to one, and is_master and has_hash become true only when they equal 1.
        foreach (DataRow r in dt.Rows)
            list.Add(new RbacUserInfo(
                UserId:    (int)Calriren.CalrirenVal(Calriren.CalrirenNull(r["user_id"])),
                UserCode:  (int)Calriren.CalrirenVal(Calriren.CalrirenNull(r["user_code"])),
                Name:      Calriren.CalrirenNull(r["name"]),
                LoginId:   Calriren.CalrirenNull(r["login_id"]),
                IsMaster:  Calriren.CalrirenInt(Calriren.CalrirenNull(r["is_master"])) == 1,
                HasHash:   Calriren.CalrirenInt(Calriren.CalrirenNull(r["has_hash"])) == 1));
        return list;
    }
}

/// <summary>rbac_users 사용자 1건 (MDI008 화면용).</summary>
public record RbacUserInfo(
    int UserId, int UserCode, string Name, string LoginId, bool IsMaster, bool HasHash);
