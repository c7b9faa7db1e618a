/*
 * Exercises the setup screens' view models from end to end. Each test first clears or seeds the
 * rows it touches, so reruns start from the same state. It then drives the view model as its
 * screen would and checks the result in three places: the database, the static caches the rest of
 * the program reads (SupplierCache, CalrirenPgSet), and a freshly loaded view model. A new
 * TestLink is started in InitializeAsync and disposed after each test, so every test gets its own
 * application state, connection service and TCP client.
 */
using Alvolio;
using Alvolio.ERP;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Setup;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.Tests;

/// <summary>
/// The setup screens' jobs through their view models, set up as the shell's tab factory gives
/// them their services (AppState, the server link, UserService), against MariaDB and the
/// CalrirenServer stand-in.
/// </summary>
[Collection("db")]
public class SetupTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, hence the null-forgiving initial
    /// value.
    /// </summary>
    private TestLink _link = null!;

    public async Task InitializeAsync() => _link = await TestLink.StartAsync();

    public async Task DisposeAsync() => await _link.DisposeAsync();

    /// <summary>
    /// Runs a scalar query and turns its result into text through CalrirenNull, so assertions can
    /// compare strings even when the column is numeric.
    /// </summary>
    private static async Task<string> StrAsync(string sql, params (string, object?)[] prms)
        => Calriren.CalrirenNull(await CalrirenDB.ScalarAsync(sql, prms));

    /// <summary>
    /// Recreates a user row under a fixed user code and returns its user_id. Deleting first lets
    /// the same code be reused on every run, and a null password stores a null hash.
    /// </summary>
    private static async Task<int> AddUserAsync(int code, string name, string? pwd = null)
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM rbac_users WHERE user_code=@c", ("@c", code));
        await CalrirenDB.ExecuteAsync("INSERT INTO rbac_users (user_code, name, pwd_hash) VALUES (@c, @n, @h)",
            ("@c", code), ("@n", name), ("@h", pwd == null ? null : CryptoService.Hash(pwd)));
        // The user_id is read back by code because the insert does not return it.
        return Calriren.CalrirenInt(await CalrirenDB.ScalarAsync("SELECT user_id FROM rbac_users WHERE user_code=@c", ("@c", code)));
    }

    [Fact]
    public async Task SupplierSettings_SavedThroughServer_ReloadInNewScreen()
    {
        // Removing both supplier setting groups makes LoadAsync start from empty fields, so the
        // later reload can only show what this test saved.
        await CalrirenDB.ExecuteAsync("DELETE FROM prtset WHERE pgn IN ('공급자','전자세금공급자')");
        var vm = new SupplierEnvViewModel(_link.App, _link.Conn, _link.Tcp);
        await vm.LoadAsync();
        vm.Tab1.F0 = "123-45-67890";
        vm.Tab1.F1 = "알볼리오 상사";
        vm.Tab1.F6 = "061-000-0000";
        // After the copy, the reload shows Tab2.F0 holding the number typed into Tab1 while
        // Tab2.F6 stays empty, so the copy does not carry F6 to the second tab.
        vm.CopyBasicToTax();

        await vm.SaveAsync();

        Assert.StartsWith("✅", vm.StatusText);
        // A second view model proves the values come back from storage and not from the first
        // screen's memory.
        var again = new SupplierEnvViewModel(_link.App, _link.Conn, _link.Tcp);
        await again.LoadAsync();
        Assert.Equal("알볼리오 상사", again.Tab1.F1);
        Assert.Equal("061-000-0000", again.Tab1.F6);
        Assert.Equal("123-45-67890", again.Tab2.F0);
        Assert.Equal("", again.Tab2.F6);

        // a 회사전용 value of the logged-in company reaches the print header when saved
        _link.App.CompanyNo = "07";
        // Turning the override on starts an asynchronous reload for company 07. The loop waits up
        // to 100 × 50 ms = 5 s for the status to mention 회사전용, so the edit below lands after that
        // reload.
        again.UseCompanyOverride = true;
        for (int i = 0; i < 100 && !again.StatusText.Contains("회사전용"); i++) await Task.Delay(50);
        again.Tab1.F1 = "칠번 상사";
        await again.SaveAsync();
        Assert.StartsWith("✅", again.StatusText);
        // SupplierCache is the static the print header reads, so this checks that the save
        // refreshed it.
        Assert.Equal("칠번 상사", SupplierCache.Name);
    }

    [Fact]
    public async Task ProgramOptions_SavedThroughServer_AndReadBackIntoGlobals()
    {
        // Fills the CalrirenPgSet globals from storage, which LoadFromGlobal then copies into the
        // screen.
        await CalrirenPgSet.LoadAsync();
        var vm = new PgSetViewModel(_link.Tcp, _link.Conn, _link.App);
        vm.LoadFromGlobal();
        // Picks a margin that differs from the current one (250 becomes 260, anything else becomes
        // 250), so the assertions cannot pass on a value that was already stored.
        int mx = vm.Mx == 250 ? 260 : 250;
        vm.Mx = mx;
        vm.LotNo = !vm.LotNo;
        bool lot = vm.LotNo;

        await vm.SaveAsync();

        Assert.StartsWith("✅", vm.StatusText);
        // pgset keeps the margin as text under pgn 판매마진, so the expected value is the integer's
        // string form.
        Assert.Equal(mx.ToString(), await StrAsync("SELECT setx FROM pgset WHERE pgn='판매마진'"));
        Assert.Equal(mx, CalrirenPgSet.Mx);
        Assert.Equal(lot, vm.LotNo);
    }

    [Fact]
    public async Task DocumentNumberOption_WrittenDirectly()
    {
        // SaveKeyAsync writes the document number option on its own, without going through
        // SaveAsync.
        var vm = new PgSetViewModel(_link.Tcp, _link.Conn, _link.App) { No = 91, XDay = "2026-03-04" };
        await vm.SaveKeyAsync();

        // The stored form pads No to three digits and joins it to XDay with a slash: 91 and
        // 2026-03-04 give 091/2026-03-04.
        Assert.Equal("091/2026-03-04", await StrAsync("SELECT setx FROM pgset WHERE pgn='전표번호'"));
        Assert.Equal(91, CalrirenPgSet.No);
        Assert.Equal("2026-03-04", CalrirenPgSet.XDay);
    }

    [Fact]
    public async Task ChangeOwnPassword_WrongCurrentRefused_ThenChanged()
    {
        await AddUserAsync(9101, "변경자", "old-pass");
        var app = new AppState { UserCode = "9101", UserName = "변경자" };
        var vm = new PasswordChangeViewModel(app, new UserService());

        // A wrong current password is refused with its own message.
        Assert.False(await vm.ConfirmAsync("wrong", "new-pass", "new-pass"));
        Assert.Equal("현재 암호가 올바르지 않습니다.", vm.StatusText);
        Assert.False(await vm.ConfirmAsync("old-pass", "new-pass", "other"));
        // The refused change with a mismatched confirmation left the stored hash verifying against
        // the old password.
        Assert.True(CryptoService.Verify("old-pass", await StrAsync("SELECT pwd_hash FROM rbac_users WHERE user_code=9101")));

        // Only the right current password with a matching confirmation replaces the hash.
        Assert.True(await vm.ConfirmAsync("old-pass", "new-pass", "new-pass"));
        Assert.True(CryptoService.Verify("new-pass", await StrAsync("SELECT pwd_hash FROM rbac_users WHERE user_code=9101")));
    }

    [Fact]
    public async Task ResetUserPassword_StoresNewHash()
    {
        await AddUserAsync(9102, "초기화대상");
        // The reset runs as a master user, and the target row is given here by user code 9102 with
        // user id 0.
        var vm = new PasswordAdminViewModel(new AppState { UserCode = "1", IsMaster = true }, new UserService());
        var user = new RbacUserInfo(0, 9102, "초기화대상", "", false, false);

        // The three-character abc is refused and the seven-character reset-1 is accepted before
        // anything is checked in the database.
        Assert.False(await vm.ResetUserPwdAsync(user, "abc", "abc"));
        Assert.True(await vm.ResetUserPwdAsync(user, "reset-1", "reset-1"));

        Assert.True(CryptoService.Verify("reset-1", await StrAsync("SELECT pwd_hash FROM rbac_users WHERE user_code=9102")));
    }

    [Fact]
    public async Task Permissions_ModeRoleAndGrant_ReadBackByPermissionService()
    {
        const string code = "테스트.설정권한";
        // The role is deleted by name, so the role AddRoleCommand creates is the only one with
        // that name and Single below finds exactly one.
        await CalrirenDB.ExecuteAsync("DELETE FROM rbac_roles WHERE name='설정테스트역할'");
        // INSERT IGNORE keeps an existing permission row, and its perm_id is then read back by
        // code in either case.
        await CalrirenDB.ExecuteAsync("INSERT IGNORE INTO rbac_permissions (code, label, category, enabled) VALUES (@c,'설정권한','테스트',1)", ("@c", code));
        int permId = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync("SELECT perm_id FROM rbac_permissions WHERE code=@c", ("@c", code)));
        int userId = await AddUserAsync(9103, "권한사용자");

        // LoadCommand also fills the catalogue's WPF collection view, which cannot load here; Save
        // writes what the screen holds and reloads users and roles the same way.
        var vm = new PermissionViewModel(new AppState { UserCode = "1", IsMaster = true });
        // Simple mode and the 5-day lock are screen-wide settings that PermissionService later
        // reads into AppState.PermMode and LockDays.
        vm.IsModeSimple = true;
        vm.LockDays = 5;
        // AddRoleCommand appends, so the new role is the last entry in Roles.
        vm.AddRoleCommand.Execute(null);
        vm.Roles[^1].Name = "설정테스트역할";
        // The first save stores the new role and reloads the roles. This gives the role the
        // database RoleId that both the mapping and the user's RoleId need.
        await vm.SaveCommand.ExecuteAsync(null);

        var role = vm.Roles.Single(r => r.Name == "설정테스트역할");
        vm.SelectedRoleForMapping = role;
        // Grants the permission to the selected role directly, without going through the
        // catalogue's collection view.
        await vm.SavePermissionMappingAsync(new PermissionItemRow { PermId = permId, Code = code, IsGranted = true });
        vm.Users.Single(u => u.UserId == userId).RoleId = role.RoleId;
        // The second save stores the user's new role.
        await vm.SaveCommand.ExecuteAsync(null);

        var app = new AppState { UserCode = "9103" };
        // Loads the user's permissions into a fresh AppState, as login would.
        await new PermissionService(app).LoadAsync(userId);
        Assert.Equal("simple", app.PermMode);
        Assert.Equal(5, app.LockDays);
        Assert.Contains(code, app.Permissions);
        // Only the granted code appears, and a code that was never granted is absent.
        Assert.DoesNotContain("테스트.다른권한", app.Permissions);
    }

    [Fact]
    public async Task Permissions_DeletedUserDoesNotReturnOnReload()
    {
        int userId = await AddUserAsync(9104, "삭제대상");
        var vm = new PermissionViewModel(new AppState { UserCode = "1", IsMaster = true });
        // Save also reloads users, so calling it first fills vm.Users with the seeded user.
        await vm.SaveCommand.ExecuteAsync(null);
        vm.SelectedUser = vm.Users.Single(u => u.UserId == userId);

        // The delete removes the user from the screen. The first save writes the deletion, and the
        // second reloads again to show the user does not come back.
        vm.DeleteUserCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.DoesNotContain(vm.Users, u => u.UserId == userId);
        // The name query for the deleted id must return no name.
        Assert.Equal("", await StrAsync("SELECT name FROM rbac_users WHERE user_id=@id", ("@id", userId)));
    }

    [Fact]
    public async Task Permissions_NewUserKeepsPickedRoleAfterSave()
    {
        // The user code is cleared, and the role is inserted only if absent, so the role id read
        // back is the same on every run.
        await CalrirenDB.ExecuteAsync("DELETE FROM rbac_users WHERE user_code=9105");
        await CalrirenDB.ExecuteAsync("INSERT IGNORE INTO rbac_roles (name) VALUES ('신규사용자역할')");
        int roleId = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync("SELECT role_id FROM rbac_roles WHERE name='신규사용자역할'"));
        var vm = new PermissionViewModel(new AppState { UserCode = "1", IsMaster = true });

        // AddUserCommand appends a blank user, which the test fills in before saving.
        vm.AddUserCommand.Execute(null);
        vm.Users[^1].UserCode = 9105;
        vm.Users[^1].RoleId = roleId;
        await vm.SaveCommand.ExecuteAsync(null);

        var u = vm.Users.Single(x => x.UserCode == 9105);
        // After the save and reload, the new user still carries the picked role, with the role's
        // name filled in.
        Assert.Equal((roleId, "신규사용자역할"), (u.RoleId, u.RoleName));
    }

    [Fact]
    public async Task PrintForm_DuplicateCopiesItems_AndListShowsBoth()
    {
        // Both form codes are removed first, so the inserts below cannot clash with rows from an
        // earlier run.
        foreach (var c in new[] { 901, 902 })
            await PrintFormRepository.DeleteFormAsync("K", c);
        var src = new PrintForm { PfType = "K", PfCode = 901, PfName = "원본", PfOx = 1, PfAc = 5 };
        src.Items.Add(new PrintFormItem { PfType = "K", PfCode = 901, PiArea = "A1", PiNo = 1, PiTxt = "제목", PiXx = 10, PiYy = 20, PiSz = 12 });
        src.Items.Add(new PrintFormItem { PfType = "K", PfCode = 901, PiArea = "B1", PiNo = 2, PiTxt = "품명", PiXx = 5, PiYy = 60, PiSz = 9 });
        await PrintFormRepository.InsertFormAsync(src);

        // DuplicateAsync's copy after the dialog: the loaded source under a new code and name.
        var loaded = (await PrintFormRepository.LoadAsync("K", 901))!;
        // The copy takes PfOx, PfAc and every item from the loaded form, and only its code 902 and
        // its name are new.
        var copy = new PrintForm { PfType = "K", PfCode = 902, PfName = "사본", PfOx = loaded.PfOx, PfAc = loaded.PfAc };
        foreach (var it in loaded.Items)
            copy.Items.Add(new PrintFormItem { PfType = "K", PfCode = 902, PiArea = it.PiArea, PiNo = it.PiNo, PiTxt = it.PiTxt, PiXx = it.PiXx, PiYy = it.PiYy, PiSz = it.PiSz });
        await PrintFormRepository.InsertFormAsync(copy);

        // The management list reads the forms back, and FilteredRows must hold the copy under its
        // own name.
        var vm = new PrintFormManageViewModel();
        await vm.LoadAsync();
        var row = vm.FilteredRows.Single(r => r.PfType == "K" && r.PfCode == 902);
        Assert.Equal("사본", row.PfName);
        var back = (await PrintFormRepository.LoadAsync("K", 902))!;
        // Items are ordered by PiNo before comparing, so the check does not depend on load order.
        Assert.Equal(new[] { "제목", "품명" }, back.Items.OrderBy(i => i.PiNo).Select(i => i.PiTxt));
        Assert.Equal(5, back.PfAc);
    }

    [Fact]
    public void StylePreset_SavedPresetComesBackInNewService()
    {
        // Load reads the saved presets before the view model is built around the service.
        var svc = new StylePresetService();
        svc.Load();
        var vm = new StyleSettingsViewModel(svc);
        vm.NewPresetCommand.Execute(null);
        var id = vm.SelectedPreset!.Id;
        vm.Edit.Name = "테스트 스타일";
        vm.Edit.Primary = "#123456";
        vm.Edit.GridFontSize = 15;
        vm.SavePresetCommand.Execute(null);
        // Storing the current id lets a fresh service pick this preset as Current.
        svc.SaveCurrentId(id);

        var fresh = new StylePresetService();
        fresh.Load();
        var p = fresh.UserPresets.Single(x => x.Id == id);
        Assert.Equal(("테스트 스타일", "#123456", 15.0), (p.Name, p.Primary, p.GridFontSize));
        Assert.Equal(id, fresh.Current.Id);

        // The test preset is removed again, so later runs start without it.
        fresh.DeleteUserPreset(id);
    }

    [Fact]
    public async Task OrderAndPackStats_DetailListsTheOwnersRowsOnly()
    {
        // Orders are dated today because the stats view models below filter on StartDate and
        // EndDate set to today.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // The order, product-line and packing rows of both keys are cleared before inserting.
        await CalrirenDB.ExecuteAsync("DELETE FROM ord WHERE xkey IN ('ST-1','ST-2')");
        await CalrirenDB.ExecuteAsync("DELETE FROM osan WHERE okey IN ('ST-1-01','ST-2-01')");
        await CalrirenDB.ExecuteAsync("DELETE FROM osp WHERE okey IN ('ST-1-01','ST-2-01')");
        // ST-1 belongs to p_code 977 with gu 3, and ST-2 belongs to 978, so a detail load for 977
        // must list ST-1 only.
        await CalrirenDB.ExecuteAsync(
            "INSERT INTO ord (xkey, jdate, jname, bname, gu, p_code) VALUES ('ST-1', @d, '주문자', '받는이', 3, 977), ('ST-2', @d, '타인', '타인', 2, 978)",
            ("@d", today + " 10:00"));
        await CalrirenDB.ExecuteAsync("INSERT INTO osan (okey, xkey, osna) VALUES ('ST-1-01','ST-1','통계상품'), ('ST-2-01','ST-2','다른상품')");
        // Each osp row ties a product line to a packer: ST-1-01 to 987 with osu 3 and pck 3, and
        // ST-2-01 to 988.
        await CalrirenDB.ExecuteAsync("INSERT INTO osp (okey, scode, sn, osu, pck, p_code) VALUES ('ST-1-01', 0, 1, 3, 3, 987), ('ST-2-01', 0, 1, 5, 1, 988)");

        var orders = new Alvolio.ERP.ViewModels.Etc.OrderStatsViewModel { StartDate = DateTime.Today, EndDate = DateTime.Today };
        await orders.LoadDetailAsync(new Alvolio.ERP.ViewModels.Etc.OrderStatsRow { Code = 977, Name = "포장자" });
        var o = Assert.Single(orders.DetailRows);
        // gu 3 shows as 발송완료.
        Assert.Equal(("ST-1", "발송완료"), (o.Xkey, o.GuLabel));

        var packs = new Alvolio.ERP.ViewModels.Etc.PackStatsViewModel { StartDate = DateTime.Today, EndDate = DateTime.Today };
        await packs.LoadDetailAsync(new Alvolio.ERP.ViewModels.Etc.PackStatsRow { Code = 987, Name = "포장자" });
        var line = Assert.Single(packs.DetailRows);
        // pck 3 shows as 완료, and the quantity comes from osu.
        Assert.Equal(("ST-1", "통계상품", 3m, "완료"), (line.Xkey, line.Sname, line.Osu, line.PckLabel));
        // a packer picked while another's lines still load lists only the picked packer's lines
        var earlier = packs.LoadDetailAsync(new Alvolio.ERP.ViewModels.Etc.PackStatsRow { Code = 988, Name = "타인" });
        await packs.LoadDetailAsync(new Alvolio.ERP.ViewModels.Etc.PackStatsRow { Code = 987, Name = "포장자" });
        await earlier;
        Assert.Equal(["ST-1"], packs.DetailRows.Select(r => r.Xkey));
    }
}
