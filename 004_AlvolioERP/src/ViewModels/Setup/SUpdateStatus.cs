/*
 * Seven update states; Idle is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Setup;

public enum SUpdateStatus {
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    Ready,
    Error
}
