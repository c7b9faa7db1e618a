/*
 * Declares two positional records, each pairing an identifier with a name.
 */
namespace Alvolio.ERP.ViewModels.Report;

public record AccoItem(int Code, string Name);
public record JeakItem(string Id, string Jname);
