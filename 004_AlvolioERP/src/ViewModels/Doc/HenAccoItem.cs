/*
 * Immutable customer entry whose Code and Id are joined with a dash for display and lookup.
 */
namespace Alvolio.ERP.ViewModels.Doc
{
    public class HenAccoItem
    {
        public string Code { get; init; } = "";
        public string Id { get; init; } = "";
        public string Jname { get; init; } = "";
        public string Aname { get; init; } = "";
        public string Gubu { get; init; } = "";  // "1" = 거래처

        public string Display => $"{Code}-{Id}  {Jname}";
        /// <summary>
        /// Uses the same dash format that HenItem splits back into Code and Id.
        /// </summary>
        public string CodeId => Code + "-" + Id;
    }
}
