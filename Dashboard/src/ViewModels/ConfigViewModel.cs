using System;
using System.ComponentModel;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Config;
using Dashboard.Services;
using Dashboard.Services.RigView;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;
using TaldaLor.RigLink;

namespace Dashboard.ViewModels
{
    /// <summary>
    /// Config-Fenster: die zehn Reiter plus Lesen/Schreiben der Rig-Konfiguration (250er-Frame,
    /// CBOR-Map) und der Konfig-Dateien (.jalnera, JSON). Alle Reiter laufen durch dieselben
    /// *Cbor-Codecs, egal ob die Map vom Controller, aus einer Datei oder einem Werks-Preset kommt.
    /// </summary>
    public partial class ConfigViewModel : ViewModelBase, IDisposable
    {
        private const int K_schema = 8;
        private const int SchemaVersion = 8;

        private readonly IRigLink? _link;
        // Letzte Map vom Controller: Transmit schreibt die Reiter darueber, damit Keys, die kein
        // Reiter kennt (Seriennummer, Auth-Level, ...), unveraendert bleiben.
        private CBORObject? _received;
        // Waehrend eine Map in die Reiter geladen wird, loest ein Rig-Typ-Wechsel keine
        // Werks-Preset-Frage aus.
        private bool _loading;

        public RigTabViewModel Rig { get; } = new();
        public ActuatorTabViewModel Actuators { get; } = new();
        public CollisionTabViewModel Collision { get; } = new();
        public DynamicsTabViewModel Dynamics { get; } = new();
        public SetupTabViewModel Setup { get; } = new();
        public NetworkTabViewModel Network { get; } = new();
        public WledTabViewModel Wled { get; } = new();
        public FirmwareTabViewModel Firmware { get; }
        public TestTabViewModel Test { get; }
        public SourceTabViewModel Source { get; } = new();
        public DebugTabViewModel Debug { get; } = new();

        /// <summary>Der Nutzer hat einen Rig-Typ mit Werks-Preset gewaehlt; das Fenster fragt nach.</summary>
        public event Action<RigType>? FactoryPresetRequested;

        /// <summary>Seit dem Oeffnen kam eine Konfiguration vom Controller.</summary>
        [ObservableProperty] private bool _hasReceivedConfig;

        public ConfigViewModel() : this(null) { }

        public ConfigViewModel(IRigLink? link)
        {
            _link = link;
            Firmware = new FirmwareTabViewModel(link);
            Test = new TestTabViewModel(link);
            Rig.Actuators = Actuators;
            Rig.Collision = Collision;
            Network.Link = link;
            Setup.Link = link;
            Rig.RigDesignerFlag = SettingsStore.Load().RigDesignerEnabled;
            ApplyRigType();
            ApplyFirmwareFlags();

            Rig.PropertyChanged += OnRigPropertyChanged;
            Setup.PropertyChanged += OnSetupPropertyChanged;
            Firmware.PropertyChanged += OnFirmwarePropertyChanged;
            if (_link is not null)
            {
                _link.RigConfigReceived += OnRigConfig;
                _link.StateChanged += OnState;
                Test.RigStatus = RigPositionText;
            }
        }

        public bool IsControllerConnected => _link is not null && _link.State.Connection == ConnectionState.Connected;

        /// <summary>Der Controller nimmt eine neue Konfiguration nur im Pre-Start-Menue an.</summary>
        public bool IsRigInSafePosition => IsControllerConnected && _link!.State.Phase == RigPhase.PreStart;

        public string RigPositionText
        {
            get
            {
                if (!IsControllerConnected) return "not connected";
                return _link!.State.Phase switch
                {
                    RigPhase.Preparing => "preparing",
                    RigPhase.MovingToPark => "moving to park position",
                    RigPhase.AtPark => "parked",
                    RigPhase.Standby => "standby",
                    RigPhase.Online => "online",
                    RigPhase.ForceOffline => "forced offline",
                    RigPhase.KillswitchActive => "emergency stop",
                    RigPhase.PressForStart => "Pre-Start",
                    _ => "unknown",
                };
            }
        }

