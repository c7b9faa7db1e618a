namespace Alvolio.ERP.ViewModels.Doc;
