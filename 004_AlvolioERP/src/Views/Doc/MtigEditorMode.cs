/*
 * Four editor modes; Add is zero and is the default value.
 */
namespace Alvolio.ERP.Views.Doc;

public enum MtigEditorMode { Add, Edit, AddFromOrder, AddPaymentFromOrder }
