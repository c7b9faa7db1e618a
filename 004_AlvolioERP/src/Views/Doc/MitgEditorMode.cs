/*
 * Only Add and Edit; Add is zero and the default value.
 */
namespace Alvolio.ERP.Views.Doc;

public enum MitgEditorMode { Add, Edit }
