/*
 * Holds one shared set of session values. The toolkit's source generator turns each underscored
 * field into a public property that raises change notification when set, so bound screens refresh,
 * and the class is partial so the generated members can join it.
 */
using System.Collections.Generic;
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Services;

/// <summary>
/// Application state. Holds logged-in user info and session-wide settings.
/// </summary>
public partial class AppState : ObservableObject
{
    [ObservableProperty] private string _userId      = "";
    [ObservableProperty] private string _userCode    = "";
    [ObservableProperty] private string _userName    = "";
    [ObservableProperty] private string _companyNo   = "";
    [ObservableProperty] private string _companyName = "";
    [ObservableProperty] private string _storageNo   = "";
    [ObservableProperty] private string _storageName = "";
    [ObservableProperty] private string _authFlag    = "*";

    [ObservableProperty] private int    _mallCode          = 0;
    /// <summary>
    /// Permission flags start permissive for products and customers, while stock editing and both
    /// master flags start false until the session sets them.
    /// </summary>
    [ObservableProperty] private bool   _canEditProduct    = true;
    [ObservableProperty] private bool   _canDeleteProduct  = true;
    [ObservableProperty] private string _passGu            = "";

    [ObservableProperty] private bool _canEditCustomer        = true;
    [ObservableProperty] private bool _canDeleteCustomer      = true;
    [ObservableProperty] private bool _canChangeCustomerCode  = true;
    [ObservableProperty] private bool _canEditStock           = false;
    [ObservableProperty] private bool _isMaster               = false;
    [ObservableProperty] private bool _isCalrirenMaster            = false;

    public const string ProgramPrefix = "W";

    /// <summary>
    /// RBAC permissions set, compared case-insensitively.
    /// </summary>
    public HashSet<string> Permissions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Generated setters skip notification when the new value equals the current one.
    /// </summary>
    [ObservableProperty] private string   _permMode       = "none";
    [ObservableProperty] private int      _lockDays        = 0;
    [ObservableProperty] private DateTime _lockBaseDate    =  new DateTime(1800, 1, 1);
    [ObservableProperty] private int      _rbacUserId      = 0;
    [ObservableProperty] private bool     _isLicenseReadOnly = false;
}
