/*
 * Builds one PrintFormItem from the user's input, either blank for a new element or prefilled from
 * an existing one. Both constructors store the key fields, then call InitializeComponent and
 * InitDialog, which fills the kind combo for the area and the bind-code combo. Edit mode then
 * calls LoadExisting to map the stored values back into the controls. Changing the kind combo runs
 * UpdateFieldVisibility, which shows only the rows that kind uses. OkBtn_Click turns the chosen
 * kind into a stored PiGu and parses the numbers; on success it sets ResultItem and DialogResult,
 * and any parse failure shows a warning and leaves the dialog open.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Views.Setup;

public partial class PrintFormItemEditDialog : Window
{
    /// <summary>
    /// The area code decides which kinds are offered, which bind-code list is used and whether the
    /// WI and BS rows show.
    /// </summary>
    private readonly string _area;
    private readonly string _pfType;
    private readonly int    _pfCode;
    private readonly int    _existingPiId;   // 0 = 신규
    /// <summary>
    /// Passed back unchanged in the result, and null in add mode.
    /// </summary>
    private readonly int?   _existingPiNo;

    // 콤보 특수 항목 태그
    private const int GuTextSentinel = -2; // 텍스트 직접 입력(gu=0)
    /// <summary>
    /// Both sentinels are negative, so they can't equal a fixed kind code or a bind code, which OK
    /// requires to be zero or more.
    /// </summary>
    private const int GuBindSentinel = -1; // 바인드코드 직접 입력(gu>0)

    /// <summary>
    /// Stays null until OK passes every check, so the caller should read it only after the dialog
    /// returns true.
    /// </summary>
    public PrintFormItem? ResultItem { get; private set; }

    // 추가 모드
    public PrintFormItemEditDialog(string area, string pfType, int pfCode)
    {
        _area = area; _pfType = pfType; _pfCode = pfCode;
        _existingPiId = 0; _existingPiNo = null;

        // Named controls exist only after InitializeComponent, so InitDialog must follow it. The
        // fields are assigned first because InitDialog reads _area.
        InitializeComponent();
        Title = "항목 추가 — " + area;
        InitDialog(isEdit: false);
    }

    // 수정 모드
    public PrintFormItemEditDialog(PrintFormItem existing)
    {
        _area = existing.PiArea; _pfType = existing.PfType;
        _pfCode = existing.PfCode; _existingPiId = existing.PiId;
        _existingPiNo = existing.PiNo;

        InitializeComponent();
        Title = "항목 수정 — " + _area;
        InitDialog(isEdit: true);
        // Runs after InitDialog because it searches the combo items that InitDialog has just
        // filled.
        LoadExisting(existing);
    }

    // ─── 초기화 ───────────────────────────────────────────────────────────

    private void InitDialog(bool isEdit)
    {
        // Row 가시성 초기값
        NoRow.Visibility  = isEdit  ? Visibility.Visible : Visibility.Collapsed;
        // The WI and BS rows depend only on the area, and the kind combo never toggles them.
        WiRow.Visibility  = _area == "B1" ? Visibility.Visible : Visibility.Collapsed;
        BsRow.Visibility  = _area == "B1" ? Visibility.Visible : Visibility.Collapsed;
        X2Row.Visibility  = Visibility.Collapsed;
        Y2Row.Visibility  = Visibility.Collapsed;
        HRow.Visibility   = Visibility.Collapsed;
        WRow.Visibility   = Visibility.Collapsed;

        // 바인드코드 콤보
        PopulateBindCombo();

        // GU 콤보 — 영역별 항목 옵션
        GuCombo.Items.Clear();
        // Fixed kinds are stored as their own code. The two sentinels stand for text, stored as 0,
        // and for a bind code, stored as the chosen code.
        switch (_area)
        {
            case "B1":
                AddGuItem("선(91)",   91);
                AddGuItem("박스(92)", 92);
                break;
            case "B2":
                AddGuItem("바인드",   GuBindSentinel);
                AddGuItem("텍스트",   GuTextSentinel);
                AddGuItem("SKIP(94)", 94);
                break;
            case "B3":
                AddGuItem("텍스트",  GuTextSentinel);
                AddGuItem("바인드",  GuBindSentinel);
                AddGuItem("선(91)",  91);
                break;
            default:
                AddGuItem("텍스트",    GuTextSentinel);
                AddGuItem("바인드",    GuBindSentinel);
                AddGuItem("선(91)",    91);
                AddGuItem("박스(92)",  92);
                AddGuItem("도장(90)",  90);
                break;
        }
        // Selecting the first kind raises SelectionChanged, which runs UpdateFieldVisibility, so
        // the rows match the default kind.
        GuCombo.SelectedIndex = 0;
        CntCombo.SelectedIndex = 0;
    }

    private void PopulateBindCombo()
    {
        // Area B2 uses B2BindCodes and every other area uses A1BindCodes. Each entry shows its
        // code padded to two digits, so 6 shows as "06 — " plus the description, and it keeps the
        // raw code in Tag for lookup and saving.
        GuNoCombo.Items.Clear();
        (int code, string desc)[] codes = _area == "B2" ? B2BindCodes : A1BindCodes;

        foreach (var (code, desc) in codes)
        {
            GuNoCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{code:D2} — {desc}",
                Tag     = code
            });
        }
    }

    private void AddGuItem(string label, int tag)
    {
        GuCombo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
    }

    private int GetSelectedGuTag()
    {
        // Falls back to the text sentinel when nothing is selected or when the tag isn't an int.
        if (GuCombo.SelectedItem is ComboBoxItem item && item.Tag is int t) return t;
        return GuTextSentinel;
    }

    private void GuCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateFieldVisibility();
    }

    private void UpdateFieldVisibility()
    {
        int gu = GetSelectedGuTag();
        // Text kinds show the text, alignment, font, bold and cell-size rows. Bind kinds show the
        // same rows plus the bind-code row. Lines and boxes (91, 92) show the text row as an
        // optional label and show the X2/Y2 rows. Any other kind, such as 90 or 94, shows only
        // position and size.
        bool showTxt   = gu == GuTextSentinel;
        bool showGuNo  = gu == GuBindSentinel;
        bool isLineBox = gu is 91 or 92;

        GuNoRow.Visibility = showGuNo  ? Visibility.Visible : Visibility.Collapsed;
        TxtRow.Visibility  = showTxt || showGuNo || isLineBox ? Visibility.Visible : Visibility.Collapsed;

        // 텍스트 / 별칭 라벨
        if (showGuNo)
        {
            TxtLabel.Text = "텍스트별칭:";
            TxtBox.ToolTip = _area == "B2"
                ? "B2 별칭: sname(품명) / kug(규격) / su(수량) / tg(단가) / tgem(금액) / pbg(비고) / unit(단위) / ig(원가) / bar(바코드)\n※ 별칭 입력 시 바인드코드보다 우선 적용"
                : "@@치환 보조 텍스트 (예: @@년 @@월 @@일). 불필요하면 비워두세요.";
        }
        else
        {
            TxtLabel.Text  = isLineBox ? "레이블(선택):" : "텍스트:";
            TxtBox.ToolTip = "";
        }

        CntRow.Visibility  = showTxt || showGuNo ? Visibility.Visible : Visibility.Collapsed;
        FntRow.Visibility  = showTxt || showGuNo ? Visibility.Visible : Visibility.Collapsed;
        BoldRow.Visibility = showTxt || showGuNo ? Visibility.Visible : Visibility.Collapsed;

        // For lines and boxes the same size field holds stroke width instead of point size.
        SzLabel.Text = isLineBox ? "선굵기(0.1mm):" : "크기(pt):";
        X2Row.Visibility = isLineBox ? Visibility.Visible : Visibility.Collapsed;
        Y2Row.Visibility = isLineBox ? Visibility.Visible : Visibility.Collapsed;
        HRow.Visibility = showTxt || showGuNo ? Visibility.Visible : Visibility.Collapsed;
        WRow.Visibility = showTxt || showGuNo ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── 수정 모드 데이터 로드 ────────────────────────────────────────────

    private void LoadExisting(PrintFormItem it)
    {
        NoLabel.Text = it.PiNo?.ToString() ?? "(없음)";

        // Maps the stored code back to a kind. Fixed kinds select themselves, and any other
        // positive code means a bind kind. A code of 0 means text when PiTxt is non-empty;
        // otherwise it means a bind kind with code 0. For example, a stored 8 selects the bind
        // kind and then bind item 8.
        int  piGu  = it.PiGu;
        bool hasTxt = !string.IsNullOrEmpty(it.PiTxt);

        // GU 콤보
        int selTag = piGu switch
        {
            91 or 92 or 94 or 90 => piGu,
            > 0                  => GuBindSentinel,
            _ when hasTxt        => GuTextSentinel,
            _                    => GuBindSentinel
        };

        // If the area has no kind with that tag, the first kind stays selected.
        for (int idx = 0; idx < GuCombo.Items.Count; idx++)
        {
            if (GuCombo.Items[idx] is ComboBoxItem ci && ci.Tag is int t && t == selTag)
            {
                GuCombo.SelectedIndex = idx;
                break;
            }
        }

        // 바인드코드 콤보 — 저장된 piGu에 해당하는 항목 선택, 없으면 텍스트 직접 입력
        if (selTag == GuBindSentinel)
        {
            // A stored code that isn't in the list goes into the editable text instead, so a
            // stored 45 shows as "45" and OK can parse it back.
            bool found = false;
            foreach (var item in GuNoCombo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is int tc && tc == piGu)
                {
                    GuNoCombo.SelectedItem = ci;
                    found = true;
                    break;
                }
            }
            if (!found) GuNoCombo.Text = piGu.ToString();
        }

        TxtBox.Text = it.PiTxt ?? "";
        XxBox.Text  = it.PiXx.ToString();
        YyBox.Text  = it.PiYy.ToString();
        X2Box.Text  = it.PiX2.HasValue ? it.PiX2.Value.ToString() : "";
        Y2Box.Text  = it.PiY2.HasValue ? it.PiY2.Value.ToString() : "";
        FntBox.Text = it.PiFnt ?? "";
        SzBox.Text  = it.PiSz.ToString();
        BoldCheck.IsChecked = it.PiBold != 0;
        WiBox.Text  = it.PiWi ?? "";
        BsBox.Text  = it.PiBs ?? "";
        HBox.Text   = it.PiH.HasValue ? it.PiH.Value.ToString() : "";
        WBox.Text   = it.PiW.HasValue ? it.PiW.Value.ToString() : "";
        // Index 0–2 selects left, centre or right, and any larger value falls back to left.
        CntCombo.SelectedIndex = it.PiCnt < 3 ? it.PiCnt : 0;

        // Called directly because SelectionChanged doesn't fire when the loaded kind is already
        // the selected first item.
        UpdateFieldVisibility();
    }

    // ─── OK ───────────────────────────────────────────────────────────────

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // PiGu 결정
        int gu = GetSelectedGuTag();
        byte piGu;

        // Turns the sentinels into stored codes: text becomes 0, a bind kind takes the chosen or
        // typed code, and fixed kinds are stored unchanged.
        if (gu == GuTextSentinel)
        {
            piGu = 0;
        }
        else if (gu == GuBindSentinel)
        {
            // 콤보박스 선택 항목 또는 직접 입력에서 number 추출
            int parsedCode;
            // A list item's Tag is used first. Otherwise the leading digits of the typed text are
            // used, so "12" and "12 — note" both give 12, while text that starts with a non-digit
            // is rejected.
            if (GuNoCombo.SelectedItem is ComboBoxItem ci && ci.Tag is int ct)
                parsedCode = ct;
            else
            {
                var m = Regex.Match(GuNoCombo.Text.Trim(), @"^\d+");
                if (!m.Success || !int.TryParse(m.Value, out parsedCode) || parsedCode < 0 || parsedCode > byte.MaxValue)
                {
                    MessageBox.Show("바인드코드는 0 이상의 정수여야 합니다.\n목록에서 선택하거나 숫자를 입력하세요.",
                        "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                    GuNoCombo.Focus();
                    return;
                }
            }
            piGu = (byte)parsedCode;
        }
        else
        {
            piGu = (byte)gu; // 91 / 92 / 94 / 90
        }

        // 숫자 파싱
        if (!decimal.TryParse(XxBox.Text, out decimal xx))
        { MessageBox.Show("X좌 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!decimal.TryParse(YyBox.Text, out decimal yy))
        { MessageBox.Show("Y상 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!decimal.TryParse(SzBox.Text, out decimal sz))
        { MessageBox.Show("크기 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Optional fields are parsed only when their row is visible and not blank; a hidden or
        // blank row stores null. Switching a line to text therefore drops its X2/Y2 values even if
        // those boxes still hold text.
        decimal? x2 = null, y2 = null, h = null, w = null;
        if (X2Row.Visibility == Visibility.Visible && X2Box.Text.Trim().Length > 0)
        {
            if (!decimal.TryParse(X2Box.Text, out decimal x2v))
            { MessageBox.Show("X우 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            x2 = x2v;
        }
        if (Y2Row.Visibility == Visibility.Visible && Y2Box.Text.Trim().Length > 0)
        {
            if (!decimal.TryParse(Y2Box.Text, out decimal y2v))
            { MessageBox.Show("Y하 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            y2 = y2v;
        }
        if (HRow.Visibility == Visibility.Visible && HBox.Text.Trim().Length > 0)
        {
            if (!decimal.TryParse(HBox.Text, out decimal hv))
            { MessageBox.Show("셀높이 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            h = hv;
        }
        if (WRow.Visibility == Visibility.Visible && WBox.Text.Trim().Length > 0)
        {
            if (!decimal.TryParse(WBox.Text, out decimal wv))
            { MessageBox.Show("셀폭 값이 올바르지 않습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            w = wv;
        }

        // Text is kept only for text, bind, line and box kinds, and is stored as null for 90 and
        // 94. Blank inputs become null rather than empty strings.
        bool lowerYIsLine = gu == GuTextSentinel
                            || gu == GuBindSentinel
                            || gu is 91 or 92;

        string? txt  = lowerYIsLine && TxtBox.Text.Trim().Length > 0 ? TxtBox.Text.Trim() : null;
        string? fnt  = FntBox.Text.Trim().Length > 0 ? FntBox.Text.Trim() : null;
        // Font, WI and BS are read even when their rows are hidden, so values loaded in edit mode
        // are carried back unchanged.
        string? wi   = WiBox.Text.Trim().Length > 0 ? WiBox.Text.Trim() : null;
        string? bs   = BsBox.Text.Trim().Length > 0 ? BsBox.Text.Trim() : null;

        ResultItem = new PrintFormItem
        {
            PiId    = _existingPiId,
            PfType  = _pfType,
            PfCode  = _pfCode,
            PiArea  = _area,
            PiNo    = _existingPiNo,
            PiGu    = piGu,
            PiTxt   = txt,
            PiXx    = xx,
            PiYy    = yy,
            PiCnt   = (byte)(CntCombo.SelectedIndex >= 0 ? CntCombo.SelectedIndex : 0),
            PiFnt   = fnt,
            PiSz    = sz,
            PiBold  = (byte)(BoldCheck.IsChecked == true ? 1 : 0),
            PiX2    = x2,
            PiY2    = y2,
            PiWi    = wi,
            PiBs    = bs,
            PiH     = h,
            PiW     = w
        };

        // Setting DialogResult closes a dialog opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    // ─── 바인드코드 목록 ──────────────────────────────────────────────────

    private static readonly (int code, string desc)[] A1BindCodes =
    [
        (1,  "문서번호 (날짜-번호)"),
        (2,  "일자 (yyyy년 MM월 dd일)"),
        (3,  "거래처명 (상호)"),
        (6,  "공급가액"),
        (7,  "부가세"),
        (8,  "합계금액"),
        (9,  "한글합계"),
        (10, "부가세구분"),
        (17, "인쇄타이틀"),
        (18, "(₩합계)"),
        (19, "비고"),
        (21, "페이지번호"),
        (22, "요일 (@@치환)"),
        (26, "거래일자 (@@치환)"),
        (27, "제목문자열 (@@치환)"),
        (29, "전화+휴대폰"),
        (30, "휴대폰"),
        (31, "전화"),
        (32, "팩스"),
        (33, "거래처 사업자번호"),
        (34, "거래처 업종"),
        (35, "거래처 주소"),
        (36, "거래처 업태"),
        (37, "거래처 업종"),
        (39, "거래처 업태/업종"),
        (41, "출하일자+요일"),
        (42, "현재시간"),
        (51, "문서번호 (YY-NNNN)"),
        (56, "전일잔액"),
        (57, "입금액"),
        (58, "할인액"),
        (59, "현잔액"),
        (61, "연도 (yyyy)"),
        (62, "월 (MM)"),
        (63, "일 (dd)"),
        (64, "날짜 (yyyy-MM-dd)"),
        (70, "공급자 사업자번호"),
        (71, "공급자 상호"),
        (72, "공급자 대표자"),
        (73, "공급자 주소"),
        (74, "공급자 업태"),
        (75, "공급자 업종"),
        (76, "공급자 전화"),
        (77, "공급자 Tel+Fax"),
        (78, "공급자 업태/업종"),
        (79, "공급자 팩스"),
        (85, "(₩공급가×1.1)"),
        (88, "공급가×1.1"),
        (89, "한글(공급가×1.1)"),
    ];

    // B2 항목행 전용
    private static readonly (int code, string desc)[] B2BindCodes =
    [
        (1,  "순번"),
        (2,  "품번 (Sno)"),
        (3,  "품명 (Sname)"),
        (4,  "규격 (Kug)"),
        (5,  "단위 (Unit)"),
        (6,  "수량 (Su)"),
        (7,  "단가 (Tg)"),
        (8,  "금액 (Tgem)"),
        (9,  "비고 (Pbg)"),
        (10, "부가세"),
        (11, "품명+규격"),
        (13, "품명+규격 (간격)"),
        (16, "바코드 (Bar)"),
        (17, "비고 (Bg)"),
    ];
}
