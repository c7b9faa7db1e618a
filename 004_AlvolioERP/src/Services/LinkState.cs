/*
 * Three connection states; Disconnected is zero and is the default value.
 */
using Alvolio.License.Client;

namespace Alvolio.ERP.Services;

/// <summary>
/// 연결 상태 (3단계).
/// </summary>
public enum LinkState {
    Disconnected,
    Connecting,
    Connected
}
