/*
 * Five zoom modes; Original is zero and is the default value.
 */
namespace Alvolio.ERP.Models;

public enum ZoomMode {
    Original,    // 원본 크기
    FitWidth,    // 너비 맞춤
    FitHeight,   // 높이 맞춤
    Zoom,        // Zoom%
    FitAll       // 전체 보기
}
