using System.Linq;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// PrintContext → IPrintFormDataSource 브릿지.
///
/// Transform(gu, txt, pageNo) → 표준 전표 헤더치환/페이지번호 + HeaderBind 콜백
/// GetRowValue(item, rowIdx) → 기준이력(PI_TXT) + 표준 gu + ExtraBind 콜백
///
/// 기준이력(PI_TXT)이 채워졌으면 그걸 우선, 비면 레거시 gu 매핑 폴백.
/// ExtraBind는 소스별 추가 값용.
/// </summary>
internal sealed class PrintContextDataSource : IPrintFormDataSource
{
    private readonly PrintContext _ctx;

    public PrintContextDataSource(PrintContext ctx) => _ctx = ctx;

    // ── 전표 헤더치환 ──
    public string Title => _ctx.Title;
    public int RecordCount => _ctx.Lines.Count;
    public bool IsGeonbyeol => _ctx.IsGeonbyeol;

    /// <summary>
    /// The HeaderBind callback wins over the standard mapping; returning null from it (not an empty
    /// string) is what falls through to StandardTransform, so an empty string blanks the field.
    /// </summary>
    public string Transform(byte gu, string txt, int pageNo)
    {
        if (_ctx.HeaderBind != null)
        {
            var ret = _ctx.HeaderBind(gu, txt, pageNo);
            if (ret != null) return ret;
        }
        return StandardTransform(gu, txt, pageNo);
    }

    /// <summary>
    /// Keys not listed here fall to the default arm and return the item text unchanged, with null
    /// text turned into an empty string.
    /// </summary>
    private string StandardTransform(byte gu, string txt, int pageNo)
    {
        var c = _ctx.Customer;
        var s = _ctx.Supplier;
        var d = _ctx.Doc;
        string cur = txt ?? "";

        // 헤더 키값: 공통 / 고객(갑) / 공급(을)
        return gu switch
        {
            0  => cur,                                   // 미치환 기본값(문자상수)
            1  => d.No1.ToString(),                      // 키1 청구번호
            2  => d.DocDate.ToString("yyyy년 MM월 dd일"),// 키2 청구일
            6  => d.Tgsum.ToString("#,#"),               // 키6 품목(콤마)
            7  => d.Vat.ToString("#,#"),                 // 키7 부가세
            8  => d.Total.ToString("#,#"),               // 키8 청구금
            9  => Calriren.CalrirenHan(d.Total, "한글"),           // 키9 청구금(한글)
            17 => _ctx.Title,                            // 키17 Print 할 voucher
            18 => $"(₩{d.Total:#,#})",                   // 키18 청구금(괄호)
            21 => pageNo.ToString(),                     // 키21 현재 페이지
            51 => $"{d.DocDate:yy}-{d.No1.ToString().PadLeft(4, '0')}", // 키51 청구번호(Z-B)

            // 고객(갑)
            3  => !string.IsNullOrWhiteSpace(c.Boss) ? c.Boss : c.Cname, // 키3 대표자명(없으면 업체명)
            29 => string.Join(" , ", new[]{c.Tel}.Where(t=>!string.IsNullOrWhiteSpace(t))), // BARO EX 29
            31 => c.Tel,     // 키31 고객 연락처
            32 => c.Fax,     // 키32 고객 FAX번호

            // 공급(을)
            70 => s.Bno,     // 키70 사업자번호
            71 => s.Cname,   // 키71 상호
            72 => s.Boss,    // 키72 대표자
            73 => s.Juso,    // 키73 주소
            74 => s.Bigo,    // 키74 비고 #1
            75 => s.Bigo2,   // 키75 비고 #2
            76 => s.Tel,     // 키76 전화
            77 => "Tel:" + s.Tel + ", Fax:" + s.Fax, // BARO EX 77
            79 => s.Fax,     // 키79 팩스번호

            _  => cur,
        };
    }

