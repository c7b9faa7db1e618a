/*
 * Backs the permission setup screen: it loads configuration, users, roles and the permission
 * catalog from MySQL tables into bindable collections and writes edits back with CalrirenDB statements.
 * LoadCommand fills everything and then picks a role, and that choice loads the per-category grant
 * checklist for the role. SaveCommand writes config, users and roles in that order and reloads
 * users and roles so new rows get their database ids. Grant toggles and permission edits are
 * written at once through the public save methods. A filtered collection view drives the catalog
 * tab, and GenerateBaseCatalogAsync seeds default roles, permissions and mappings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using MySqlConnector;

namespace Alvolio.ERP.ViewModels.Setup;

public partial class PermissionViewModel : ObservableObject
{
    // 카테고리 코드(한글/영문 prefix) → 한글 라벨 매핑.
    private static readonly Dictionary<string, string> CategoryLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["매출"]     = "📋 매출/입금",
        ["매입"]     = "📋 매입/지급",
        ["견적"]     = "📋 견적서",
        ["주문"]     = "📋 주문서",
        ["주문배송"]   = "📦 주문배송",
        ["포장"]     = "📦 포장",
        ["mtig"]     = "📋 매출/입금",
        ["mitg"]     = "📋 매입/지급",
        ["kenf"]     = "📋 견적서",
        ["jumu"]     = "📋 주문서",
        ["mssg"]     = "📋 매출 명세서",
        ["mscc"]     = "📋 매입 명세서",
        ["sang"]     = "📋 상품 관리",
        ["gere"]     = "📋 거래처 관리",
        ["setup"]    = "📋 환경 설정",
        [""]         = "📋 기타",
    };

    /// <summary>
    /// Shared application state; the permission mode and lock days are mirrored into it whenever
    /// they are written, so other screens see the change without reading the database again.
    /// </summary>
    private readonly AppState _appState;
    private readonly List<int> _deletedUserIds = [];

    /// <summary>
    /// Created on first read of PermissionsView; until then, filter-change handlers that call
    /// Refresh through the null-conditional do nothing.
    /// </summary>
    private ICollectionView? _permissionsView;

    /// <summary>
    /// 권한 목록 필터/정렬 뷰.
    /// 코드별 검색 + 카테고리 필터 + 라벨 없음 필터 (미사용 권한 정리 용도).
    /// </summary>
    public ICollectionView PermissionsView
    {
        get
        {
            // CollectionViewSource.GetDefaultView returns the one default view of Permissions, so
            // every binding that uses the collection's default view gets this filter as well.
            if (_permissionsView is null)
                _permissionsView = CreatePermissionsView();
            return _permissionsView;
        }
    }

    public PermissionViewModel(AppState appState) 
    {
        _appState = appState;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveCommand = new AsyncRelayCommand(SaveAllAsync);
        AddUserCommand = new RelayCommand(AddUser);
        DeleteUserCommand = new RelayCommand(DeleteUser, () => SelectedUser != null);
        AddRoleCommand = new RelayCommand(AddRole);
        // Can run only while a role is selected; OnSelectedRoleChanged re-queries this condition
        // whenever the selection changes.
        DeleteRoleCommand = new AsyncRelayCommand(
            DeleteRoleAsync, () => SelectedRole != null);
        GenerateBaseCatalogCommand   = new AsyncRelayCommand(GenerateBaseCatalogAsync);
        ShowLazyPermissionsCommand   = new AsyncRelayCommand(ShowLazyPermissionsAsync);
        AddPermissionCommand         = new AsyncRelayCommand(AddPermissionAsync);
    }

    public IAsyncRelayCommand GenerateBaseCatalogCommand { get; }
    public IAsyncRelayCommand ShowLazyPermissionsCommand { get; }
    public IAsyncRelayCommand AddPermissionCommand       { get; }

    public IAsyncRelayCommand LoadCommand       { get; }
    public IAsyncRelayCommand SaveCommand       { get; }
    public IRelayCommand      AddUserCommand    { get; }
    public IRelayCommand      DeleteUserCommand { get; }
    public IRelayCommand      AddRoleCommand    { get; }
    public IAsyncRelayCommand DeleteRoleCommand { get; }
    /// <summary>
    /// Has a setter and is never assigned in this class.
    /// </summary>
    public IRelayCommand?     CloseCommand      { get; set; }

    [ObservableProperty] private string _statusText = "";

    // ── 권한 체계 설정 ────────────────────────────────────────────────
    [ObservableProperty] private bool _isModeNone = true;
    /// <summary>
    /// IsModeNone and IsModeSimple act as a pair of radio flags; each change handler clears the
    /// other flag, so at most one stays true.
    /// </summary>
    [ObservableProperty] private bool _isModeSimple;

    partial void OnIsModeNoneChanged(bool value)
    {
        // Only the flag that turns true does any work; the flag cleared by the other handler
        // returns here, so the two handlers do not call each other in a loop.
        if (!value) return;
        IsModeSimple = false;
        // The upsert is started without being awaited, so the mode is written as soon as the radio
        // changes, not just on Save, and any database error is not observed here.
        _ = CalrirenDB.ExecuteAsync("INSERT INTO rbac_config (cfg_key, cfg_value) VALUES ('perm_mode','none') ON DUPLICATE KEY UPDATE cfg_value='none'");
        _appState.PermMode = "none";
    }

    partial void OnIsModeSimpleChanged(bool value)
    {
        if (!value) return;
        // Clearing IsModeNone runs its handler, which returns at once because the new value is
        // false.
        IsModeNone = false;
        // When LoadConfigAsync reads a stored mode other than none, setting this flag runs this
        // handler, so loading writes 'simple' back to the table once.
        _ = CalrirenDB.ExecuteAsync("INSERT INTO rbac_config (cfg_key, cfg_value) VALUES ('perm_mode','simple') ON DUPLICATE KEY UPDATE cfg_value='simple'");
        _appState.PermMode = "simple";
    }

    /// <summary>
    /// Number of days for the date lock; LoadConfigAsync reads it and SaveConfigAsync writes it to
    /// both rbac_config and AppState.
    /// </summary>
    [ObservableProperty] private int _lockDays;

    // ── 사용자 목록 ───────────────────────────────────────────────────
    public ObservableCollection<UserRow>        Users   { get; } = [];
    [ObservableProperty] private UserRow? _selectedUser;

    partial void OnSelectedUserChanged(UserRow? value)
    {
        DeleteUserCommand.NotifyCanExecuteChanged();
    }

    // ── 역할 목록 ─────────────────────────────────────────────────────
    public ObservableCollection<RoleRow>        Roles   { get; } = [];
    [ObservableProperty] private RoleRow? _selectedRole;

    partial void OnSelectedRoleChanged(RoleRow? value)
    {
        DeleteRoleCommand.NotifyCanExecuteChanged();
    }

    // ── 권한 매핑 ─────────────────────────────────────────────────────
    public ObservableCollection<PermissionGroup> PermissionGroups { get; } = [];
    /// <summary>
    /// Role whose grants are shown in PermissionGroups; this selection is separate from
    /// SelectedRole, which drives deletion.
    /// </summary>
    [ObservableProperty] private RoleRow? _selectedRoleForMapping;

    partial void OnSelectedRoleForMappingChanged(RoleRow? value)
    {
        // Clearing the selection leaves the last role's groups on screen; only a non-null role
        // triggers a reload, and that reload is not awaited.
        if (value is not null)
            _ = LoadPermissionMappingAsync(value.RoleId);
    }

    // ── 전체 권한 목록 (권한 등록 탭) ────────────────────────────────
    /// <summary>전체 권한 목록 (CollectionView로 필터링).</summary>
    public ObservableCollection<PermissionItem> Permissions { get; } = [];
    /// <summary>권한 목록 카테고리 필터 옵션 (전체 공백 + 개별 카테고리).</summary>
    public ObservableCollection<string> CategoryOptions { get; } = [];

    /// <summary>권한 코드/라벨 부분일치 검색어.</summary>
    [ObservableProperty] private string _permissionSearchText = "";

    /// <summary>카테고리 필터 (빈 문자열 = 전체).</summary>
    [ObservableProperty] private string _permissionCategoryFilter = "";

    /// <summary>라벨 없음 row만 표시 (코드 자동 생성 후 정리용).</summary>
    [ObservableProperty] private bool _showLazyOnly;

    partial void OnPermissionSearchTextChanged(string value)
    {
        // Each filter input calls Refresh again, so FilterPermission is evaluated again for every
        // item.
        _permissionsView?.Refresh();
    }

    partial void OnPermissionCategoryFilterChanged(string value)
    {
        _permissionsView?.Refresh();
    }

    partial void OnShowLazyOnlyChanged(bool value)
    {
        _permissionsView?.Refresh();
    }

    /// <summary>신규 권한 등록용 코드.</summary>
    [ObservableProperty] private string _newPermCode = "";
    /// <summary>
    /// Optional label; when left blank, AddPermissionAsync stores NULL so the new row shows in the
    /// lazy-only view.
    /// </summary>
    [ObservableProperty] private string _newPermLabel = "";
    /// <summary>
    /// Optional category; when left blank, AddPermissionAsync takes it from the code prefix before
    /// the first dot.
    /// </summary>
    [ObservableProperty] private string _newPermCategory = "";

    // ── 로드 ──────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        StatusText = "로딩 중...";
        // Config loads first so the mode flags and lock days are set before the lists fill; the
        // four loads run one after another, never in parallel.
        await LoadConfigAsync();
        await LoadUsersAsync();
        await LoadRolesAsync();
        await LoadPermissionsAsync();
        // Picking the first role fires OnSelectedRoleForMappingChanged, which loads the grant
        // checklist; a role that is already selected stays selected.
        if (Roles.Count > 0 && SelectedRoleForMapping is null)
            SelectedRoleForMapping = Roles[0];
        StatusText = "";
    }

    private async Task LoadConfigAsync()
    {
        // Seeds the default keys only where they are missing, so an existing stored value is never
        // overwritten and the SELECT below always returns these keys.
        await CalrirenDB.ExecuteAsync(
            "INSERT IGNORE INTO rbac_config (cfg_key, cfg_value) VALUES " +
            "('perm_mode','none'),('lock_days','0'),('master_codes','')");

        var dt = await CalrirenDB.DtAsync("SELECT cfg_key, cfg_value FROM rbac_config");
        foreach (DataRow r in dt.Rows)
        {
            var key = Calriren.CalrirenNull(r["cfg_key"]);
            var val = Calriren.CalrirenNull(r["cfg_value"]);
            if (key == "perm_mode")
            {
                // Any stored mode other than exactly "none", including an empty value, is shown as
                // simple mode.
                IsModeNone   = val == "none";
                IsModeSimple = val != "none";
            }
            else if (key == "lock_days")
                LockDays = int.TryParse(val, out var d) ? d : 0;
        }
    }

    private async Task LoadUsersAsync()
    {
        _deletedUserIds.Clear();
        // The LEFT JOINs keep users that have no role, and GROUP BY folds a user with several
        // roles into one row; the derived table keeps only the lowest role id per user, so a user
        // holding role ids 2 and 5 shows role 2 with its own name.
        var dt = await CalrirenDB.DtAsync("""
            SELECT u.user_id, u.user_code, u.name, u.is_master, u.enabled,
                   MIN(ur.role_id) AS role_id,
                   MIN(r.name)     AS role_name
              FROM rbac_users u
              LEFT JOIN (SELECT user_id, MIN(role_id) AS role_id
                           FROM rbac_user_roles GROUP BY user_id) ur ON u.user_id = ur.user_id
              LEFT JOIN rbac_roles r       ON ur.role_id = r.role_id
             GROUP BY u.user_id, u.user_code, u.name, u.is_master, u.enabled
             ORDER BY u.user_code
            """);
        Users.Clear();
        foreach (DataRow r in dt.Rows)
        {
            // A user with no role has DBNull here; it becomes a null RoleId, which SaveUsersAsync
            // reads as "assign no role".
            var rid = r["role_id"];
            Users.Add(new UserRow
            {
                UserId   = Calriren.CalrirenInt(r["user_id"]),
                UserCode = Calriren.CalrirenInt(r["user_code"]),
                Name     = Calriren.CalrirenNull(r["name"]),
                IsMaster = Calriren.CalrirenInt(r["is_master"]) == 1,
                Enabled  = Calriren.CalrirenInt(r["enabled"])   == 1,
                RoleId   = rid != DBNull.Value ? Calriren.CalrirenInt(rid) : null,
                RoleName = Calriren.CalrirenNull(r["role_name"]),
            });
        }
    }

    private async Task LoadRolesAsync()
    {
        // 역할별 권한 개수도 함께 조회.
        var dt = await CalrirenDB.DtAsync("""
            SELECT r.role_id, r.name, r.description,
                   COUNT(rp.perm_id) AS perm_count
              FROM rbac_roles r
              LEFT JOIN rbac_role_permissions rp ON r.role_id = rp.role_id
             GROUP BY r.role_id, r.name, r.description
             ORDER BY r.role_id
            """);
        Roles.Clear();
        foreach (DataRow r in dt.Rows)
        {
            Roles.Add(new RoleRow
            {
                RoleId          = Calriren.CalrirenInt(r["role_id"]),
                Name            = Calriren.CalrirenNull(r["name"]),
                Description     = Calriren.CalrirenNull(r["description"]),
                PermissionCount = Calriren.CalrirenInt(r["perm_count"]),
            });
        }
    }

    private async Task LoadPermissionMappingAsync(int roleId)
    {
        // The role id is part of the join condition, not the WHERE clause, so every enabled
        // permission is returned and granted is 1 only where this role holds it; permissions with
        // enabled = 0 are left out of the checklist.
        var dt = await CalrirenDB.DtAsync($"""
            SELECT p.perm_id, p.code, p.label, p.category,
                   CASE WHEN rp.role_id IS NULL THEN 0 ELSE 1 END AS granted
              FROM rbac_permissions p
              LEFT JOIN rbac_role_permissions rp
                ON p.perm_id = rp.perm_id AND rp.role_id = {roleId}
             WHERE p.enabled = 1
             ORDER BY p.category, p.perm_id
            """);

        if (SelectedRoleForMapping?.RoleId != roleId) return;
        PermissionGroups.Clear();
        // Groups are keyed by category without regard to case, so "MTIG" and "mtig" share one
        // group, and groups are added in the order the category-sorted query first meets them.
        var groupMap = new Dictionary<string, PermissionGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in dt.Rows)
        {
            var cat = Calriren.CalrirenNull(r["category"]);
            if (!groupMap.TryGetValue(cat, out var grp))
            {
                grp = new PermissionGroup
                {
                    Category      = cat,
                    CategoryLabel = CategoryLabels.TryGetValue(cat, out var lbl) ? lbl : $"📋 {cat}",
                };
                groupMap[cat] = grp;
                PermissionGroups.Add(grp);
            }
            grp.Items.Add(new PermissionItemRow
            {
                PermId   = Calriren.CalrirenInt(r["perm_id"]),
                Code     = Calriren.CalrirenNull(r["code"]),
                Label    = Calriren.CalrirenNull(r["label"]),
                Category = cat,
                IsGranted = Calriren.CalrirenInt(r["granted"]) == 1,
            });
        }
    }

    // ── 저장 ──────────────────────────────────────────────────────────

    private async Task SaveAllAsync()
    {
        // Config, then users, then roles, each awaited; a failure in one step leaves the later
        // steps unrun and StatusText is not set to done.
        await SaveConfigAsync();
        await SaveUsersAsync();
        await SaveRolesAsync();
        StatusText = "저장 완료";
    }

    private async Task SaveConfigAsync()
    {
        var mode = IsModeNone ? "none" : "simple";
        // Upserts perm_mode again even though the radio handlers already wrote it, so Save always
        // leaves the table matching the current flags.
        var sql  = $"INSERT INTO rbac_config (cfg_key, cfg_value) VALUES ('perm_mode','{mode}') " +
                   $"ON DUPLICATE KEY UPDATE cfg_value='{mode}'";
        await CalrirenDB.ExecuteAsync(sql);
        _appState.PermMode = mode;

        // LockDays is an int, so the stored text is its decimal form, such as '7'.
        var sql2 = $"INSERT INTO rbac_config (cfg_key, cfg_value) VALUES ('lock_days','{LockDays}') " +
                   $"ON DUPLICATE KEY UPDATE cfg_value='{LockDays}'";
        await CalrirenDB.ExecuteAsync(sql2);
        _appState.LockDays = LockDays;
    }

    private async Task SaveUsersAsync()
    {
        foreach (var id in _deletedUserIds)
        {
            await CalrirenDB.ExecuteAsync("DELETE FROM rbac_user_roles WHERE user_id=@id", ("@id", (object)id));
            await CalrirenDB.ExecuteAsync("DELETE FROM rbac_users WHERE user_id=@id", ("@id", (object)id));
        }
        foreach (var u in Users)
        {
            // Timestamp in MySQL DATETIME literal form, using the local clock of this PC.
            var tm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var n  = u.Name;
            // A UserId of 0 marks a row added in the grid and not yet saved; such rows are
            // inserted, and any role picked for them is mapped to the new row.
            if (u.UserId == 0)
            {
                await CalrirenDB.ExecuteAsync(
                    $"INSERT INTO rbac_users (user_code, name, is_master, enabled, a_tm) " +
                    $"VALUES ({u.UserCode}, @n, {(u.IsMaster ? 1 : 0)}, {(u.Enabled ? 1 : 0)}, '{tm}')",
                    ("@n", (object)n));
                if (u.RoleId.HasValue)
                    await CalrirenDB.ExecuteAsync(
                        $"INSERT IGNORE INTO rbac_user_roles (user_id, role_id, a_tm) " +
                        $"SELECT user_id, {u.RoleId.Value}, '{tm}' FROM rbac_users " +
                        $"WHERE user_code={u.UserCode} ORDER BY user_id DESC LIMIT 1");
            }
            else
            {
                await CalrirenDB.ExecuteAsync(
                    $"UPDATE rbac_users SET name=@n, is_master={(u.IsMaster ? 1 : 0)}, " +
                    $"enabled={(u.Enabled ? 1 : 0)} WHERE user_id={u.UserId}",
                    ("@n", (object)n));
                // 역할 재지정 (항상 최신 행 유지)
                await CalrirenDB.ExecuteAsync(
                    $"DELETE FROM rbac_user_roles WHERE user_id={u.UserId}");
                if (u.RoleId.HasValue)
                    await CalrirenDB.ExecuteAsync(
                        $"INSERT IGNORE INTO rbac_user_roles (user_id, role_id, a_tm) " +
                        $"VALUES ({u.UserId}, {u.RoleId.Value}, '{tm}')");
            }
        }
        // Reloads so inserted users get their database ids; until then, saving again would insert
        // them a second time.
        await LoadUsersAsync();
    }

    private async Task SaveRolesAsync()
    {
        foreach (var role in Roles)
        {
            var n = role.Name;
            var d = role.Description;
            var tm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // RoleId 0 means a row from AddRole that is not saved yet; every role is written with
            // enabled = 1 on insert, and update touches only name and description.
            if (role.RoleId == 0)
                await CalrirenDB.ExecuteAsync(
                    $"INSERT INTO rbac_roles (name, description, enabled, a_tm) " +
                    $"VALUES (@n, @d, 1, '{tm}')",
                    ("@n", (object)n), ("@d", (object)d));
            else
                await CalrirenDB.ExecuteAsync(
                    $"UPDATE rbac_roles SET name=@n, description=@d " +
                    $"WHERE role_id={role.RoleId}",
                    ("@n", (object)n), ("@d", (object)d));
        }
        // Reloads so new roles get ids and the permission counts are recomputed.
        await LoadRolesAsync();
    }

    // ── 역할 관리 ─────────────────────────────────────────────────────

    private void AddRole()
        => Roles.Add(new RoleRow { Name = "신규역할", Description = "" });

    private async Task DeleteRoleAsync()
    {
        if (SelectedRole is null) return;

        var role = SelectedRole;
        // The three roles the base catalog creates are protected by exact name; renaming one in
        // the grid removes this protection.
        if (role.Name == "관리자" || role.Name == "일반" || role.Name == "조회")
        {
            System.Windows.MessageBox.Show("기본 역할은 삭제할 수 없습니다.", "알림");
            return;
        }

        // 신규 row (RoleId == 0, DB에 미저장) — 즉시 제거
        if (role.RoleId == 0)
        {
            Roles.Remove(role);
            SelectedRole = null;
            return;
        }

        // 사용 중인 사용자 확인
        var inUse = Calriren.CalrirenInt((await CalrirenDB.DtAsync(
            $"SELECT COUNT(*) AS cnt FROM rbac_user_roles WHERE role_id={role.RoleId}")).Rows[0]["cnt"]);
        if (inUse > 0)
        {
            System.Windows.MessageBox.Show(
                $"{inUse}명이 이 역할을 사용 중이어서 삭제할 수 없습니다.",
                "알림");
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            $"역할 '{role.Name}'을(를) 삭제합니다.\n관련 권한 매핑도 함께 제거됩니다.\n\n계속하시겠습니까?",
            "역할 삭제 확인",
            System.Windows.MessageBoxButton.YesNo);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Mappings are deleted before the role, so no rbac_role_permissions row is left pointing
        // at a removed role id.
        await CalrirenDB.ExecuteAsync($"DELETE FROM rbac_role_permissions WHERE role_id={role.RoleId}");
        await CalrirenDB.ExecuteAsync($"DELETE FROM rbac_roles WHERE role_id={role.RoleId}");
        Roles.Remove(role);
        SelectedRole = null;
        StatusText = $"역할 '{role.Name}' 삭제 완료";
    }

    /// <summary>역할-권한 매핑 저장 (체크 변경 시 즉시 반영).</summary>
    public async Task SavePermissionMappingAsync(PermissionItemRow perm)
    {
        if (SelectedRoleForMapping is null) return;
        var roleId = SelectedRoleForMapping.RoleId;

        if (perm.IsGranted)
        {
            var tm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // INSERT IGNORE makes a repeated grant harmless, so checking a box that is already
            // granted in the database does not fail.
            await CalrirenDB.ExecuteAsync(
                $"INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm) " +
                $"VALUES ({roleId}, {perm.PermId}, '{tm}')");
        }
        else
        {
            await CalrirenDB.ExecuteAsync(
                $"DELETE FROM rbac_role_permissions WHERE role_id={roleId} AND perm_id={perm.PermId}");
        }
        // Reloads roles so the permission count of the role is updated; the reload is started but
        // not awaited.
        _ = LoadRolesAsync();
    }

    // ── 사용자 관리 ───────────────────────────────────────────────────

    private void AddUser()
        => Users.Add(new UserRow { Name = "신규사용자", Enabled = true });

    /// <summary>
    /// Removes the row from Users; a saved user is deleted from the database by the next save.
    /// </summary>
    private void DeleteUser()
    {
        if (SelectedUser is null) return;
        if (SelectedUser.UserId != 0) _deletedUserIds.Add(SelectedUser.UserId);
        Users.Remove(SelectedUser);
        SelectedUser = null;
    }

    // ── 권한 등록 헬퍼 ────────────────────────────────────────────────

    private ICollectionView CreatePermissionsView()
    {
        var view = CollectionViewSource.GetDefaultView(Permissions);
        view.Filter = FilterPermission;
        return view;
    }

    private bool FilterPermission(object obj)
    {
        // Any item that is not a PermissionItem is hidden.
        if (obj is not PermissionItem item) return false;

        // 라벨 없음 row만 (자동 생성 테스트 권한 정리)
        if (ShowLazyOnly)
            return string.IsNullOrEmpty(item.Label);

        // 코드/라벨 검색
        if (!string.IsNullOrEmpty(PermissionSearchText) &&
            !item.Code.Contains(PermissionSearchText, StringComparison.OrdinalIgnoreCase) &&
            !(item.Label?.Contains(PermissionSearchText, StringComparison.OrdinalIgnoreCase) ?? false))
            return false;

        // 카테고리 필터
        if (!string.IsNullOrEmpty(PermissionCategoryFilter) &&
            item.Category != PermissionCategoryFilter)
            return false;

        return true;
    }

    private async Task LoadPermissionsAsync()
    {
        // Unlike the mapping query, this reads every permission, enabled or not, so disabled rows
        // can be edited and turned back on.
        var dt = await CalrirenDB.DtAsync("""
            SELECT perm_id, code, label, category, description, enabled, first_used_at
              FROM rbac_permissions
             ORDER BY category, code
            """);

        Permissions.Clear();
        // A sorted set that ignores case, so categories that differ only in case give one option.
        var categorySet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (DataRow r in dt.Rows)
        {
            var cat = Calriren.CalrirenNull(r["category"]);
            Permissions.Add(new PermissionItem
            {
                PermId      = Calriren.CalrirenInt(r["perm_id"]),
                Code        = Calriren.CalrirenNull(r["code"]),
                Label       = r["label"] == DBNull.Value ? null : Calriren.CalrirenNull(r["label"]),
                Category    = cat,
                Description = Calriren.CalrirenNull(r["description"]),
                Enabled     = Calriren.CalrirenInt(r["enabled"]) == 1,
                FirstUsedAt = Calriren.CalrirenNull(r["first_used_at"]),
            });
            if (!string.IsNullOrEmpty(cat))
                categorySet.Add(cat);
        }

        // 카테고리 콤보 갱신
        CategoryOptions.Clear();
        // The empty first option stands for "all categories", matching the empty
        // PermissionCategoryFilter.
        CategoryOptions.Add("");
        foreach (var cat in categorySet)
            CategoryOptions.Add(cat);

        // Refresh re-applies the filter to the reloaded items only if the view already exists.
        _permissionsView?.Refresh();
    }

    /// <summary>기본 역할/권한/매핑 카탈로그 일괄 등록 (INSERT IGNORE).</summary>
    private async Task GenerateBaseCatalogAsync()
    {
        // The whole seed runs only after the user confirms; every statement uses INSERT IGNORE, so
        // rows that hit an existing unique key are skipped and running it again adds only what is
        // missing.
        var confirm = System.Windows.MessageBox.Show(
            "기본 권한 카탈로그를 일괄 등록합니다:\n" +
            "  · 역할 3종 (관리자/일반/조회) + 포장 역할\n" +
            "  · 권한 92개 (기초 30 + 업무 48 + 일자잠금 7 + 주문배송 6 + 포장 1)\n" +
            "  · 매핑 (관리자 92 / 일반+주문배송 / 조회+주문배송.조회 / 포장)\n" +
            "  · 일자잠금 기준일 row (lock_basedate)\n\n" +
            "이미 등록된 항목은 INSERT IGNORE 로 건너뜀.\n\n계속하시겠습니까?",
            "기본 카탈로그 생성",
            System.Windows.MessageBoxButton.YesNo);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        StatusText = "카탈로그 생성 중...";

        // 역할 3종 + 포장 역할
        await CalrirenDB.ExecuteAsync(GetCatalogV2RolesSql());

        // 92개 권한 등록
        await CalrirenDB.ExecuteAsync(GetCatalogV2InsertSql());

        // 역할-권한 매핑
        await CalrirenDB.ExecuteAsync(GetCatalogV2MappingAdminSql());
        // Each mapping statement cross-joins roles with permissions and filters the role by name,
        // so it adds rows only for a role of that exact name present when it runs; that is why the
        // roles and permissions are inserted first.
        await CalrirenDB.ExecuteAsync(GetCatalogV2MappingGeneralSql());
        await CalrirenDB.ExecuteAsync(GetCatalogV2MappingViewSql());
        await CalrirenDB.ExecuteAsync(GetCatalogV2MappingGeneralOrderSql());
        await CalrirenDB.ExecuteAsync(GetCatalogV2MappingViewOrderSql());
        // Matches the role named 포장, which the roles statement above creates.
        await CalrirenDB.ExecuteAsync(GetCatalogV2MappingPackagingSql());

        // 일자잠금 기준일 row (PC 날짜 우회 방어 — VB6 mst.mday 대응)
        await CalrirenDB.ExecuteAsync(GetLockBaseDateRowSql());

        // Reloads roles for the new counts and the catalog for the new rows and category options;
        // the grant checklist on screen is not reloaded here.
        await LoadRolesAsync();
        await LoadPermissionsAsync();
        StatusText = "";
        System.Windows.MessageBox.Show("기본 카탈로그 생성 완료.\n\n[역할 매핑] 탭에서 매장별 요구사항 반영 (매입만/매출+매입/풀 등) 가능.");
    }

    private Task ShowLazyPermissionsAsync()
    {
        // Toggles the lazy-only filter; the change handler refreshes the view, and a completed
        // task is returned to fit the async command.
        ShowLazyOnly = !ShowLazyOnly;
        return Task.CompletedTask;
    }

    private async Task AddPermissionAsync()
    {
        // The code is trimmed and required; label and category are optional.
        var code = NewPermCode.Trim();
        if (string.IsNullOrEmpty(code))
        {
            System.Windows.MessageBox.Show("권한 코드를 입력하세요.", "알림");
            return;
        }
        var label = NewPermLabel.Trim();
        var cat = NewPermCategory.Trim();
        if (string.IsNullOrEmpty(cat) && code.Contains('.'))
            cat = code[..code.IndexOf('.')];

        var n = code;
        var c = cat;
        // A blank label is stored as NULL, so the new row shows up in the lazy-only view for later
        // labeling.
        var l = string.IsNullOrEmpty(label) ? (object)DBNull.Value : label;
        var tm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // With INSERT IGNORE, a row that collides with an existing unique key is skipped with no
        // message, and the inputs below are cleared either way.
        await CalrirenDB.ExecuteAsync(
            $"INSERT IGNORE INTO rbac_permissions (code, label, category, enabled, first_used_at) " +
            $"VALUES (@n, @l, @c, 1, '{tm}')",
            ("@n", (object)n), ("@l", l), ("@c", (object)c));

        NewPermCode = "";
        NewPermLabel = "";
        NewPermCategory = "";
        await LoadPermissionsAsync();
    }

    /// <summary>
    /// Writes label, category, description and enabled for one catalog row by perm_id; the code
    /// itself is never changed here.
    /// </summary>
    public async Task SavePermissionItemAsync(PermissionItem item)
    {
        // An empty label becomes NULL and null description or category become empty strings,
        // matching how AddPermissionAsync and the lazy filter treat missing values.
        var l  = string.IsNullOrEmpty(item.Label) ? (object)DBNull.Value : item.Label;
        var d  = item.Description ?? "";
        var c  = item.Category ?? "";
        await CalrirenDB.ExecuteAsync(
            $"UPDATE rbac_permissions SET " +
            $"label=@l, category=@c, description=@d, " +
            $"enabled={(item.Enabled ? 1 : 0)} " +
            $"WHERE perm_id={item.PermId}",
            ("@l", l), ("@c", (object)c), ("@d", (object)d));
    }

    // ── 기본 카탈로그 SQL 빌더 ────────────────────────────────────────
    // V2 헬퍼 — 권한 체계 (`.추가/.수정/.삭제/.조회/.인쇄/.엑셀저장/.일자수정/.등록/.작업`)
    // 관리자 = 모든 권한 / 일반 = 기초정보 조회·인쇄·엑셀저장 + 업무 추가·수정·조회·인쇄·엑셀저장 / 조회 = 조회·인쇄·엑셀저장만

    /// <summary>일괄: 3역할 + 포장 역할 INSERT (관리자/일반/조회/포장).</summary>
    private static string GetCatalogV2RolesSql() => @"
INSERT IGNORE INTO rbac_roles (name, description, enabled, a_tm) VALUES
  ('관리자', '매장 사장급 - 모든 권한 + 권한 설정 가능', 1, NOW()),
  ('일반',   '입력 담당 직원 - 매출/매입 등 CRUD (삭제 제외)', 1, NOW()),
  ('조회',   '직원 중 권한 낮은 등급 - 모든 화면 조회+인쇄+엑셀저장만', 1, NOW()),
  ('포장',   '포장 담당 직원 - 주문배송 조회 + 포장 작업만', 1, NOW())";

    /// <summary>일자잠금 기준일 기본 row (VB6 mst.mday 대응 — PC 날짜 우회 방어).</summary>
    private static string GetLockBaseDateRowSql() => @"
INSERT IGNORE INTO rbac_config (cfg_key, cfg_value, description) VALUES
  ('lock_basedate', '1800-01-01',
   '일자잠금 기준일 (단조 증가, PC 날짜 우회 방어 - VB6 mst.mday 대응)')";

    /// <summary>92개 권한 풀셋 일괄 INSERT — 기초 30 + 업무 48 + 일자잠금 7 + 주문배송 6 + 포장 1.</summary>
    private static string GetCatalogV2InsertSql() => @"
INSERT IGNORE INTO rbac_permissions (code, label, category, description, enabled, first_used_at) VALUES
  ('고객.추가','고객 추가','고객','고객(거래처) 신규 등록',1,NOW()),
  ('고객.수정','고객 수정','고객','고객 정보 수정',1,NOW()),
  ('고객.삭제','고객 삭제','고객','고객 삭제',1,NOW()),
  ('고객.조회','고객 조회','고객','고객 화면 진입 + 조회',1,NOW()),
  ('고객.인쇄','고객 인쇄','고객','고객 정보 인쇄',1,NOW()),
  ('고객.엑셀저장','고객 엑셀저장','고객','고객 목록 엑셀 내보내기',1,NOW()),
  ('상품.추가','상품 추가','상품','상품 신규 등록',1,NOW()),
  ('상품.수정','상품 수정','상품','상품 정보 수정',1,NOW()),
  ('상품.삭제','상품 삭제','상품','상품 삭제',1,NOW()),
  ('상품.조회','상품 조회','상품','상품 화면 진입 + 조회',1,NOW()),
  ('상품.인쇄','상품 인쇄','상품','상품 정보 인쇄',1,NOW()),
  ('상품.엑셀저장','상품 엑셀저장','상품','상품 목록 엑셀 내보내기',1,NOW()),
  ('담당자.추가','담당자 추가','담당자','담당자 신규 등록',1,NOW()),
  ('담당자.수정','담당자 수정','담당자','담당자 정보 수정',1,NOW()),
  ('담당자.삭제','담당자 삭제','담당자','담당자 삭제',1,NOW()),
  ('담당자.조회','담당자 조회','담당자','담당자 화면 진입 + 조회',1,NOW()),
  ('담당자.인쇄','담당자 인쇄','담당자','담당자 정보 인쇄',1,NOW()),
  ('담당자.엑셀저장','담당자 엑셀저장','담당자','담당자 목록 엑셀 내보내기',1,NOW()),
  ('계정.추가','계정 추가','계정','회계 계정 신규 등록',1,NOW()),
  ('계정.수정','계정 수정','계정','회계 계정 수정',1,NOW()),
  ('계정.삭제','계정 삭제','계정','회계 계정 삭제',1,NOW()),
  ('계정.조회','계정 조회','계정','회계 계정 화면 진입 + 조회',1,NOW()),
  ('계정.인쇄','계정 인쇄','계정','회계 계정 인쇄',1,NOW()),
  ('계정.엑셀저장','계정 엑셀저장','계정','회계 계정 엑셀 내보내기',1,NOW()),
  ('구분.추가','구분 추가','구분','거래처구분/상품구분 등록',1,NOW()),
  ('구분.수정','구분 수정','구분','구분 수정',1,NOW()),
  ('구분.삭제','구분 삭제','구분','구분 삭제',1,NOW()),
  ('구분.조회','구분 조회','구분','구분 화면 진입 + 조회',1,NOW()),
  ('구분.인쇄','구분 인쇄','구분','구분 인쇄',1,NOW()),
  ('구분.엑셀저장','구분 엑셀저장','구분','구분 엑셀 내보내기',1,NOW()),
  ('매출.추가','매출 추가','매출','매출 전표 신규 등록',1,NOW()),
  ('매출.수정','매출 수정','매출','매출 전표 수정',1,NOW()),
  ('매출.삭제','매출 삭제','매출','매출 전표 삭제',1,NOW()),
  ('매출.조회','매출 조회','매출','매출 화면 진입 + 조회',1,NOW()),
  ('매출.인쇄','매출 인쇄','매출','매출 명세서 인쇄',1,NOW()),
  ('매출.엑셀저장','매출 엑셀저장','매출','매출 내역 엑셀 내보내기',1,NOW()),
  ('매입.추가','매입 추가','매입','매입 전표 신규 등록',1,NOW()),
  ('매입.수정','매입 수정','매입','매입 전표 수정',1,NOW()),
  ('매입.삭제','매입 삭제','매입','매입 전표 삭제',1,NOW()),
  ('매입.조회','매입 조회','매입','매입 화면 진입 + 조회',1,NOW()),
  ('매입.인쇄','매입 인쇄','매입','매입 명세서 인쇄',1,NOW()),
  ('매입.엑셀저장','매입 엑셀저장','매입','매입 내역 엑셀 내보내기',1,NOW()),
  ('견적.추가','견적 추가','견적','견적서 신규 등록',1,NOW()),
  ('견적.수정','견적 수정','견적','견적서 수정',1,NOW()),
  ('견적.삭제','견적 삭제','견적','견적서 삭제',1,NOW()),
  ('견적.조회','견적 조회','견적','견적 화면 진입 + 조회',1,NOW()),
  ('견적.인쇄','견적 인쇄','견적','견적서 인쇄',1,NOW()),
  ('견적.엑셀저장','견적 엑셀저장','견적','견적 엑셀 내보내기',1,NOW()),
  ('주문.추가','주문 추가','주문','주문서 신규 등록',1,NOW()),
  ('주문.수정','주문 수정','주문','주문서 수정',1,NOW()),
  ('주문.삭제','주문 삭제','주문','주문서 삭제',1,NOW()),
  ('주문.조회','주문 조회','주문','주문 화면 진입 + 조회',1,NOW()),
  ('주문.인쇄','주문 인쇄','주문','주문서 인쇄',1,NOW()),
  ('주문.엑셀저장','주문 엑셀저장','주문','주문 엑셀 내보내기',1,NOW()),
  ('현금.추가','현금 추가','현금','현금 전표 신규 등록',1,NOW()),
  ('현금.수정','현금 수정','현금','현금 전표 수정',1,NOW()),
  ('현금.삭제','현금 삭제','현금','현금 전표 삭제',1,NOW()),
  ('현금.조회','현금 조회','현금','현금 화면 진입 + 조회',1,NOW()),
  ('현금.인쇄','현금 인쇄','현금','현금 명세서 인쇄',1,NOW()),
  ('현금.엑셀저장','현금 엑셀저장','현금','현금 엑셀 내보내기',1,NOW()),
  ('세금.추가','세금 추가','세금','세금계산서/면세 신규 등록',1,NOW()),
  ('세금.수정','세금 수정','세금','세금계산서 수정',1,NOW()),
  ('세금.삭제','세금 삭제','세금','세금계산서 삭제',1,NOW()),
  ('세금.조회','세금 조회','세금','세금 화면 진입 + 조회',1,NOW()),
  ('세금.인쇄','세금 인쇄','세금','세금계산서 인쇄',1,NOW()),
  ('세금.엑셀저장','세금 엑셀저장','세금','세금 엑셀 내보내기',1,NOW()),
  ('생산소모.추가','생산소모 추가','생산소모','생산소모 전표 신규 등록',1,NOW()),
  ('생산소모.수정','생산소모 수정','생산소모','생산소모 전표 수정',1,NOW()),
  ('생산소모.삭제','생산소모 삭제','생산소모','생산소모 전표 삭제',1,NOW()),
  ('생산소모.조회','생산소모 조회','생산소모','생산소모 화면 진입 + 조회',1,NOW()),
  ('생산소모.인쇄','생산소모 인쇄','생산소모','생산소모 명세서 인쇄',1,NOW()),
  ('생산소모.엑셀저장','생산소모 엑셀저장','생산소모','생산소모 엑셀 내보내기',1,NOW()),
  ('창고이동.추가','창고이동 추가','창고이동','창고이동 전표 신규 등록',1,NOW()),
  ('창고이동.수정','창고이동 수정','창고이동','창고이동 전표 수정',1,NOW()),
  ('창고이동.삭제','창고이동 삭제','창고이동','창고이동 전표 삭제',1,NOW()),
  ('창고이동.조회','창고이동 조회','창고이동','창고이동 화면 진입 + 조회',1,NOW()),
  ('창고이동.인쇄','창고이동 인쇄','창고이동','창고이동 명세서 인쇄',1,NOW()),
  ('창고이동.엑셀저장','창고이동 엑셀저장','창고이동','창고이동 엑셀 내보내기',1,NOW()),
  ('매출.일자수정','매출 일자잠금 수정','매출','일자잠금 기간(lock_days) 이전 매출 수정 허용',1,NOW()),
  ('매입.일자수정','매입 일자잠금 수정','매입','일자잠금 이전 매입 수정 허용',1,NOW()),
  ('견적.일자수정','견적 일자잠금 수정','견적','일자잠금 이전 견적 수정 허용',1,NOW()),
  ('주문.일자수정','주문 일자잠금 수정','주문','일자잠금 이전 주문 수정 허용',1,NOW()),
  ('현금.일자수정','현금 일자잠금 수정','현금','일자잠금 이전 현금 수정 허용',1,NOW()),
  ('생산소모.일자수정','생산소모 일자잠금 수정','생산소모','일자잠금 이전 생산소모 수정 허용',1,NOW()),
  ('창고이동.일자수정','창고이동 일자잠금 수정','창고이동','일자잠금 이전 창고이동 수정 허용',1,NOW()),
  ('주문배송.조회','주문배송 조회','주문배송','주문배송 화면 진입·조회(배송비조회 포함)',1,NOW()),
  ('주문배송.등록','주문배송 등록','주문배송','엑셀등록+수동 주문 입력',1,NOW()),
  ('주문배송.수정','주문배송 수정','주문배송','주문 편집(배송비/세트분해/박스)',1,NOW()),
  ('주문배송.삭제','주문배송 삭제','주문배송','주문 삭제',1,NOW()),
  ('주문배송.매출연동','주문배송 매출연동','주문배송','주문→매출전표 생성(금전 민감)',1,NOW()),
  ('주문배송.출력','주문배송 출력','주문배송','송장엑셀·운송장번호·사이트엑셀',1,NOW()),
  ('포장.작업','포장 작업','포장','포장 처리(MauiOrder)',1,NOW())";

    /// <summary>관리자 = 전체 권한 매핑.</summary>
    private static string GetCatalogV2MappingAdminSql() => @"
INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm)
SELECT r.role_id, p.perm_id, NOW()
  FROM rbac_roles r, rbac_permissions p
 WHERE r.name = '관리자'
   AND p.category IN ('고객','상품','담당자','계정','구분',
                      '매출','매입','견적','주문','현금','세금','생산소모','창고이동',
                      '주문배송','포장')";

    /// <summary>일반 = 기초정보 조회·인쇄·엑셀저장 + 업무 추가·수정·조회·인쇄·엑셀저장 (삭제·일자수정 제외).</summary>
    private static string GetCatalogV2MappingGeneralSql() => @"
INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm)
SELECT r.role_id, p.perm_id, NOW()
  FROM rbac_roles r, rbac_permissions p
 WHERE r.name = '일반'
   AND p.code NOT LIKE '%.일자수정'
   AND (
     (p.category IN ('고객','상품','담당자','계정','구분')
      AND (p.code LIKE '%.조회' OR p.code LIKE '%.인쇄' OR p.code LIKE '%.엑셀저장'))
     OR
     (p.category IN ('매출','매입','견적','주문','현금','세금','생산소모','창고이동')
      AND (p.code LIKE '%.추가' OR p.code LIKE '%.수정'
           OR p.code LIKE '%.조회' OR p.code LIKE '%.인쇄' OR p.code LIKE '%.엑셀저장'))
   )";

    /// <summary>조회 = 조회·인쇄·엑셀저장만.</summary>
    private static string GetCatalogV2MappingViewSql() => @"
INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm)
SELECT r.role_id, p.perm_id, NOW()
  FROM rbac_roles r, rbac_permissions p
 WHERE r.name = '조회'
   AND p.code NOT LIKE '%.일자수정'
   AND (p.code LIKE '%.조회' OR p.code LIKE '%.인쇄' OR p.code LIKE '%.엑셀저장')";

    /// <summary>일반 = 주문배송 조회/등록/수정/출력.</summary>
    private static string GetCatalogV2MappingGeneralOrderSql() => @"
INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm)
SELECT r.role_id, p.perm_id, NOW()
  FROM rbac_roles r, rbac_permissions p
 WHERE r.name = '일반'
   AND p.code IN ('주문배송.조회','주문배송.등록','주문배송.수정','주문배송.출력')";

    /// <summary>조회 = 주문배송 조회만.</summary>
    private static string GetCatalogV2MappingViewOrderSql() => @"
INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm)
SELECT r.role_id, p.perm_id, NOW()
  FROM rbac_roles r, rbac_permissions p
 WHERE r.name = '조회'
   AND p.code IN ('주문배송.조회')";

    /// <summary>포장 역할: MauiOrder 창고 직원용 최소 권한 — 주문배송.조회 + 포장.작업만.</summary>
    private static string GetCatalogV2MappingPackagingSql() => @"
INSERT IGNORE INTO rbac_role_permissions (role_id, perm_id, a_tm)
SELECT r.role_id, p.perm_id, NOW()
  FROM rbac_roles r, rbac_permissions p
 WHERE r.name = '포장'
   AND p.code IN ('주문배송.조회','포장.작업')";
}
