/*
 * Defines two row shapes for report data: BsDetailRow is an immutable positional record that
 * compares by value, while BsuDetailRow is a mutable class whose properties are set after
 * construction.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Models;
using System.Windows;
using Alvolio.ERP.Services;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace Alvolio.ERP.ViewModels.Report;

public record BsDetailRow(string Code, string Name1, decimal DgAmt, decimal JgAmt);

public class BsuDetailRow
{
   public string Mday { get; set; } = "";

   public decimal Su { get; set; }

   public decimal Tg { get; set; }

   public decimal Gem { get; set; }

   /// <summary>
   /// Text properties start as empty strings, so a new row holds no null text until null is
   /// assigned.
   /// </summary>
   public string GereName { get; set; } = "";
   public string Kug      { get; set; } = "";
   public string Unit     { get; set; } = "";
   public string Pbg      { get; set; } = "";
}