    // ── 행데이터 ──
    //   PI_TXT가 기준이력문자(예: "no","sname","Kug","unit","su","tg","tgem","pbg","vat",
    //   "bar","bg" 등)이면 최우선. 비면 PI_GU 매핑.
    public string GetRowValue(PrintFormItem item, int rowIdx)
    {
        // An out-of-range row index yields an empty cell instead of throwing, so callers may ask
        // for rows past the last line.
        if (rowIdx < 0 || rowIdx >= _ctx.Lines.Count) return "";
        var row = _ctx.Lines[rowIdx];

        // 가상행 마커 (@@text = 구분선, @#text = 소계라벨)
        var sn = row.Sname ?? "";
        // Ordinal comparison keeps the two-character marker check culture-independent.
        bool isAt = sn.StartsWith("@@", System.StringComparison.Ordinal);
        bool isHash = sn.StartsWith("@#", System.StringComparison.Ordinal);
        if (isAt || isHash)
        {
            // 구분선 줄(@@) = 품명 셀에 text, 소계(@#) = 라벨 + 금액칸
            int effGu = string.IsNullOrEmpty(item.PiTxt) ? item.PiGu : PiTxtToGu(item.PiTxt);
            if (isAt)
            {
                // gu 3(품명)/11(품명+규격)/13(품명+규격 넓은)이면 text, 나머지 스킵
                return (effGu == 3 || effGu == 11 || effGu == 13) ? sn.Substring(2) : "";
            }
            else
            {
                // Subtotal rows only fill the label columns and the amount column (key 8), taking
                // the amount from Tg; every other column prints blank.
                return effGu switch
                {
                    3 or 11 or 13 => "--- 계 ---",   // 합계라벨
                    8 => row.Tg != 0 ? row.Tg.ToString("#,##0") : "", // 소계 위치 금액칸
                    _ => "",
                };
            }
        }

        // gu 34/35는 콜백·PI_TXT보다 앞서 표준 분기로 처리.
        if (item.PiGu == 34 || item.PiGu == 35) return StandardByGu(item.PiGu, row, rowIdx);

        // VAT 구분/부가세/공급가 (gu 35~38) — 콜백·PI_TXT 없이 표준 분기
        if (item.PiGu >= 35 && item.PiGu <= 38) return StandardByGu(item.PiGu, row, rowIdx);

        // 2-1. ExtraBind 콜백(소스별, 외부사항)
        if (!string.IsNullOrEmpty(item.PiTxt) && _ctx.ExtraBind != null)
        {
            // ExtraBind is asked first for any PI_TXT; a null or empty answer falls through to the
            // standard alias lookup.
            var extra = _ctx.ExtraBind(item.PiTxt, rowIdx);
            if (!string.IsNullOrEmpty(extra)) return extra;
        }

        // 2-2. 기준이력 문자열 (PI_TXT)
        if (!string.IsNullOrEmpty(item.PiTxt))
        {
            // An unknown alias returns an empty string, which falls through to the PI_GU mapping
            // below, as does a known alias whose value is empty.
            var fromAlias = StandardByAlias(item.PiTxt, row, rowIdx);
            if (!string.IsNullOrEmpty(fromAlias)) return fromAlias;
            // alias 미매칭 → gu로 폴백
        }

        // 2-3. gu 표준 (PI_GU)
        return StandardByGu(item.PiGu, row, rowIdx);
    }

    /// <summary>PI_TXT(기준이력문자) → PI_GU 숫자 매핑.</summary>
    private static int PiTxtToGu(string alias) => alias.ToLowerInvariant() switch
    {
        "no" or "순번" or "순서" or "no1" => 1,   // 순번(1부터)
        "번호" or "sno" => 2,               // 원거래번호
        "품명" or "sname" => 3,               // 품명
        "규격" or "kug" => 4,               // 규격
        "품명및규격" or "품명규격" => 11,    // 품명 + 규격 합본
        "단위" or "unit" => 5,              // 단위
        "su" or "수량" => 6,                // 수량
        "tg" or "단가" => 7,                // 단가
        "금액" or "tgem" => 8,              // 금액
        "비고" or "pbg" => 9,               // 비고
        "vat" or "부가세" => 10,            // 부가세(연산)
        "bar" or "바코드" => 16,             // Bar Image(바코드)
        _ => 0,
    };

