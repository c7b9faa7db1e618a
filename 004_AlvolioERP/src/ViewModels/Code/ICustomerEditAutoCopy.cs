/*
 * Four nullable string properties that implementers must let callers read and write.
 */
namespace Alvolio.ERP.ViewModels.Code;

public interface ICustomerEditAutoCopy {
    string? Name { get; set; }
    string? Bname { get; set; }
    string? Juso { get; set; }
    string? Bjuso { get; set; }
}
