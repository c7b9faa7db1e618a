/*
 * Loads the logged-in user's mode, lock settings and permission codes from the rbac tables into
 * the shared AppState, then answers permission and lock checks from that state without reading
 * again. LoadAsync must run first, because Has depends on the PermMode, IsMaster and Permissions
 * it fills. IsOldDate depends on LockBaseDate, which RefreshLockBaseDateAsync moves forward. Has
 * also sends each new code once per instance to rbac_permissions.
 */
using System.Data;
using Dapper;

namespace Alvolio.ERP.Services;

/// <summary>
/// 메뉴·버튼 권한 평가. AppState(로그인 사용자)와 rbac_* 테이블을 보고
/// 코드별로 허용/거부를 결정한다.
///
/// 사용 위치: 메뉴 진입 직전, save/delete 버튼 활성 직전.
/// 세 모드 의미:
///   none = OFF (규칙 시스템 비활성)
///   base = 역할에 등록된 규칙만 적용, 임시변경(override) 불가
///   full = override 포함 전체 가동
/// 미정의 코드는 최초 사용 시 자동 등록된다.
/// </summary>
public class PermissionService
{
    private readonly AppState _appState;
    /// <summary>
    /// Codes already sent for registration by this instance, compared case-insensitively, so each
    /// is inserted at most once per instance.
    /// </summary>
    private readonly HashSet<string> _knownCodes = new(StringComparer.OrdinalIgnoreCase);

    public PermissionService(AppState appState)
    {
        _appState = appState;
    }

    /// <summary>'매출.저장' 같은 코드 허용 여부.</summary>
    public bool Has(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return true;  // 권한 코드 미지정 = 통과

        // 라이선스 만료 상태(관리자 권한 운영) → 조회(.조회 suffix) 만 통과, 그외 차단
        //   per-window 권한 체크 모델이므로 저장·삭제·인쇄는 호출부에서 이 메서드를 통과하며 자동 차단
        if (_appState.IsLicenseReadOnly && !code.EndsWith(".조회")) return false;

        // Registration runs before the master and mode checks, so every evaluated code is
        // recorded, whatever the result.
        EnsurePermissionExists(code);  // 최초 사용 시 자동 등록

        if (_appState.IsMaster) return true;
        if (_appState.PermMode == "none") return true;     // 권한 시스템 자체 OFF
        return _appState.Permissions.Contains(code);       // base/full 모두 user_perms 검사
    }

    /// <summary>로그인 시 호출. rbac_config + rbac_user_roles/permissions 읽어 AppState 채움.</summary>
    public async Task LoadAsync(int rbacUserId)
    {
        _appState.RbacUserId = rbacUserId;

        // ① 글로벌 설정
        var cfgDt = await CalrirenDB.DtAsync("SELECT cfg_key, cfg_value FROM rbac_config");
        foreach (DataRow r in cfgDt.Rows)
        {
            var key = Calriren.CalrirenNull(r["cfg_key"]);
            var val = Calriren.CalrirenNull(r["cfg_value"]);
            // Unknown keys are ignored, and an unparsable lock_basedate falls back to 1800-01-01.
            switch (key)
            {
                case "perm_mode":     _appState.PermMode = val; break;
                case "lock_days":     _appState.LockDays = Calriren.CalrirenInt(val); break;
                case "lock_basedate": _appState.LockBaseDate = DateTime.TryParse(val, out var d) ? d : new DateTime(1800,1,1); break;
                case "master_codes":
                    foreach (var mcode in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        if (mcode.Trim() == _appState.UserCode.Trim()) _appState.IsMaster = true;
                    break;
            }
        }

        // ②-A 마스터 보강 — 호스트 컨테이너가 이미 _appState.IsMaster 를 세팅했을 수 있으니 덮어쓰지 않고 OR
        if (!_appState.IsMaster && rbacUserId > 0)
        {
            var isMasterDb = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                $"SELECT is_master FROM rbac_users WHERE user_id = {rbacUserId}"));
            if (isMasterDb == 1) _appState.IsMaster = true;
        }

        // ②-B 사용자 역할 → 권한 코드 합집합 적재
        _appState.Permissions.Clear();
        // Permissions is cleared before this return, so a master or a "none" session keeps an
        // empty set, which Has never consults in those cases.
        if (_appState.PermMode == "none" || _appState.IsMaster) return;

