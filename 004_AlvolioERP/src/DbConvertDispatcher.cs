/*
 * Picks the data-conversion window by database mode: DbConvertWindowMdb for Access MDB, otherwise
 * DbConvertWindow. The window can be given an owner, and it can be shown modally; a matching label
 * is also exposed.
 */
using System.Windows;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP;

/// <summary>
/// DB 모드(MySQL/Access MDB)에 따른 변환 윈도우 분기.
/// 설치 상태는 창 내부에서 실시간 판정하므로 여기서는 모드만 분기.
/// </summary>
public static class DbConvertDispatcher
{
    public static Window Create(Window? owner = null)
    {
        Window w = CalrirenDB.IsMdb
            ? new Alvolio.ERP.Views.Dialogs.DbConvertWindowMdb()
            : new Alvolio.ERP.Views.Dialogs.DbConvertWindow();
        if (owner != null) w.Owner = owner;
        return w;
    }

    /// <summary>
    /// Blocks until the new window closes and returns its dialog result.
    /// </summary>
    public static bool? Show(Window? owner = null) => Create(owner).ShowDialog();

    public static string DbLabel => CalrirenDB.IsMdb ? "Access MDB" : "MySQL";
}
