/*
 * Backs a hardware setup panel with two kinds of state: observable controller fields, and app
 * settings loaded from SettingsStore when the view model is built and written back by each
 * app-setting setter. Derived properties (EncoderDirSwitch, the Show flags, WorkHoursText) follow
 * their source fields through NotifyPropertyChangedFor or the WorkSeconds change hook. The COM
 * port list is filled at construction and can be refreshed later by merging system port names with
 * the saved port. SendCommand hands a frame to an optional link and logs the outcome.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Collections.ObjectModel;
using Dashboard.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dashboard.ViewModels.Config;

/// <summary>
/// Hardware Setup (MCB-/EtherCAT-Settings).
/// </summary>
public partial class SetupTabViewModel : ObservableObject
{
    [ObservableProperty] private int _emergencyMode;
    [ObservableProperty] private int _emergencyNcCo;
    [ObservableProperty] private int _extra01;
    [ObservableProperty] private int _extra02;
    [ObservableProperty] private int _onlineButtonType;
    [ObservableProperty] private decimal _brakeDelay;
    /// <summary>
    /// Changing EncoderDirection also raises a change for EncoderDirSwitch, so a bound switch stays
    /// in step with the integer.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EncoderDirSwitch))]
    private int _encoderDirection;
    [ObservableProperty] private bool _rgbLcd;
    [ObservableProperty] private decimal _startOnlinePos;
    [ObservableProperty] private decimal _morphingSpeed;
    [ObservableProperty] private bool _adaptPulsing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWorkhours))]
    private bool _workhourEnabled;
    [ObservableProperty] private long _workSeconds;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTimeout))]
    private bool _timeoutEnabled;
    [ObservableProperty] private decimal _motorTimeout;
    [ObservableProperty] private bool _actuatorCheck;
    [ObservableProperty] private bool _useEtherCat;
    [ObservableProperty] private bool _simpleShutdown;
    [ObservableProperty] private bool _isLegacy;

    public string[] OnlineButtonOptions { get; } =
        {"Latching NC", "Momentary NC", "Latching NO", "Momentary NO"};
    public string[] EmergencyModeOptions { get; } =
        {"hold power", "power off", "keep online"};
    public string[] EmergencyNcCoOptions { get; } = {"NO", "NC"};
    public string[] Extra01Options { get; } =
        {"no function", "brake_nc", "brake_no", "time 1ms"};
    public string[] Extra02Options { get; } =
        {"no function", "S-ON Indicator", "PWM-Wind_Ch8", "Home-Switch"};

    /// <summary>App-Einstellungen (Comport, Autoconnect, Startverhalten).</summary>
    private readonly DashboardSettings _app = SettingsStore.Load();

    public ObservableCollection<string> ComPorts { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMasterGainMax))]
    private bool _masterGainEnabled = true;
    [ObservableProperty] private decimal _masterGainMax = 100;

    /// <summary>
    /// ComPort reads _app, which is initialized before the constructor body runs, so the saved port
    /// is available to RefreshComPorts here.
    /// </summary>
    public SetupTabViewModel() => RefreshComPorts();

    /// <summary>
    /// Encoder-Richtung als Schalter: True = Wert 1, False = Wert 0.
    /// </summary>
    public bool EncoderDirSwitch
    {
        // Any nonzero value reads as true, but the setter writes only 0 or 1. For example, a
        // stored 2 becomes 1 after the switch is turned off and on again.
        get => EncoderDirection != 0;
        set => EncoderDirection = value ? 1 : 0;
    }

    public bool ShowMasterGainMax => MasterGainEnabled;
    public bool ShowWorkhours => WorkhourEnabled;
    public bool ShowTimeout => TimeoutEnabled;

    /// <summary>HH:MM:SS aus Sekunden.</summary>
    public string WorkHoursText
    {
        // Example: 3725 seconds gives 3725/3600 = 1 hour, 125/60 = 2 minutes and 5 seconds, shown
        // as "01:02:05 [hh:mm:ss]". With 100 or more hours, the hours field grows past two digits.
        get { var s = WorkSeconds; return $"{s / 3600:00}:{s % 3600 / 60:00}:{s % 60:00} [hh:mm:ss]"; }
    }

    /// <summary>COM-Liste neu einlesen.</summary>
    public void RefreshComPorts()
    {
        var ports = new List<string>(SerialPort.GetPortNames());
        var saved = ComPort;
        // The saved port is kept in the list even when it is not currently present, so the stored
        // selection still has a matching entry.
        if (!string.IsNullOrWhiteSpace(saved) && !ports.Contains(saved)) ports.Add(saved);
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        // The collection is updated in place rather than cleared, so entries that are still valid
        // stay where they are.
        for (int i = ComPorts.Count - 1; i >= 0; i--)
            if (!ports.Contains(ComPorts[i])) ComPorts.RemoveAt(i);
        foreach (var p in ports)
            if (!ComPorts.Contains(p)) ComPorts.Add(p);
    }

    public string ComPort
    {
        get => _app.ComPort;
        set
        {
            // Blank values are dropped without saving or notifying, so the previously saved port
            // stays in _app.
            if (string.IsNullOrWhiteSpace(value)) return;   // leere Auswahl nicht speichern
            _app.ComPort = value; SaveApp(); OnPropertyChanged();
        }
    }
    public bool Autoconnect
    {
        get => _app.Autoconnect;
        set { _app.Autoconnect = value; SaveApp(); OnPropertyChanged(); }
    }
    public bool UseGaltevex
    {
        get => _app.UseGaltevex;
        set { _app.UseGaltevex = value; SaveApp(); OnPropertyChanged(); }
    }
    public bool UseHighPrecTimer
    {
        get => _app.UseHighPrecTimer;
        set { _app.UseHighPrecTimer = value; SaveApp(); OnPropertyChanged(); }
    }
    public bool StartToTray
    {
        get => _app.StartToTray;
        set { _app.StartToTray = value; SaveApp(); OnPropertyChanged(); }
    }

    /// <summary>
    /// Frische Kopie persistieren und NUR die Felder dieses Panels
    /// übernehmen — andere Panels können inzwischen Änderungen an anderen
    /// Feldern derselben Datei geschrieben haben, ein Primär-Objekt würde
    /// sie sonst wieder überschreiben.
    /// </summary>
    private void SaveApp()
    {
        var fresh = SettingsStore.Load();
        fresh.ComPort = _app.ComPort;
        fresh.Autoconnect = _app.Autoconnect;
        fresh.UseGaltevex = _app.UseGaltevex;
        fresh.UseHighPrecTimer = _app.UseHighPrecTimer;
        fresh.StartToTray = _app.StartToTray;
        SettingsStore.Save(fresh);
    }

    /// <summary>MCB-Link + Test-Sendung.</summary>
    public TaldaLor.RigLink.IRigLink? Link { get; set; }

    public void SendCommand(byte[] frame, string name)
    {
        // A missing Link and a Send that returns false both give ok = false, so the log cannot
        // tell them apart.
        var ok = Link?.Send(frame) ?? false;
        DebugLog.Instance.Write($"[config] setup action '{name}' -> {(ok ? "ok" : "kein Link")}");
    }

    partial void OnWorkSecondsChanged(long value)
    {
        // WorkHoursText is computed, so it needs its own change notification whenever WorkSeconds
        // changes.
        OnPropertyChanged(nameof(WorkHoursText));
    }
}