    /// <summary>추가 기준이력문자 → 표준 해석. 여기에 없는 건 호출부(콜백)에서 처리.</summary>
    private static string StandardByAlias(string alias, PrintLine row, int rowIdx)
    {
        // Lower-casing makes English aliases case-insensitive, e.g. "Kug" and "kug" match the same
        // arm.
        return alias.ToLowerInvariant() switch
        {
            // 순번 — 이름 또는 no/no1. 한글이름→영문키 호환 alias.
            "no" or "순번" or "순서" or "no1" => (rowIdx + 1).ToString(),
            // 원거래번호 — 이름 또는 sno. 한글이름→영문키 호환 alias.
            "번호" or "sno" => row.Sno ?? "",
            // 품명 — 이름 또는 sname
            "품명" or "sname" => row.Sname ?? "",
            // 규격 — 이름 또는 kug
            "규격" or "kug" => row.Kug ?? "",
            // 품명 + 규격 합본 (한 보고서에 품명·규격을 한 칸에)
            "품명및규격" or "품명규격" => (row.Sname + " " + row.Kug).Trim(),
            // 단위 — 이름 또는 unit
            "단위" or "unit" => row.Unit ?? "",
            // 수량/수불단가/금액 — 이름 또는 su/tg/tgem (한글이름→영문키 호환 alias)
            "su" or "수량" => row.Su != 0 ? row.Su.ToString("#,##0.##") : "",
            "tg" or "단가" => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",
            "tgem" or "금액" => row.Tgem != 0 ? row.Tgem.ToString("#,##0") : "",
            // 원가 — ig
            "ig" or "원가" => row.Ig != 0 ? row.Ig.ToString("#,##0") : "",
            // 비고 — 이름 또는 pbg
            "비고" or "pbg" => row.Pbg ?? "",
            "vat" or "부가세" => row.Tgem != 0 ? (row.Tgem / 10m).ToString("#,##0") : "", // 1/10
            "bar" or "바코드" => row.Bar ?? "", // Bar Image/Bar Save용. QR Image/Save는 ExtraBind(qr_value)로 처리됨.
            "bg" => row.Bg ?? "", // 배경배지
            _ => "", // 모르는 alias: 호출부(또는 gu 폴백)가 처리
        };
    }

    /// <summary>
    /// Zero amounts print as blank rather than "0"; quantity keeps up to two decimals, e.g. 1234.5
    /// gives "1,234.5".
    /// </summary>
    private static string StandardByGu(int gu, PrintLine row, int rowIdx)
    {
        return gu switch
        {
            1  => (rowIdx + 1).ToString(),               // 순번(NO) — 1부터 순차, 별칭 "no"와 통일
            2  => row.Sno ?? "",                  // 원거래번호
            3  => row.Sname ?? "",                // 품명(이름)
            4  => row.Kug ?? "",                  // 규격
            5  => row.Unit ?? "",                 // 단위
            6  => row.Su != 0 ? row.Su.ToString("#,##0.##") : "",   // 수량
            7  => row.Tg != 0 ? row.Tg.ToString("#,##0") : "",      // 단가(수불단가)
            8  => row.Tgem != 0 ? row.Tgem.ToString("#,##0") : "",  // 금액
            9  => row.Pbg ?? "",                  // 비고
            10 => row.Tgem != 0 ? (row.Tgem / 10m).ToString("#,##0") : "", // 1/10
            // 품명 + 규격 합본
            11 => (row.Sname + " " + row.Kug).Trim(),
            13 => (row.Sname + "   " + row.Kug).Trim(), // 품명 + 규격 합본 (넓은 간격)
            16 => row.Bar ?? "",                  // Bar Image/Bar Save용. QR Image/Save는 ExtraBind(qr_value)로 처리됨.
            17 => row.Bg ?? "",                   // 배경배지
            // VAT 구분 / 부가세 / 공급가 / 합계
            35 => VatGubunLabel(row.Qvx),
            36 => row.Qvat != 0 ? row.Qvat.ToString("#,##0") : "",
            37 => row.Qgem != 0 ? row.Qgem.ToString("#,##0") : "",
            38 => row.Qsum != 0 ? row.Qsum.ToString("#,##0") : "",
            _  => "",
        };
    }

    /// <summary>
    /// Codes outside 0 to 9 give an empty label.
    /// </summary>
    private static string VatGubunLabel(int qvx) => qvx switch
    {
        0 => "과세", 1 => "영세", 2 => "환급",
        3 => "3", 4 => "4", 5 => "5", 6 => "6", 7 => "7", 8 => "8",
        9 => "면세",
        _ => "",
    };
}
