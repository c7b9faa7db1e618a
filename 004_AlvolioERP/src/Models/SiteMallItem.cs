/*
 * Supplies the fixed marketplace choices for the selection filter, with code 0 first as the
 * catch-all entry; All builds a new collection on each call.
 */
using System.Collections.ObjectModel;

namespace Alvolio.ERP.Models;

public class SiteMallItem
{
	public string Name { get; set; } = "";
	public int    Code { get; set; }

	/// <summary>
	/// Returning Name lets list controls without a template show the marketplace name.
	/// </summary>
	public override string ToString() => Name;

	public static ObservableCollection<SiteMallItem> All() =>
	[
		new() { Code = 0,  Name = ">전체<" },
		new() { Code = 30, Name = "전화주문" },
		new() { Code = 31, Name = "CAFE24" },
		new() { Code = 32, Name = "쿠팡" },
		new() { Code = 33, Name = "네이버 스마트스토어" },
		new() { Code = 34, Name = "11번가" },
		new() { Code = 35, Name = "옥션·지마켓" },
		new() { Code = 39, Name = "인터넷" },
	];
}
