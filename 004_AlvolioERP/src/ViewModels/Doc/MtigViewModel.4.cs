using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using Alvolio.ERP.Services;
using Microsoft.Win32;
using Calriren = Alvolio.Calriren;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// MTIG 매출전표.
///   · TCP 로 서버에 전표·세부 송출.
/// </summary>
public partial class MtigViewModel : DirtyTrackingViewModel
{
    // ═══════════════════════ TCP 연동 ═══════════════════════

    /// <summary>일자변경: 서버 검증 후 성공 시 No1 갱신 + true 반환. 일자잠금 시 원래 날짜 복원.</summary>
    private async Task<bool> ChangeDateInternalAsync()
    {
        string newMday = Mday.ToString("yyyy-MM-dd");

        // 원본 날짜 일자잠금 체크 (VB6: 원본이 잠겨있으면 변경 차단)
        if (DateTime.TryParse(_origMday, out DateTime origDt))
        {
            if (_perm?.IsOldDate(origDt) == true && !(_perm?.Has("매출.일자수정") ?? true))
            {
                _isRestoringMday = true; Mday = origDt; _isRestoringMday = false;
                StatusText = "일자잠금 기간 — 원본 전표 변경 불가";
                System.Windows.MessageBox.Show($"일자잠금 기간({_origMday})의 전표는 일자수정 권한이 필요합니다.",
                    "일자변경 차단", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // 새 날짜 일자잠금 체크
        if (_perm?.IsOldDate(Mday) == true && !(_perm?.Has("매출.일자수정") ?? true))
        {
            _isRestoringMday = true;
            if (DateTime.TryParse(_origMday, out DateTime orig2)) Mday = orig2;
            _isRestoringMday = false;
            StatusText = "일자잠금 기간 — " + newMday + "(으)로 변경 불가";
            System.Windows.MessageBox.Show(newMday + "(으)로 변경이 불가능합니다. (일자잠금 기간)",
                "일자변경 차단", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // 패킷: "21"^원본mday^No1^"0"^code^xkey^com^cno
        long code = Calriren.CalrirenInt(CodeText);
        string sep = '\u0012'.ToString();
        string[] parts = ["21", _origMday, No1.ToString(), "0", code.ToString(), EscVal(Xkey), Com.ToString(), Cno.ToString()];
        string pkt = string.Join(sep, parts);
        string gu = $"B\u0012{newMday}";  // 변경 후의 mday로 no1 조회
        string full = $"MTIG\u0011410\u0011B\u0011{pkt}\u000E{gu}\u000E";

        try
        {
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu = "B";  // 서버 응답의 gu는 "B"로 시작
            await _tcp.SendAsync(full);
            var completed = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000));
            if (!ReferenceEquals(completed, _pendingTcs.Task)) { StatusText = "⚠️ 서버 응답 시간초과 (일자변경)"; return false; }

            string resp = await _pendingTcs.Task;
            if (resp.StartsWith("O:"))
            {
                long newNo = Calriren.CalrirenInt(resp[2..]);
                No1 = newNo; No1Text = newNo.ToString();
                _origMday = newMday;
                return true;
            }
            else
            {
                string msg = resp.Length > 2 ? resp[2..] : "오류";
                StatusText = $"❌ 일자변경 실패: {msg}"; System.Windows.MessageBox.Show($"일자변경 서버 오류: {msg}\n저장을 중단합니다.", "일자변경 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        catch (Exception ex) { StatusText = $"일자변경 예외: {ex.Message}"; return false; }
        finally              { _pendingTcs = null; _pendingGu = ""; }
    }

    /// <summary>회사변경: 서버로 회사 목록 조회 → 팝업 → 회사 코드 변경.</summary>
    [RelayCommand]
    public async Task CompanyChangeAsync()
    {
        if (!RequireServer()) return;
        if (_config?.MtigCompanyChange != true) { StatusText = "현재 전표에서 회사변경이 비활성화되어 있습니다."; return; }

        string by = Calriren.Rec12.ToString();
        string p  = $"21{by}{Gu}";
        string full = $"{Calriren.Rec10}{p}{Calriren.Rec10}CH{Calriren.Rec10}{p}{Calriren.Rec10}{Calriren.Rec14}";

        try
        {
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu  = $"21{Calriren.Rec12}{Mday:yyyy-MM-dd}{Calriren.Rec12}{No1}";
            await _tcp.SendAsync(full);
            var completed = await Task.WhenAny(_pendingTcs.Task, Task.Delay(6000));
            if (!ReferenceEquals(completed, _pendingTcs.Task)) { StatusText = "⚠️ 서버 응답 시간초과 (회사 목록 조회)"; return; }

            string resp = await _pendingTcs.Task;
            if (resp == "NODATA") { StatusText = "변경 가능한 회사가 없습니다."; return; }
            if (resp.StartsWith("E:")) { StatusText = $"❌ 회사 목록 조회 오류: {resp[2..]}"; return; }
            if (!resp.StartsWith("O:")) { StatusText = "⚠️ 알 수 없는 응답 (회사 목록)"; return; }

            // 파싱: O:sav6^sav7^sav8^sav9^sav17^sav17a
            string[] parts = resp[2..].Split(Calriren.Rec12);
            if (parts.Length < 6) { StatusText = "⚠️ 회사 목록 형식 오류"; return; }
            var items = new List<MtigCompanyItem>();
            for (int i = 0; i + 5 < parts.Length; i += 6)
                items.Add(new MtigCompanyItem(
                    int.TryParse(parts[i], out int c)   ? c   : 0,
                    int.TryParse(parts[i+1], out int cn) ? cn  : 0,
                    parts[i+2],
                    parts[i+3],
                    parts[i+4],
                    parts[i+5]));

            // 선택 팝업
            MtigCompanyItem? selected = ShowCompanyPickerDialog(items);
            if (selected is null) return;

            // 같은 회사 재선택 시 무시
            if (selected.Com == Com && selected.Cno == Cno) return;

            // 회사변경 패킷
            string gu = $"21{Calriren.Rec12}{Mday:yyyy-MM-dd}{Calriren.Rec12}{No1}{Calriren.Rec12}{Calriren.CalrirenInt(CodeText)}";
            string body = string.Join(Calriren.Rec12.ToString(), [selected.Com.ToString(), selected.Cno.ToString()]);
            string pkt  = $"MTIG{Calriren.Rec12}520{Calriren.Rec12}{gu}{Calriren.Rec14}companychange{Calriren.Rec12}{body}{Calriren.Rec14}";

            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu  = gu;
            await _tcp.SendAsync(pkt);
            var completed2 = await Task.WhenAny(_pendingTcs.Task, Task.Delay(10000));
            if (!ReferenceEquals(completed2, _pendingTcs.Task)) { StatusText = "⚠️ 서버 응답 시간초과 (회사변경)"; return; }

            string resp2 = await _pendingTcs.Task;
            if (resp2.StartsWith("O:"))
            {
                Com = selected.Com; Cno = selected.Cno; ComText = selected.Com.ToString();
                CompanyButtonToolTip = $"{selected.Com} [{selected.Cno}] {selected.Bzname}";
                HeaderTitle = $"{selected.Sname} <매출전표>";
                HeaderColor = [$"#{selected.AbColor}", $"#{selected.BbColor}", $"#{selected.CdColor}"];
                StatusText = $"회사변경 완료: {selected.Sname}";
            }
            else
            {
                string msg = resp2.Length > 2 ? resp2[2..] : "오류";
                StatusText = msg == "ITEMEXIST" ? "변경 전 상품에 대한 회사변경 불가"
                           : msg == "NOAUTH"    ? "관리자(0) 외에는 변경 불가"
                           : $"❌ 회사변경 실패: {msg}";
            }
        }
        catch (Exception ex) { StatusText = $"회사변경 예외: {ex.Message}"; }
        finally              { _pendingTcs = null; _pendingGu = ""; }
    }

    private static MtigCompanyItem? ShowCompanyPickerDialog(List<MtigCompanyItem> companies)
    {
        MtigCompanyItem? selected = null;
        var listBox = new System.Windows.Controls.ListBox
        {
            ItemsSource = companies,
            DisplayMemberPath = "Display",
            Margin = new Thickness(12, 12, 12, 8),
            FontSize = 14,
            MinHeight = 60,
        };
        if (companies.Count > 0) listBox.SelectedIndex = 0;

        var btnOk = new System.Windows.Controls.Button
        {
            Content = "확인 (Enter)",
            IsDefault = true,
            MinWidth = 90, MinHeight = 30,
            Margin = new Thickness(0, 0, 6, 0),
        };
        var btnCancel = new System.Windows.Controls.Button
        {
            Content = "취소 (Esc)",
            IsCancel = true,
            MinWidth = 70, MinHeight = 30,
        };
        var btnPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(12, 4, 12, 12),
        };
        btnPanel.Children.Add(btnOk);
        btnPanel.Children.Add(btnCancel);

        var grid = new System.Windows.Controls.Grid();
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        System.Windows.Controls.Grid.SetRow(listBox, 0);
        System.Windows.Controls.Grid.SetRow(btnPanel, 1);
        grid.Children.Add(listBox);
        grid.Children.Add(btnPanel);

        var dlg = new Window
        {
            Title = "회사변경 — 대상 회사 선택",
            Width = 280, SizeToContent = SizeToContent.Height, MinHeight = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Application.Current?.MainWindow,
            ResizeMode = ResizeMode.NoResize,
            Content = grid,
        };

        btnOk.Click     += (_, _) => { selected = listBox.SelectedItem as MtigCompanyItem; dlg.DialogResult = true; };
        listBox.MouseDoubleClick += (_, _) => { selected = listBox.SelectedItem as MtigCompanyItem; dlg.DialogResult = true; };
        dlg.ShowDialog();
        return selected;
    }

    /// <summary>가격저장: 세부 단가(tg, ig, rgb)를 서버로 송출.</summary>
    [RelayCommand]
    public async Task SavePriceAsync()
    {
        if (!RequireServer()) return;
        if (_config?.MtigPriceChange != true) { StatusText = "현재 전표에서 가격저장이 비활성화되어 있습니다."; return; }
        if (Items.Count == 0) { StatusText = "저장할 품목이 없습니다."; return; }

        string by = Calriren.Rec12.ToString();
        var sb = new System.Text.StringBuilder();
        sb.Append($"MTIG{Calriren.Rec12}510{Calriren.Rec12}21{Calriren.Rec12}{Mday:yyyy-MM-dd}{Calriren.Rec12}{No1}{Calriren.Rec12}{Calriren.CalrirenInt(CodeText)}{Calriren.Rec14}");
        sb.Append($"pricechange{Calriren.Rec12}(");
        System.Text.StringBuilder items = new();
        foreach (var it in Items.Where(IsItemValid))
        {
            if (items.Length > 0) items.Append(Calriren.Rec12);
            items.Append($"{Calriren.Rec10}\"21\"{Calriren.Rec12}\"{Mday:yyyy-MM-dd}\"{Calriren.Rec12}\"{No1}\"{Calriren.Rec12}\"{it.No2}\"{Calriren.Rec12}\"{it.Tg:0.##}\"{Calriren.Rec12}\"{it.Ig:0.##}\"{Calriren.Rec12}\"{it.Rgb ?? "FFFFFF"}\"{Calriren.Rec10}");
        }
        sb.Append(items).Append($"){Calriren.Rec14}");

        string gu = $"21{Calriren.Rec12}{Mday:yyyy-MM-dd}{Calriren.Rec12}{No1}";
        try
        {
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu  = gu;
            await _tcp.SendAsync(sb.ToString());
            var completed = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000));
            if (!ReferenceEquals(completed, _pendingTcs.Task)) { StatusText = "⚠️ 서버 응답 시간초과 (가격저장)"; return; }
            string result = await _pendingTcs.Task;
            StatusText = result.StartsWith("O:") ? $"가격저장 완료 → {result[2..]}" : $"❌ 가격저장 실패: {result}";
        }
        catch (Exception ex) { StatusText = $"가격저장 예외: {ex.Message}"; }
        finally              { _pendingTcs = null; _pendingGu = ""; }
    }

    /// <summary>기간저장: 보류 안내.</summary>
    [RelayCommand] public void NotImplPeriodSave() => System.Windows.MessageBox.Show("기간저장 — Phase 2 예정.", "MTIG");

    private static bool IsItemValid(TsanItem it)
    {   // 유효 기준: 상품코드·상품명·규격이 있거나 수량/단가가 있는 경우
        string nm = string.IsNullOrWhiteSpace(it.Sname) ? it.MasterSname : it.Sname;
        string kg = string.IsNullOrWhiteSpace(it.Kug)   ? it.MasterKug   : it.Kug;
        return it.Scode > 0 || !string.IsNullOrWhiteSpace(nm) || !string.IsNullOrWhiteSpace(kg) || it.Su > 0 || it.Tg > 0;
    }

    private string BuildSavePacket(string gu, long curNo1, long code)
    {
        string mday = Mday.ToString("yyyy-MM-dd");
        string by   = '\u0012'.ToString();
        string headerBody = string.Join(by, ["21", mday, curNo1.ToString(), "0", code.ToString(),
            EscVal(Xkey), Com.ToString(), Cno.ToString()]);
        string[] headerMkeyRecord = [
            "(",
            "21", mday, curNo1.ToString(), "(mkey)", code.ToString(),
            Gs.ToString("0.##"), Vx.ToString(), Vat.ToString("0.##"), Tgs.ToString("0.##"), Ig.ToString("0.##"), Igub.ToString(), Dcg.ToString("0.##"), Hms.ToString("0.##"),
            EscVal(Calriren.CalrirenCnvtMemo(Bigo)), Dam.ToString(), Hno.ToString(),
            EscVal(Xkey), EscVal(Ck1), EscVal(Ck2), Com.ToString(), Cno.ToString(),
            ")"
        ];
        string headerMkey = string.Join(by, headerMkeyRecord);
        var sb = new System.Text.StringBuilder();
        sb.Append("MTIG").Append('\u0011').Append("410").Append('\u0011').Append(gu).Append('\u0011');
        sb.Append(headerBody).Append('\u000E');
        sb.Append("insert into mtig (mgu,mday,no1,mkey,code,gs,vx,vat,tgs,ig,igub,dcg,hms,bigo,dam,hno,xkey,ck1,ck2,com,cno)").Append('\u000E');
        sb.Append(headerMkey).Append('\u000E');
        sb.Append("insert into tsan (mgu,mday,no1,no2,mkey,scode,sname,kug,unit,su,tg,tgem,ig,igem,prt,pbg,idno,icode,bg,lotno,cno)").Append('\u000E');
        int no2 = 0;
        foreach (var it in Items.Where(IsItemValid))
        {
            no2++;
            string sname = (it.Sname ?? "") == (it.MasterSname ?? "") && (it.Kug ?? "") == (it.MasterKug ?? "")
                ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Sname ?? "", 60));
            string kug   = (it.Sname ?? "") == (it.MasterSname ?? "") && (it.Kug ?? "") == (it.MasterKug ?? "")
                ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Kug ?? "", 40));
            string unit  = (it.Sname ?? "") == (it.MasterSname ?? "") && (it.Kug ?? "") == (it.MasterKug ?? "")
                ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Unit ?? "", 10));
            string[] detailRecord = ["(", "21", mday, curNo1.ToString(), no2.ToString(), "(mkey)", it.Scode.ToString(),
                sname, kug, unit, it.Su.ToString("0.###"), it.Tg.ToString("0.##"), (it.Su * it.Tg).ToString("0.##"),
                it.Ig.ToString("0.##"), (it.Su * it.Ig).ToString("0.##"), it.Prt.ToString(),
                EscOrNull(Calriren.CalrirenCnvtMemo(it.Pbg)), it.Idno.ToString(), it.Icode.ToString(),
                EscOrNull(Calriren.CalrirenCnvtMemo(it.Bg)), EscOrNull(it.Lotno),
                (it.Cno > 0 ? it.Cno : Cno).ToString(), ")"];
            string detail = string.Join(by, detailRecord);
            sb.Append(detail).Append('\u000E');
        }
        return sb.ToString();
    }

    private string BuildDeletePacket()
    {
        string mday = Mday.ToString("yyyy-MM-dd");
        string by   = '\u0012'.ToString();
        string body = string.Join(by, ["21", mday, No1.ToString(), "0", Calriren.CalrirenInt(CodeText).ToString(),
            EscVal(Xkey), Com.ToString(), Cno.ToString()]);
        return $"MTIG\u0011410\u0011D\u0011{body}\u000E";
    }

    private static string EscVal(string? s)
        => string.IsNullOrEmpty(s) ? "" : s.Replace("'", "''");

    private static string EscOrNull(string? s)
        => string.IsNullOrEmpty(s) ? "Null" : s.Replace("'", "''");

    private static DateTime ParseMday(string s)
        => DateTime.TryParse(s, out DateTime r) ? r : DateTime.Today;

    /// <summary>서버 응답 처리.
    ///   형식: MTIG^op^küv^gu^payload
    ///   küv O = 정상(gu[0]=대기 중인 gu, gu[3]=no1), E = 오류(gu 전체 비교, payload=msg).</summary>
    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs is null) return;

        string[] p = plain.Split('\u0011');
        if (p.Length < 4 || p[0] != "MTIG") return;

        string küv  = p[2];
        string[] gu = p[3].Split('\u0012');

        if (küv == "O")
        {
            string respMgu = gu.Length > 0 ? gu[0] : "";
            long no1 = gu.Length > 3 ? Calriren.CalrirenInt(gu[3]) : 0;
            if (respMgu == _pendingGu)
                _pendingTcs.TrySetResult("O:" + no1);
        }
        else if (küv == "E")
        {
            string respGu = p.Length > 3 ? p[3] : "";
            string msg  = p.Length > 4 ? p[4] : "서버 오류";
            if (respGu == _pendingGu)
                _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    private bool RequireServer()
    {
        if (_connection.IsServerReady) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가."; return false;
    }

    // ═══════════════════════ 더미 (빌드·디자인 확인용) ═══════════════════════
    public void SetDummyData()
    {
        Loading = true;
        try
        {
            MguText = "21"; Mday = DateTime.Today; No1 = 1; No1Text = "1"; CodeText = "1001";
            Cname = "(주)샘플거래처"; Tel = "02-1234-5678"; Vx = 1;

            Items.Clear();
            Items.Add(new TsanItem
            {
                No1 = 1,
                Scode       = 10001,
                Sname       = "샘플상품",
                Kug         = "규격",
                Unit        = "EA",
                Su          = 10,
                Tg          = 10000,
                Ig          = 7000,
            });
            Recalculate();
        }
        finally { Loading = false; }
    }

    // ═══════════════════════ F2 상품편집 ═══════════════════════
    [RelayCommand]
    private void OpenProductEdit()
    {
        long code = SelectedItem?.Scode ?? 0;
        if (code <= 0) { StatusText = "편집할 상품을 선택하세요."; return; }
        Alvolio.ERP.Views.Code.ProductEditWindow.OpenForEdit(
            System.Windows.Application.Current.MainWindow, code, App.Host.Services);
    }

    [RelayCommand]
    private void OpenProductAdd()
    {
        Alvolio.ERP.Views.Code.ProductEditWindow.OpenForAdd(
            System.Windows.Application.Current.MainWindow, App.Host.Services);
    }
}
