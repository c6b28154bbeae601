/*
 * Builds one editable waveform row for each user-visible raw force and keeps the saved settings
 * and the motion core in step with those rows. Each row is seeded from the saved settings, or from
 * defaults when the force has no saved entry. Any row edit calls back into OnRowChanged, which
 * saves the settings and, while the generator is active, pushes a JSON config to the core.
 * Toggling IsActive switches the core between the generator and automatic source selection. The
 * _loading flag holds back saving during bulk updates.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>
/// Persistent waveform generator: per-force wave/amplitude/period/phase row.
/// While active, the parameters are pushed to the core and the generator is
/// selected as the motion source.
/// </summary>
public partial class GeneratorViewModel : ViewModelBase
{
    private readonly MotionCoreClient _core;
    private readonly GeneratorSettings _settings;
    private readonly Action _save;
    /// <summary>
    /// Set while rows or OnGround are filled in bulk, so that their change callbacks neither save
    /// nor push once per property.
    /// </summary>
    private bool _loading;

    public ObservableCollection<GenRow> Rows { get; } = new();

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _onGround;
    [ObservableProperty] private string _statusText = Localizer.Instance["Gen_StatusInactive"];
    public ObservableCollection<string> Waves { get; } = new();

    public GeneratorViewModel(MotionCoreClient core, Metadata metadata, GeneratorSettings settings, Action save)
    {
        _core = core;
        _settings = settings;
        _save = save;
        Waves.Add(Localizer.Instance["Gen_WaveSine"]);
        Waves.Add(Localizer.Instance["Gen_WaveTriangle"]);
        Waves.Add(Localizer.Instance["Gen_WaveSaw"]);
        Waves.Add(Localizer.Instance["Gen_WaveSquare"]);

        // OnGround is set inside the loading window because Persist would otherwise replace
        // _settings.Forces with the still-empty Rows, losing the saved forces before the loop
        // below reads them.
        _loading = true;
        OnGround = settings.OnGround;
        foreach (RawForceInfo rf in metadata.RawForces)
        {
            // Force id 0 and internal forces get no row, so they never reach the saved settings or
            // the pushed JSON.
            if (rf.Id == 0 || rf.Internal)
            {
                continue;
            }

            // A force with no saved entry starts disabled, with wave index 0, amplitude 0, a
            // 1-second period and no phase.
            GeneratorForceSetting? saved = settings.Forces.FirstOrDefault(f => f.Force == rf.Id);
            // The label is shown when it is non-empty, and the raw name otherwise.
            Rows.Add(new GenRow(rf.Id, rf.Label.Length > 0 ? rf.Label : rf.Name, OnRowChanged)
            {
                Enabled = saved?.Enabled ?? false,
                Wave = saved?.Wave ?? 0,
                Amplitude = saved?.Amplitude ?? 0,
                PeriodSec = saved?.PeriodSec ?? 1,
                PhaseDeg = saved?.PhaseDeg ?? 0,
            });
        }
        _loading = false;
    }

    /// <summary>
    /// Every GenRow property change lands here, so a single edit saves the settings and may push
    /// once.
    /// </summary>
    private void OnRowChanged()
    {
        if (!_loading)
        {
            PersistAndPush();
        }
    }

    [RelayCommand]
    private void ResetAll()
    {
        // Without the flag, the five property sets per row would each save; they are batched into
        // the one PersistAndPush after the loop.
        _loading = true;
        foreach (GenRow r in Rows)
        {
            r.Enabled = false;
            r.Wave = 0;
            r.Amplitude = 0;
            r.PeriodSec = 1;
            r.PhaseDeg = 0;
        }

        _loading = false;
        PersistAndPush();
    }

    partial void OnIsActiveChanged(bool value) => Apply();

    partial void OnOnGroundChanged(bool value)
    {
        if (!_loading)
        {
            PersistAndPush();
        }
    }

    private void Apply()
    {
        try
        {
            if (IsActive)
            {
                // Input mode is set and the config pushed before the generator is selected as
                // source, and ready is set last.
                _core.SetInputMode(InputMode.Game);
                PushConfig();
                _core.SelectGenerator();
                _core.SetReady(true);
                StatusText = Localizer.Instance["Gen_StatusActive"];
            }
            else
            {
                _core.SelectAutoSource();
                _core.SetReady(false);
                StatusText = Localizer.Instance["Gen_StatusInactive"];
            }
        }
        catch (Exception ex)
        {
            // Calls to the core that succeeded before the exception are not undone; only the
            // message is shown.
            StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message);
        }
    }

    private void PersistAndPush()
    {
        Persist();
        if (IsActive)
        {
            PushConfig();
        }
    }

    /// <summary>
    /// Exceptions here are discarded, so row edits never change StatusText; only Apply reports core
    /// errors.
    /// </summary>
    private void PushConfig()
    {
        try
        {
            _core.SetGeneratorConfig(BuildJson());
        }
        catch
        {
        }
    }

    private string BuildJson()
    {
        // The JSON names come from the anonymous type's properties, e.g.
        // {"onGround":false,"forces":[{"force":3,"enabled":true,"wave":0,"amplitude":0.5,"periodSec":1,"phaseDeg":90}]}.
        var forces = Rows.Select(r => new { force = r.Force, enabled = r.Enabled, wave = r.Wave, amplitude = r.Amplitude, periodSec = r.PeriodSec, phaseDeg = r.PhaseDeg });
        return JsonSerializer.Serialize(new { onGround = OnGround, forces });
    }

    private void Persist()
    {
        _settings.OnGround = OnGround;
        // The saved list is replaced wholesale from Rows, so saved entries for forces without a
        // row are dropped on the first save.
        _settings.Forces = Rows.Select(r => new GeneratorForceSetting
        {
            Force = r.Force,
            Enabled = r.Enabled,
            Wave = r.Wave,
            Amplitude = r.Amplitude,
            PeriodSec = r.PeriodSec,
            PhaseDeg = r.PhaseDeg,
        }).ToList();
        _save();
    }
}

public partial class GenRow : ObservableObject
{
    /// <summary>
    /// Raised after any of the five editable properties changes; the generated setters skip it when
    /// the new value equals the old one.
    /// </summary>
    private readonly Action _changed;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private int _wave;
    [ObservableProperty] private double _amplitude;
    /// <summary>
    /// Defaults to 1, matching the constructor's fallback for unsaved forces and the value ResetAll
    /// sets.
    /// </summary>
    [ObservableProperty] private double _periodSec = 1;
    [ObservableProperty] private double _phaseDeg;

    public int Force { get; }
    public string Name { get; }

    public GenRow(int force, string name, Action changed)
    {
        Force = force;
        Name = name;
        _changed = changed;
    }

    partial void OnEnabledChanged(bool value) => _changed();

    partial void OnWaveChanged(int value) => _changed();

    partial void OnAmplitudeChanged(double value) => _changed();

    partial void OnPeriodSecChanged(double value) => _changed();

    partial void OnPhaseDegChanged(double value) => _changed();
}
