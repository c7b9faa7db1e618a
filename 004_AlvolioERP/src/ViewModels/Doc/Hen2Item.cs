/*
 * Holds one row of a document list; the generated properties notify the screen on change, and
 * read-only properties derive the mark and the code and id parts from the stored fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class Hen2Item : ObservableObject
{
  public string Gu1Mark => Gu1=="0" ? "*" : "";
  /// <summary>
  /// Only kind "9" is editable, which is also the default for new rows.
  /// </summary>
  public bool IsEditable => Gu == "9";
  /// <summary>
  /// Pads or cuts to exactly three characters: "AB-12" gives "AB ", "ABCD-1" gives "ABC".
  /// </summary>
  public string Code => (CodeId.Split('-')[0].Trim() + "   ")[..3];
  /// <summary>
  /// Takes the text between the first and second dash: "AB-12-3" gives "12", and no dash gives "".
  /// </summary>
  public string Id   { get { var a = CodeId.Split('-'); return a.Length > 1 ? a[1].Trim() : ""; } }
  [ObservableProperty] private int    _no2;
  [ObservableProperty] private string _gu   = "9";
  [ObservableProperty] private string _codeId  = "";
  [ObservableProperty] private string _jname   = "";
  [ObservableProperty] private string _kname   = "";
  [ObservableProperty] private decimal _ig;
  [ObservableProperty] private decimal _tg;
  [ObservableProperty] private string _gu1  = "0";
  [ObservableProperty] private long   _guCode;
  [ObservableProperty] private string _gcode  = "";
}
