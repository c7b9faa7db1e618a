/*
 * Only New and Edit; New is zero, so defaults read as New.
 */
namespace Alvolio.ERP.ViewModels.Code;

public enum CustEditMode { New, Edit }
