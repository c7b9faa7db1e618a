/*
 * Lets view models record unsaved edits: subclasses call MarkDirty at each change, which sets
 * IsDirty unless Loading is true, and every IsDirty change is passed on to the overridable
 * OnIsDirtySet hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Services;

/// <summary>
/// Any VM that supports dirty tracking.
/// </summary>
public abstract partial class DirtyTrackingViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isDirty;

    /// <summary>When true, MarkDirty() is suppressed.</summary>
    protected bool Loading { get; set; }

    /// <summary>Setter-side mutation tracking. Subclass calls MarkDirty() at every property mutation site.</summary>
    protected void MarkDirty()
    {
        if (Loading) return;
        IsDirty = true;
    }

    /// <summary>Called whenever IsDirty changes.</summary>
    protected virtual void OnIsDirtySet(bool value) { }

    partial void OnIsDirtyChanged(bool value) => OnIsDirtySet(value);
}