        // The DISTINCT union of enabled codes across all of the user's roles.
        var permDt = await CalrirenDB.DtAsync($@"
            SELECT DISTINCT p.code
              FROM rbac_user_roles ur
              JOIN rbac_role_permissions rp ON ur.role_id = rp.role_id
              JOIN rbac_permissions p       ON rp.perm_id = p.perm_id
             WHERE ur.user_id = {rbacUserId}
               AND p.enabled = 1");
        foreach (DataRow r in permDt.Rows)
            _appState.Permissions.Add(Calriren.CalrirenNull(r["code"]));

        // full 모드 한정 — override 적용.
        // base 모드(=사장 스타일)는 임시변경 불가, 등록된 규칙만 적용
        if (_appState.PermMode == "full")
        {
            var ovDt = await CalrirenDB.DtAsync($@"
                SELECT p.code, o.effect
                  FROM rbac_user_perm_overrides o
                  JOIN rbac_permissions p ON o.perm_id = p.perm_id
                 WHERE o.user_id = {rbacUserId}");
            foreach (DataRow r in ovDt.Rows)
            {
                var code = Calriren.CalrirenNull(r["code"]);
                // Overrides are applied after the role codes, so they win: effect 1 adds a code,
                // and any other value removes it.
                if (Calriren.CalrirenInt(r["effect"]) == 1) _appState.Permissions.Add(code);
                else                              _appState.Permissions.Remove(code);
            }
        }
    }

    /// <summary>잠금 기준일(lock_basedate) 조회. 오늘 - lock_days 가 더 최신이면 자동 갱신.</summary>
    public async Task<DateTime> RefreshLockBaseDateAsync()
    {
        // LockDays of zero or less turns locking off, and LockBaseDate becomes DateTime.MinValue.
        if (_appState.LockDays <= 0) { _appState.LockBaseDate = DateTime.MinValue; return _appState.LockBaseDate; }
        try
        {
            var raw = await CalrirenDB.ScalarAsync(
                "SELECT cfg_value FROM rbac_config WHERE cfg_key='lock_basedate'");
            // The stored value is re-read rather than the cached one, so a date already moved by
            // another session is picked up. The base date only moves forward: if it is 40 days
            // back and LockDays is 30, it becomes the day 30 days back. Any failure returns the
            // cached value.
            var current = (raw != null && DateTime.TryParse(raw.ToString(), out var d))
                ? d
                : new DateTime(1800, 1, 1);
            var today     = GetToday();
            var candidate = today.AddDays(-_appState.LockDays);
            if (current >= candidate)
            {
                _appState.LockBaseDate = current;   // 변경 없음 (이미 최신 or 그보다 미래)
                return current;
            }
            // 후퇴 방지: 새 값으로 갱신
            var newStr = candidate.ToString("yyyy-MM-dd");
            var now    = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            await CalrirenDB.ExecuteAsync(
                $"UPDATE rbac_config SET cfg_value='{newStr}', u_tm='{now}' WHERE cfg_key='lock_basedate'");
            _appState.LockBaseDate = candidate;
            return candidate;
        }
        catch { return _appState.LockBaseDate; }
    }

    /// <summary>날짜가 잠금일(rbac_config.lock_days) 이상 과거면 true.
    /// 잠금 = 등록·수정·삭제 모두 차단. (마스터도 차단)</summary>
    public bool IsOldDate(DateTime txMday)
    {
        // Inclusive comparison: a transaction dated exactly on the base date counts as locked,
        // even for a master.
        if (_appState.LockDays <= 0) return false;
        // 호스트/조회 핸들러에서 이미 RefreshLockBaseDateAsync 호출했음을 신뢰
        return txMday <= _appState.LockBaseDate;
    }

    // ── 자동 등록 ──
    private void EnsurePermissionExists(string code)
    {
        if (_knownCodes.Contains(code)) return;
        try
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The category is the text before the first dot, or "" when there is no dot; INSERT
            // IGNORE leaves an existing row unchanged. The finally block caches the code even if
            // the insert failed, so it is never retried.
            var firstDot = code.Contains('.') ? code.Substring(0, code.IndexOf('.')) : "";
            _ = CalrirenDB.ExecuteAsync($@"
                INSERT IGNORE INTO rbac_permissions (code, category, first_used_at, last_seen_at)
                VALUES ('{code.Replace("'", "''")}', '{firstDot.Replace("'", "''")}',
                        '{now}', '{now}')");
        }
        catch { /* 자동 등록 실패해도 권한 평가는 진행 */ }
        finally { _knownCodes.Add(code); }
    }

    // 테스트 가능성을 위한 serverNow 주입 포인트 (기본값은 벽시계 Today)
    internal static Func<DateTime> GetToday = () => DateTime.Today;
}
