using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Localization;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>The License page model: a customer key is entered and verified by the server; the page shows the resulting
/// tier, features and remaining demo time.</summary>
public partial class LicenseViewModel : ViewModelBase
{
    private readonly LicenseClient _client;

    [ObservableProperty] private string _tier = "FREE";
    [ObservableProperty] private bool _isPro;
    [ObservableProperty] private int _demoSecondsLeft;
    [ObservableProperty] private string _statusLine = "";
    [ObservableProperty] private string _featuresLine = "—";
    [ObservableProperty] private string _keyInput = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _busy;

    public LicenseViewModel(LicenseClient client) => _client = client;

    /// <summary>This machine's fingerprint, shown for support.</summary>
    public string MachineId => _client.MachineFingerprintHex;

    /// <summary>Re-renders the license columns from the client's current state (after any key entry or refresh).</summary>
    public void Poll()
    {
        Models.LicenseStatus s;
        // If the client can't report status, the values shown last stay on screen.
        try { s = _client.Status(); } catch { return; }
        Tier = s.Tier;
        IsPro = s.IsPro;
        DemoSecondsLeft = s.DemoSecondsLeft;
        FeaturesLine = s.Feat.Count > 0 ? string.Join(", ", s.Feat) : "—";
        StatusLine = BuildStatusLine(s);
    }

    private static string BuildStatusLine(Models.LicenseStatus s)
    {
        if (s.IsLicensed)
            return string.Format(Localizer.Instance["License_ActiveFmt"], s.Tier);
        // Splits the remaining demo time into minutes and zero-padded seconds, so 125 s shows as
        // "2:05".
        int m = s.DemoSecondsLeft / 60, sec = s.DemoSecondsLeft % 60;
        return string.Format(Localizer.Instance["License_DemoFmt"], $"{m}:{sec:00}");
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ActivateAsync()
    {
        // any non-empty string is accepted; the server decides
        string raw = (KeyInput ?? string.Empty).Trim();
        // After Trim, a whitespace-only entry counts as empty and never reaches the server.
        if (raw.Length == 0) { Message = Localizer.Instance["License_NeedKey"]; return; }
        Busy = true;
        Message = Localizer.Instance["License_Activating"];
        var r = await _client.ActivateWithKeyAsync(raw);
        Busy = false;
        // Checked in this order, so Ok takes priority over Review, Expired and Revoked. The
        // failure text falls back from Error to Message, then to "?".
        Message = r.Ok ? Localizer.Instance["License_ActivatedOk"]
            : r.Review ? Localizer.Instance["License_Review"]
            : r.Expired ? Localizer.Instance["License_Expired"]
            : r.Revoked ? Localizer.Instance["License_Revoked"]
            : string.Format(Localizer.Instance["License_Failed"], r.Error ?? r.Message ?? "?");
        // The key is cleared only on success, so a rejected key stays in the box to be corrected.
        if (r.Ok) KeyInput = string.Empty;
        // Re-reads the status so the tier, features and demo time reflect the activation result.
        Poll();
    }

    [RelayCommand]
    private void SignOut()
    {
        _client.SignOut();
        Message = Localizer.Instance["License_SignedOut"];
        // Re-reads the status so the page shows whatever state the client reports after signing
        // out.
        Poll();
    }
}
