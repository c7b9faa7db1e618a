/*
 * Implementers receive a shortcut code as a string and return nothing.
 */
using System.Windows;

namespace Alvolio.ERP.Views.Shell;

/// <summary>
/// 바로가기 코드 처리 진입점.
/// </summary>
public interface IShortcutHandler {
    void HandleShortcut(string code);
}
