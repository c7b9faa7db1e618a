/*
 * Provides the shared wire and value helpers: outgoing text is prefixed with a 12-digit timestamp
 * seed, chain-XORed, XORed with a repeating key, Base64-encoded, marked with '*' and framed
 * between STX and ETX, and TryParsePacket finds one frame in a receive buffer and reverses those
 * steps through Decrypt. Ok and Err build reply strings whose fields are separated by cx. BCnvt
 * and WCnvt are a separate pair that pack a short string into 50 offset characters and unpack it
 * again. The remaining methods turn null or DBNull values into strings and numbers, trim text to
 * an EUC-KR byte budget, quote SQL text and spell amounts in Korean words.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MySqlConnector;

namespace Alvolio
{
    /// <summary>
    /// 패킷 프로토콜 + 바이트 XOR 암호화 + 한글 금액 변환.
    /// </summary>
    public static class Calriren
    {
        // ── 프로토콜 문자 ──────────────────────────────────
        public const char STX = '\x02';
        public const char ETX = '\x03';
        /// <summary>
        /// cx separates the fields of the replies built by Ok and Err.
        /// </summary>
        public const char cx  = '\x11';
        public const char cx2 = '\x0E';
        public const char cx3 = '\x12';
        // 레코드 구분 문자 (MTIG 회사변경/단가변경 패킷): Rec10 = 행 감싸기, Rec12 = 열, Rec14 = 문장 끝
        public const char Rec10 = '\x10';
        /// <summary>
        /// Rec12 and Rec14 have the same values as cx3 and cx2, so the character alone cannot tell
        /// them apart.
        /// </summary>
        public const char Rec12 = '\x12';
        public const char Rec14 = '\x0E';

        /// <summary>마지막 보고서 열기 방식 (1 = OpenReport, 그 외 = ReadyReport).</summary>
        public static int CalrirenLastReport { get; set; }

        /// <summary>
        /// Decoded once from UTF-16LE; Encrypt and Decrypt re-encode it to EUC-KR for the repeating
        /// key bytes, so changing it stops earlier packets from decrypting.
        /// </summary>
        public static readonly string   Password = FromBase64("QwBIAEEATgBHAEUATQBFAA==");
        public static readonly Encoding EucKr    = RegisterEucKr();

        static Encoding RegisterEucKr()
        {
            // .NET Core는 EUC-KR 이 기본 지원안됨 → CodePages 프로바이더 등록
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var enc = Encoding.GetEncoding("euc-kr");
            return enc;
        }

        // ── 바이트 XOR 암호화 ────────────────────────
        public static string Encrypt(string plainText)
        {
            // The seed is 12 digits, one EUC-KR byte each, which is why Decrypt drops exactly 12
            // characters; it also makes the output differ between calls for the same text.
            string seed     = DateTime.Now.ToString("ssmmhhyyMMdd");
            var    buf      = Calriren.EucKr.GetBytes(seed + plainText);
            var    key      = Calriren.EucKr.GetBytes(Password);

            // Running XOR: each byte is combined with the already-chained byte before it, so
            // [a,b,c] becomes [a, a^b, a^b^c].
            for (int i = 1; i < buf.Length; i++)
                buf[i] ^= buf[i - 1];
            int k = 0;
            // The key stream restarts at index 0 on every call, so Decrypt can undo this layer
            // without knowing any state.
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] ^= key[k];
                if (++k >= key.Length) k = 0;
            }
            return Convert.ToBase64String(buf);
        }

        public static string Decrypt(string base64)
        {
            // Steps run in reverse of Encrypt: the key layer first, then the chain.
            var buf = Convert.FromBase64String(base64);
            var key = Calriren.EucKr.GetBytes(Password);
            int k   = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] ^= key[k];
                if (++k >= key.Length) k = 0;
            }
            // Walks backwards so buf[i-1] still holds its chained value when byte i is undone:
            // a^b^c ^ a^b gives c, then a^b ^ a gives b.
            for (int i = buf.Length - 1; i > 0; i--)
                buf[i] ^= buf[i - 1];
            // 앞 12자(날짜) 제거
            return Calriren.EucKr.GetString(buf).Substring(12);
        }
// ── 패킷 빌드/파싱 ───────────────────────────────

        /// <summary>평문 → 암호화 → STX/ETX 패킷 바이트</summary>
        public static byte[] BuildPacket(string plainText)
        {
            // The '*' marks the payload as encrypted; TryParsePacket returns payloads without it
            // unchanged.
            var enc  = "*" + Encrypt(plainText);
            return Calriren.EucKr.GetBytes(STX + enc + ETX);
        }

        /// <summary>수신 부분버퍼에서 완전한 패킷 하나를 꺼냄. 없으면 false.</summary>
        public static bool TryParsePacket(byte[] buf, int len, out string plain, out int consumed)
        {
            plain    = string.Empty;
            consumed = 0;

            // 소비량은 실제 바이트 수로 계산 (버퍼 인덱스 ≠ 바이트 수)
            string raw    = Calriren.EucKr.GetString(buf, 0, len);
            int stxIdx    = raw.IndexOf(STX);
            // The ETX search starts at STX, so a stray ETX before the frame is ignored.
            int etxIdx    = raw.IndexOf(ETX, stxIdx >= 0 ? stxIdx : 0);
            // Without both markers the method returns false with an empty plain and consumed 0.
            if (stxIdx < 0 || etxIdx < 0) return false;

            string pkt    = raw.Substring(stxIdx + 1, etxIdx - stxIdx - 1);
            // consumed covers everything through ETX, so bytes before STX are discarded with the
            // frame: two junk bytes, STX, "*ABC", ETX give 8.
            consumed      = Calriren.EucKr.GetByteCount(raw.Substring(0, etxIdx + 1));

            plain = pkt.StartsWith('*') ? Decrypt(pkt[1..]) : pkt;
            return true;
        }
// ── 근태기(NaiPass) 유틸 ───────────────────────────────────
        // NaiPass 프로토콜 패킷 조립/파싱에 필요.

        // ── BCnvt ─────────────────────────────────
        public static string BCnvt(string st)
        {
            long[]  jj = new long[21], TT = new long[6];
            int[]   JJ = new int[51];
            var rnd = new Random();
            // TT[4] is the random offset itself; the other four add it to the current second, day,
            // hour and minute, and all five are appended to the output so WCnvt can subtract them.
            TT[4] = rnd.Next(0, 99);
            TT[1] = DateTime.Now.Second + TT[4];
            TT[2] = DateTime.Now.Day    + TT[4];
            TT[3] = DateTime.Now.Hour   + TT[4];
            TT[5] = DateTime.Now.Minute + TT[4];
            for (int j = 1; j <= 20; j++) jj[j] = 0;

            int m = 0;
            // Each char's UTF-16LE bytes fill slots from index 1: one slot when the high byte is
            // zero, otherwise high byte then low byte; unused slots up to 20 stay zero.
            for (int j = 0; j < st.Length; j++)
            {
                string str = st.Substring(j, 1);
                byte[] b = Encoding.Unicode.GetBytes(str);
                m++;
                if (b[1] == 0) { jj[m] = b[0]; }
                else { jj[m] = b[1]; m++; jj[m] = b[0]; }
            }
            m = 0;
            // Slot j gets TT[1..5] in rotation plus its own position; "A" (65) with TT[1]=30
            // becomes 65+30+1=96.
            for (int j = 1; j <= 20; j++)
            {
                m++;
                if (m > 5) m = 1;
                jj[j] = jj[j] + TT[m] + j;
            }
            m = 0;
            // Each value becomes a base-78 pair (quotient, remainder), so 96 gives 1 and 18; 20
            // slots yield 40 digits and the five keys add 10.
            for (int j = 1; j <= 20; j++)
            {
                m++; JJ[m] = (int)jj[j] / 78;
                m++; JJ[m] = (int)jj[j] % 78;
            }
            for (int j = 1; j <= 5; j++)
            {
                m++; JJ[m] = (int)TT[j] / 78;
                m++; JJ[m] = (int)TT[j] % 78;
            }
            var bytes = new byte[50];
            // Each digit is shifted up by 40, so 1 and 18 become bytes 41 and 58.
            for (int j = 1; j <= 50; j++) bytes[j - 1] = (byte)(JJ[j] + 40);
            return EucKr.GetString(bytes);
        }

        // ── WCnvt ─────────────────────────────────
        public static string WCnvt(string st)
        {
            long[]  mm = new long[21], HH = new long[6];
            int[]   MM = new int[51];
            int n, HT;
            string kk;

            // Input shorter than 50 EUC-KR bytes, or empty, yields the literal "Err".
            if (string.IsNullOrEmpty(st)) return "Err";
            byte[] sb = EucKr.GetBytes(st);
            if (sb.Length < 50) return "Err";
            for (int m = 1; m <= 50; m++) MM[m] = sb[m - 1] - 40;
            n = 0;
            // Rebuilds the 20 slot values from pairs 1–40 and the five keys from pairs 41–50, the
            // layout BCnvt writes.
            for (int m = 1; m <= 40; m += 2) { n++; mm[n] = MM[m] * 78 + MM[m + 1]; }
            n = 0;
            for (int m = 41; m <= 50; m += 2) { n++; HH[n] = MM[m] * 78 + MM[m + 1]; }
            n = 0; HT = 0;
            for (int m = 1; m <= 20; m++)
            {
                n++;
                if (n > 5) n = 1;
                // Removes the rotated key and position; HT ends as the last slot still positive,
                // so trailing zero padding is dropped.
                mm[m] = mm[m] - HH[n] - m;
                if (mm[m] > 0) HT = m;
            }
            kk = "";
            for (int m = 1; m <= HT; m++)
            {
                // The pair is built in the order BCnvt stored it (high slot first), and the loop
                // then skips the consumed next slot.
                if (mm[m] > 128) {
                    // 128 초과는 다음 값과 합쳐 2바이트 UTF-16 조합
                    var nbuf = new byte[] { (byte)(m + 1 < mm.Length ? mm[m + 1] : 0), (byte)mm[m] };
                    string w = Encoding.Unicode.GetString(nbuf);
                    kk += w; m++;
                } else {
                    var nbuf = new byte[] { (byte)mm[m] };
                    string w = EucKr.GetString(nbuf);
                    kk += w;
                }
            }
            return kk;
        }

        // ── Function CalrirenValChk ─────────────────────────
        /// <summary>숫자 유효성 판정: "N"=정상, "A"=비숫자, "B"=공백 포함.</summary>
        public static string CalrirenValChk(string txt)
        {
            string src = txt.Trim();
            // Empty or all-whitespace input returns "0".
            if (src.Length == 0) return "0";
            string tmp = "N";
            foreach (char ch in src)
            {
                if (ch >= '0' && ch <= '9') continue;
                if (ch == '.' || ch == '-') continue;
                // After Trim a space can only be interior; it sets "B", but a later non-numeric
                // character still returns "A".
                if (ch == ' ') { tmp = "B"; continue; }
                return "A";
            }
            return tmp;
        }

        // ── Function CalrirenVal ────────────────────────────
        public static decimal CalrirenVal(string txt)
        {
            string tmp = "";
            // Keeps digits, '.' and '-' and drops zeros until the first kept character: "00120"
            // becomes "120", "0.5" becomes ".5", which still parses.
            foreach (char ch in CalrirenNull(txt))
            {
                if ((ch >= '0' && ch <= '9') || ch == '.' || ch == '-')
                {
                    if (ch != '0' || tmp != "") tmp += ch;
                }
            }
            if (tmp == "") tmp = "0";
            // decimal.Parse throws FormatException when the kept characters do not form a number,
            // such as "1.2.3".
            return decimal.Parse(tmp, System.Globalization.CultureInfo.InvariantCulture);
        }

        // ── Function CalrirenHMax ────────────────────────────
        /// <summary>문자 단위로 잘라 누적 바이트 maxBytes 까지 반환.</summary>
        public static string CalrirenHMax(string src, int maxBytes)
        {
            if (string.IsNullOrEmpty(src) || maxBytes <= 0) return "";
            var sb = new System.Text.StringBuilder();
            int acc = 0;
            foreach (char ch in src)
            {
                // Each char is measured in EUC-KR: ASCII counts 1 byte, Hangul 2.
                int cb = Calriren.EucKr.GetByteCount(new[] { ch });
                // Stops at the first char that would exceed the budget rather than skipping it;
                // "가A" with maxBytes 2 gives "가".
                if (acc + cb > maxBytes) break;
                sb.Append(ch);
                acc += cb;
            }
            return sb.ToString();
        }

        // ── Function CalrirenCnvtMemo ────────────────────────
        /// <summary>개행 치환 + 작은따옴표 이스케이프.</summary>
        public static string CalrirenCnvtMemo(string src)
        {
            if (src == null) return "";
            // Only CRLF pairs become the four-character text \r\n; a lone LF or CR stays.
            return src.Replace("\r\n", "\\r\\n").Replace("'", "''");
        }

        // ── Function CalrirenStr ─────────────────────────────
        /// <summary>SQL 문자열 리터럴: NULL 이면 "NULL" 반환.</summary>
        public static string CalrirenStr(string s)
        {
            if (s == null) return "NULL";
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a'b becomes 'a\'b'.
            return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        // ── 응답 조립 ──────────────────────
        /// <summary>정상 응답 조립: CMD\x11RC\x11O\x11GU\x11MSG.</summary>
        public static string Ok(string cmd, string rc, string gu, string msg)
            => cmd + cx + rc + cx + "O" + cx + gu + cx + msg;

        /// <summary>오류 응답 조립: CMD\x11RC\x11E\x11GU\x11MSG.</summary>
        public static string Err(string cmd, string rc, string gu, string msg)
            => cmd + cx + rc + cx + "E" + cx + gu + cx + msg;

        // ── Function ToBase64 ───────────────────────────
        /// <summary>UTF-16LE 바이트를 Base64 로 인코딩.</summary>
        public static string ToBase64(string s)
            => Convert.ToBase64String(Encoding.Unicode.GetBytes(s));

        // ── Function FromBase64 ────────────────────────
        /// <summary>Base64 을 UTF-16LE 문자열로 디코딩.</summary>
        public static string FromBase64(string s)
            => Encoding.Unicode.GetString(Convert.FromBase64String(s));

        // ── Function CalrirenNull ────────────────────────────
        /// <summary>DBNull / null 을 빈 문자열로 치환.</summary>
        public static string CalrirenNull(object obj)
        {
            if (obj is null || Convert.IsDBNull(obj)) return "";
            return obj.ToString()!;
        }

        // ── Function Calriren_YMDhms ──────────────────────
        /// <summary>YYYYMMDDHHMMSS(14) → YYYY-MM-DD HH:MM:SS(19).</summary>
        public static string Calriren_YMDhms(string s)
        {
            // Blank or shorter input is returned unchanged (null as empty); characters after the
            // 14th are ignored.
            if (string.IsNullOrWhiteSpace(s) || s.Length < 14) return s ?? "";
            return s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
                   s.Substring(8,2) + ":" + s.Substring(10,2) + ":" + s.Substring(12,2);
        }

        // ── Function CalrirenInt ────────────────────────────
        /// <summary>null/"" → 0, 숫자 → int.</summary>
        public static int CalrirenInt(object obj)
        {
            if (obj is null || Convert.IsDBNull(obj)) return 0;
            var s = obj.ToString() ?? "";
            if (s == "") return 0;
            // Non-integer text such as "1.5" gives 0 instead of throwing.
            return int.TryParse(s, out int n) ? n : 0;
        }

        // ── Function CalrirenLng ────────────────────────────
        /// <summary>null/"" → 0, 숫자 → long.</summary>
        public static long CalrirenLng(object obj)
        {
            if (obj is null || Convert.IsDBNull(obj)) return 0;
            var s = obj.ToString() ?? "";
            if (s == "") return 0;
            return long.TryParse(s, out long n) ? n : 0;
        }

        // ── Function CalrirenDec ─────────────────────────────
        /// <summary>null/"" → 0, 숫자 → decimal.</summary>
        public static decimal CalrirenDec(object obj)
        {
            if (obj is null || Convert.IsDBNull(obj)) return 0m;
            var s = obj.ToString() ?? "";
            if (s == "") return 0m;
            // NumberStyles.Any with the invariant culture accepts group separators, so "1,234.5"
            // gives 1234.5.
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal dv) ? dv : 0m;
        }

        // ── Public Function CalrirenHan ─────────────────
        /// <summary>금액 숫자를 한글 금액 문자열로 변환.</summary>
        public static string CalrirenHan(decimal amount, string mode = "한글")
        {
            // Only "한문" selects hanja; any other mode gives hangul.
            bool han = mode == "한문";
            var ilgeum  = han ? "壹金"     : "일금";
            var wonjeong= han ? "元整"     : "원정";
            var ss      = han ? "壹貳參肆伍陸柒捌玖" : "일이삼사오육칠팔구";
            var sa      = han ? "拾佰仟"   : "십백천";
            var man     = han ? "萬億兆"   : "만억조";

            // The fraction is dropped toward zero; a negative amount gets ▲ followed by its
            // magnitude.
            long ll = (long)decimal.Truncate(amount);
            var sb = new System.Text.StringBuilder(ilgeum);
            if (ll < 0) { sb.Append('▲'); ll = -ll; }
            if (ll == 0) { sb.Append(han ? '零' : '영'); sb.Append(wonjeong); return sb.ToString(); }

            string str = ll.ToString();
            int slen = str.Length;
            bool yn = false;
            for (int i = 1; i <= slen; i++)
            {
                // a is the position inside a four-digit group (3 = thousands, 0 = ones) and b the
                // group counted from the right (1 = 만, 2 = 억, 3 = 조).
                int a = (slen - i) % 4;
                int b = (slen - i) / 4;
                char ch = str[i-1];
                if (ch == '0')
                {
                    // A zero at a group's end adds that group's unit only if a nonzero digit
                    // earlier in the group set yn, so 100000000 gives 일억 without an empty 만.
                    if (a == 0 && b != 0 && yn)
                        { yn = false; sb.Append(man[b - 1]); }
                }
                else
                {
                    yn = true;
                    // Digit 1 is written too: 10500 gives 일금일만오백원정, as '1' at a=0, b=1 adds 일만,
                    // '5' at a=2 adds 오백 and trailing zeros add nothing.
                    sb.Append(ss[ch - '1']);
                    if (a == 0)
                    {
                        yn = false;
                        if (b != 0) sb.Append(man[b - 1]);
                    }
                    else
                    {
                        sb.Append(sa[a - 1]);
                    }
                }
            }
            sb.Append(wonjeong);
            return sb.ToString();
        }
    }
}
