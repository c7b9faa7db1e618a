/*
 * Four sort keys; Code is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Report;

public enum JjgSort { Code, Gubun, Name, Location }
