/*
 * Edit modes None, New and Edit; None is the zero default.
 */
namespace Alvolio.ERP.ViewModels.Code;

public enum GubuEditMode { None, New, Edit }
