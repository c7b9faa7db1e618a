/*
 * Editor modes Add, Edit and Copy; Add is the zero default.
 */
namespace Alvolio.ERP.Views.Doc;

public enum JumuEditorMode { Add, Edit, Copy }
