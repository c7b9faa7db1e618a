/*
 * Six mall identifiers; Cafe24 is zero, so it is the default value.
 */
namespace Alvolio.ERP.Services.Parsers;

/// <summary>
/// 쇼핑몰 식별자.
/// </summary>
public enum ShoppingMall {
    Cafe24,
    Coupang,
    Naver,
    Eleven,
    AuctionGmarketNew,   // 옥션/G마켓 신양식
    AuctionGmarketShip   // 옥션/G마켓 배송리스트 서식
}