        /// <summary>Fordert die Konfiguration beim Controller an; die Antwort kommt ueber RigConfigReceived.</summary>
        [RelayCommand]
        private void Reload()
        {
            if (_link is null)
            {
                DebugLog.Instance.Write("[config] reload: kein Link");
                return;
            }
            bool ok = _link.Send(JALNERAProtocol.req_RigData);
            DebugLog.Instance.Write($"[config] reload: rig data angefordert -> {(ok ? "ok" : "senden fehlgeschlagen")}");
        }

        /// <summary>Schreibt alle Reiter als 250er-Frame an den Controller.</summary>
        public void Transmit()
        {
            if (_link is null)
            {
                DebugLog.Instance.Write("[config] transmit: kein Link");
                return;
            }
            var obj = _received is null ? CBORObject.NewMap() : CBORObject.DecodeFromBytes(_received.EncodeToBytes());
            WriteAll(obj);
            bool ok = _link.Send(ConfigCbor.Encode(obj));
            DebugLog.Instance.Write($"[config] transmit: {obj.Count} keys -> {(ok ? "gesendet" : "senden fehlgeschlagen")}");
        }

        /// <summary>Laedt eine Konfig-Datei in die Reiter (kein Senden).</summary>
        public void LoadDiskFile(string path)
        {
            try
            {
                ReadAll(WebConfigCbor.ToCbor(WebConfigManager.Load(path)));
                DebugLog.Instance.Write("[config] geladen: " + path);
            }
            catch (Exception ex)
            {
                DebugLog.Instance.Write("[config] laden fehlgeschlagen: " + path + " — " + ex.Message);
            }
        }

        /// <summary>Speichert die Reiter als Konfig-Datei.</summary>
        public void SaveDiskFile(string path)
        {
            try
            {
                var obj = CBORObject.NewMap();
                WriteAll(obj);
                WebConfigManager.Save(path, WebConfigCbor.FromCbor(obj));
                DebugLog.Instance.Write("[config] gespeichert: " + path);
            }
            catch (Exception ex)
            {
                DebugLog.Instance.Write("[config] speichern fehlgeschlagen: " + path + " — " + ex.Message);
            }
        }

        /// <summary>Laedt das Werks-Preset des Rig-Typs (cfg/&lt;name&gt;.jalnera neben der App).</summary>
        public void LoadFactory(RigType rig)
        {
            var path = FactoryPresets.PathFor(rig);
            if (path is null || !File.Exists(path))
            {
                DebugLog.Instance.Write($"[config] kein Werks-Preset fuer {rig}" + (path is null ? "" : ": " + path));
                return;
            }
            LoadDiskFile(path);
        }

        // Map -> Reiter, in der Reihenfolge des Preset-Migrators; die Geometrie der Stewart-Rigs
        // wird nur fuer Maps ohne Schema-Key aus L1..L4 erzeugt.
        private void ReadAll(CBORObject obj)
        {
            _loading = true;
            try
            {
                RigConfigCbor.Read(obj, Rig);
                ActuatorCbor.Read(obj, Actuators);
                LegacyRigKinematics.Apply(obj, Rig, Actuators);
                CollisionCbor.Read(obj, Collision, Actuators);
                DynamicsCbor.Read(obj, Dynamics);
                SetupCbor.Read(obj, Setup);
                NetworkCbor.Read(obj, Network);
                WledCbor.Read(obj, Wled);
            }
            finally
            {
                _loading = false;
            }
            ApplyRigType();
            ApplyFirmwareFlags();
            // Ein offener 3D-View zeigt die neu geladene Geometrie (ohne offenen View no-op).
            RigViewLauncher.Refresh(Rig, Actuators.Actuators);
        }

