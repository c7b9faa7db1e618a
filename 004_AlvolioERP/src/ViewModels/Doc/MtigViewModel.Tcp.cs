/*
 * Sends MTIG sales-slip commands to a server over TCP and matches each reply to one pending
 * request. ChangeDateInternalAsync checks date-lock permissions, sends a date change and waits up
 * to 8 seconds on _pendingTcs. OnTcpPacket completes that wait when a reply's gu matches
 * _pendingGu. BuildSavePacket and BuildDeletePacket assemble packets with U+0011 between header
 * parts, U+0012 between fields and U+000E closing each record. The remaining methods show a
 * company picker, test detail lines, load sample data and open product windows.
 */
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
        // newMday is formatted before Mday can be restored, so the messages below show the date
        // the user entered.
        string newMday = Mday.ToString("yyyy-MM-dd");

        // 원본 날짜 일자잠금 체크 (VB6: 원본이 잠겨있으면 변경 차단)
        if (DateTime.TryParse(_origMday, out DateTime origDt))
        {
            // A null _perm makes this condition false, so no date lock applies without a
            // permission object.
            if (_perm?.IsOldDate(origDt) == true && !(_perm?.Has("매출.일자수정") ?? true))
            {
                // Mday goes back to the original date, with _isRestoringMday held true only for
                // this one assignment.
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
            // If _origMday does not parse, Mday keeps the rejected new date even though the change
            // is refused.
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
        // The original mday and No1 identify the existing slip, and single quotes in Xkey are
        // doubled by EscVal.
        string[] parts = ["21", _origMday, No1.ToString(), "0", code.ToString(), EscVal(Xkey), Com.ToString(), Cno.ToString()];
        string pkt = string.Join(sep, parts);
        // gu carries the new date so No1 is looked up under the changed date, and its leading B is
        // what the reply must match.
        string gu = $"B\u0012{newMday}";  // 변경 후의 mday로 no1 조회
        // The header is MTIG, op 410 and B joined by U+0011, followed by the body and gu, each
        // closed by U+000E.
        string full = $"MTIG\u0011410\u0011B\u0011{pkt}\u000E{gu}\u000E";

        try
        {
            // The completion source exists before sending, so a reply that arrives during
            // SendAsync still finds something to complete. Only one request can wait at a time
            // because _pendingTcs is a single field.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu = "B";  // 서버 응답의 gu는 "B"로 시작
            await _tcp.SendAsync(full);
            // The wait is capped at 8000 ms. On timeout, finally clears _pendingTcs, so
            // OnTcpPacket drops a late reply at its null check.
            var completed = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000));
            if (!ReferenceEquals(completed, _pendingTcs.Task)) { StatusText = "⚠️ 서버 응답 시간초과 (일자변경)"; return false; }

            string resp = await _pendingTcs.Task;
            // OnTcpPacket builds either "O:" plus no1 or "E:" plus a message. For example, "O:57"
            // sets No1 to 57 and makes the new date the original for later checks.
            if (resp.StartsWith("O:"))
            {
                long newNo = Calriren.CalrirenInt(resp[2..]);
                No1 = newNo; No1Text = newNo.ToString();
                _origMday = newMday;
                return true;
            }
            else
            {
                // A bare "E:" reply has nothing after the prefix, so the generic 오류 text is shown.
                string msg = resp.Length > 2 ? resp[2..] : "오류";
                StatusText = $"❌ 일자변경 실패: {msg}"; System.Windows.MessageBox.Show($"일자변경 서버 오류: {msg}\n저장을 중단합니다.", "일자변경 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        catch (Exception ex) { StatusText = $"일자변경 예외: {ex.Message}"; return false; }
        finally              { _pendingTcs = null; _pendingGu = ""; }
    }

    /// <summary>
    /// Builds a modal WPF window in code and returns null on cancel, on close, or when OK is
    /// pressed with nothing selected.
    /// </summary>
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
        // The first company is preselected so that Enter alone confirms it.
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

        // OK and double-click both read the selection before setting DialogResult, which closes
        // the window. Esc leaves selected null.
        btnOk.Click     += (_, _) => { selected = listBox.SelectedItem as MtigCompanyItem; dlg.DialogResult = true; };
        listBox.MouseDoubleClick += (_, _) => { selected = listBox.SelectedItem as MtigCompanyItem; dlg.DialogResult = true; };
        dlg.ShowDialog();
        return selected;
    }

    /// <summary>기간저장: 보류 안내.</summary>
    [RelayCommand] public void NotImplPeriodSave() => System.Windows.MessageBox.Show("기간저장 — Phase 2 예정.", "MTIG");

    /// <summary>
    /// A line counts when any of code, name, spec, quantity or price is set, and a blank name or
    /// spec falls back to the master value. For example, a line with only Su=2 is valid.
    /// </summary>
    private static bool IsItemValid(TsanItem it)
    {   // 유효 기준: 상품코드·상품명·규격이 있거나 수량/단가가 있는 경우
        string nm = string.IsNullOrWhiteSpace(it.Sname) ? it.MasterSname : it.Sname;
        string kg = string.IsNullOrWhiteSpace(it.Kug)   ? it.MasterKug   : it.Kug;
        return it.Scode > 0 || !string.IsNullOrWhiteSpace(nm) || !string.IsNullOrWhiteSpace(kg) || it.Su > 0 || it.Tg > 0;
    }

    /// <summary>
    /// The packet holds the header body, the mtig column list, one parenthesised mtig record, the
    /// tsan column list, then one tsan record per valid line.
    /// </summary>
    private string BuildSavePacket(string gu, long curNo1, long code)
    {
        string mday = Mday.ToString("yyyy-MM-dd");
        string by   = '\u0012'.ToString();
        string headerBody = string.Join(by, ["21", mday, curNo1.ToString(), "0", code.ToString(),
            EscVal(Xkey), Com.ToString(), Cno.ToString()]);
        // The fields follow the 21 columns of the mtig insert list in order, and the text (mkey)
        // is sent as-is in the mkey position.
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
        // Only valid lines are numbered, so no2 runs 1, 2, 3 over the kept lines and skips invalid
        // rows.
        foreach (var it in Items.Where(IsItemValid))
        {
            no2++;
            // When name and spec both equal the master values, name, spec and unit are all sent as
            // Null. Any difference sends all three, cut to 60, 40 and 10 by CalrirenHMax.
            string sname = (it.Sname ?? "") == (it.MasterSname ?? "") && (it.Kug ?? "") == (it.MasterKug ?? "")
                ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Sname ?? "", 60));
            string kug   = (it.Sname ?? "") == (it.MasterSname ?? "") && (it.Kug ?? "") == (it.MasterKug ?? "")
                ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Kug ?? "", 40));
            string unit  = (it.Sname ?? "") == (it.MasterSname ?? "") && (it.Kug ?? "") == (it.MasterKug ?? "")
                ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Unit ?? "", 10));
            // Amounts are derived here, so Su 3 with Tg 1500 gives tgem 4500, and igem is Su times
            // Ig. A line Cno of zero or less falls back to the slip Cno.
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

    /// <summary>
    /// Uses gu D with the same eight header fields as the other packets, built from the current
    /// Mday and No1.
    /// </summary>
    private string BuildDeletePacket()
    {
        string mday = Mday.ToString("yyyy-MM-dd");
        string by   = '\u0012'.ToString();
        string body = string.Join(by, ["21", mday, No1.ToString(), "0", Calriren.CalrirenInt(CodeText).ToString(),
            EscVal(Xkey), Com.ToString(), Cno.ToString()]);
        return $"MTIG\u0011410\u0011D\u0011{body}\u000E";
    }

    /// <summary>
    /// EscVal turns null or empty into an empty field, while EscOrNull turns it into a literal
    /// Null. Both double single quotes.
    /// </summary>
    private static string EscVal(string? s)
        => string.IsNullOrEmpty(s) ? "" : s.Replace("'", "''");

    private static string EscOrNull(string? s)
        => string.IsNullOrEmpty(s) ? "Null" : s.Replace("'", "''");

    /// <summary>
    /// Text that does not parse gives today's date.
    /// </summary>
    private static DateTime ParseMday(string s)
        => DateTime.TryParse(s, out DateTime r) ? r : DateTime.Today;

    /// <summary>서버 응답 처리.
    ///   형식: MTIG^op^küv^gu^payload
    ///   küv O = 정상(gu[0]=대기 중인 gu, gu[3]=no1), E = 오류(gu 전체 비교, payload=msg).</summary>
    private void OnTcpPacket(string plain)
    {
        // Replies that arrive while no request is pending are ignored.
        if (_pendingTcs is null) return;

        string[] p = plain.Split('\u0011');
        if (p.Length < 4 || p[0] != "MTIG") return;

        // p[2] holds the result kind, and p[3] holds gu, which is split on U+0012.
        string küv  = p[2];
        string[] gu = p[3].Split('\u0012');

        if (küv == "O")
        {
            string respMgu = gu.Length > 0 ? gu[0] : "";
            // An O reply compares only gu[0] with _pendingGu and reads no1 from gu[3], with 0 when
            // that field is missing. For example, fields B, x, y, 57 give "O:57".
            long no1 = gu.Length > 3 ? Calriren.CalrirenInt(gu[3]) : 0;
            if (respMgu == _pendingGu)
                _pendingTcs.TrySetResult("O:" + no1);
        }
        else if (küv == "E")
        {
            // An E reply compares the whole gu field, so with B pending only a gu of exactly B
            // matches.
            string respGu = p.Length > 3 ? p[3] : "";
            string msg  = p.Length > 4 ? p[4] : "서버 오류";
            if (respGu == _pendingGu)
                _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    private bool RequireServer()
    {
        // When the connection is not ready, the status is set and false is returned.
        if (_connection.IsServerReady) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가."; return false;
    }

    // ═══════════════════════ 더미 (빌드·디자인 확인용) ═══════════════════════
    public void SetDummyData()
    {
        // Loading stays true throughout the fill and is reset in finally even if an exception is
        // thrown.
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
            // Recalculate runs while Loading is still true.
            Recalculate();
        }
        finally { Loading = false; }
    }

    // ═══════════════════════ F2 상품편집 ═══════════════════════
    [RelayCommand]
    private void OpenProductEdit()
    {
        // No selection or a code of 0 or below stops with a status message.
        long code = SelectedItem?.Scode ?? 0;
        if (code <= 0) { StatusText = "편집할 상품을 선택하세요."; return; }
        Alvolio.ERP.Views.Code.ProductEditWindow.OpenForEdit(
            System.Windows.Application.Current.MainWindow, code, App.Host.Services);
    }

    [RelayCommand]
    private void OpenProductAdd()
    {
        // The add window is owned by the main window and receives the application's service
        // provider.
        Alvolio.ERP.Views.Code.ProductEditWindow.OpenForAdd(
            System.Windows.Application.Current.MainWindow, App.Host.Services);
    }
}
