/*
 * Server packet framing: head␑proc␑gu␑oscom␎ followed by the body and ␎ when there is one.
 */
namespace Alvolio.ERP.Services;

public static class MsgProto
{
    /// <summary>코드 관리 처리 코드.</summary>
    public const string M_PROC = "310";

    public static string Rpk(string head, string proc, string gu, string oscom, string body)
        => head + '\u0011' + proc + '\u0011' + gu + '\u0011' + oscom + "\u000E" + (body == "" ? "" : body + "\u000E");
}