        // Reiter -> Map. Die Reiter halten die Geometrie im Schema-v8-Format, daher der Schema-Key.
        private void WriteAll(CBORObject obj)
        {
            obj.Set(K_schema, SchemaVersion);
            RigConfigCbor.Write(obj, Rig);
            ActuatorCbor.Write(obj, Actuators);
            CollisionCbor.Write(obj, Collision, Actuators);
            DynamicsCbor.Write(obj, Dynamics);
            SetupCbor.Write(obj, Setup);
            NetworkCbor.Write(obj, Network);
            WledCbor.Write(obj, Wled);
        }

        // Der Link meldet auf seinem Lese-Thread.
        private void OnRigConfig(byte[] raw) => Dispatcher.UIThread.Post(() =>
        {
            var map = ConfigCbor.Decode(raw);
            if (map is null)
            {
                DebugLog.Instance.Write($"[config] rig data nicht lesbar ({raw.Length} B)");
                return;
            }
            _received = map;
            ReadAll(map);
            HasReceivedConfig = true;
            DebugLog.Instance.Write($"[config] rig data empfangen: {map.Count} keys");
        });

        private void OnState(RigState s) => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(IsControllerConnected));
            OnPropertyChanged(nameof(IsRigInSafePosition));
            OnPropertyChanged(nameof(RigPositionText));
            Test.RigStatus = RigPositionText;
        });

        private void OnRigPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RigTabViewModel.SelectedRigType)) return;
            ApplyRigType();
            if (_loading) return;
            var type = Rig.SelectedRigType.Value;
            var path = FactoryPresets.PathFor(type);
            if (path is not null && File.Exists(path)) FactoryPresetRequested?.Invoke(type);
        }

        // Der globale checkSensors-Schalter im Setup blendet die Aktuator-Checks ein oder aus.
        private void OnSetupPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SetupTabViewModel.ActuatorCheck))
                Actuators.GlobalActuatorCheck = Setup.ActuatorCheck;
        }

        private void OnFirmwarePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(FirmwareTabViewModel.IsLegacy) or nameof(FirmwareTabViewModel.FwVersion))
                ApplyFirmwareFlags();
        }

        private void ApplyRigType()
        {
            var type = Rig.SelectedRigType.Value;
            Actuators.IsSfxOrPtRig = RigUiRules.IsSfxOrPt(type);
            Actuators.LegBaseType = RigUiRules.IsRotating(type) ? ActuatorType.Rotating : ActuatorType.Linear;
        }

        // Firmware < 5: Legacy-Controller (eingeschraenkte Felder); Kollisionsschutz erst ab 5.40,
        // und nicht mit BASIC-Freischaltung (Auth-Level 1 aus dem Readout).
        private void ApplyFirmwareFlags()
        {
            bool legacy = Firmware.IsLegacy;
            Actuators.IsLegacy = legacy;
            Dynamics.IsLegacy = legacy;
            Setup.IsLegacy = legacy;
            Network.IsLegacy = legacy;
            Wled.IsLegacy = legacy;
            Rig.CollisionLegacy = FirmwareBelow(Firmware.FwVersion, 5, 40);
            Rig.CollisionLocked = HasReceivedConfig && Network.AuthLevel == 1;
        }

        // "major_minor" wie vom Controller gemeldet; eine unbekannte Version gilt nicht als alt.
        private static bool FirmwareBelow(string? version, int major, int minor)
        {
            var parts = (version ?? "").Split('_');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var ma) || !int.TryParse(parts[1], out var mi)) return false;
            return ma < major || (ma == major && mi < minor);
        }

        partial void OnHasReceivedConfigChanged(bool value) => ApplyFirmwareFlags();

        public void Dispose()
        {
            if (_link is not null)
            {
                _link.RigConfigReceived -= OnRigConfig;
                _link.StateChanged -= OnState;
            }
            Rig.PropertyChanged -= OnRigPropertyChanged;
            Setup.PropertyChanged -= OnSetupPropertyChanged;
            Firmware.PropertyChanged -= OnFirmwarePropertyChanged;
            Test.Stop();
            Firmware.Detach();
            Debug.Dispose();
        }
    }
}
