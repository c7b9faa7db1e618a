using System.Text.Json.Serialization;

namespace Alvolio.House.Cad.Drawing;

/// <summary>도면 레이어(시각 구분용). UI에서 색만 다르게 보여도 됨.</summary>
public enum Layer { Struct, Ground, Center, Dim, Vent }
