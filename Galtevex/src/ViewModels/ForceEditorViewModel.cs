using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// The source panel: the selected game's raw forces live, its favourite/lock state, the other
/// sources as cards, the source update rate and recording the raw forces to a .m4srec file.
/// </summary>
public partial class ForceEditorViewModel : ViewModelBase
{
    /// <summary>Without PRO a recording stops after this long.</summary>
    private const double FreeRecordCapSec = 60;

    private readonly MotionCoreClient _core;
    private readonly Metadata _meta;
    private readonly AppSettings _app;
    private readonly Action _save;
    private readonly Func<int, bool> _isFav;
    private readonly Action<int, bool> _setFav;
    private readonly Action<int> _selectGame;
    private readonly Func<AnalysisViewModel> _createAnalysis;

    private readonly double[] _rawBuf = new double[64];
    private readonly Dictionary<int, ForceItemVm> _items = new();
    private DispatcherTimer? _timer;
    private int _tick;
    private RecordingWriter? _writer;
    private DateTime _recStarted;
    private int _gameId = -1;

    public ObservableCollection<ForceGroupVm> Groups { get; } = new();
    public ObservableCollection<SourceCardVm> OtherSources { get; } = new();

    [ObservableProperty] private string _sourceName = "";
    [ObservableProperty] private Bitmap? _sourceImage;
    [ObservableProperty] private bool _isFavorite;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _canUsePremium;
    [ObservableProperty] private string _recordStatus = "";
    [ObservableProperty] private string _updateRateText = "–";

    public ForceEditorViewModel(MotionCoreClient core, Metadata meta, AppSettings app, Action save,
        Func<int, bool> isFav, Action<int, bool> setFav, Action<int> selectGame,
        Func<AnalysisViewModel> createAnalysis)
    {
        _core = core;
        _meta = meta;
        _app = app;
        _save = save;
        _isFav = isFav;
        _setFav = setFav;
        _selectGame = selectGame;
        _createAnalysis = createAnalysis;
    }

    public bool HasImage => SourceImage != null;
    public bool IsEmpty => Groups.Count == 0;
    public string FavoriteGlyph => IsFavorite ? "★" : "☆";
    public string LockGlyph => IsLocked ? "🔒" : "🔓";
    public bool CanRecord => IsRecording || CanUsePremium;
    public string RecordButtonText => Localizer.Instance[IsRecording ? "Rec_Stop" : "Rec_Start"];
    public bool CanAnalyze => _gameId >= 0;

    public double InitialRawWidth => _app.SourceRawWidth;
    public double InitialTopHeight => _app.SourceTopHeight;
    public string? RecordLastFolder => _app.RecordPlayback.LastFolder;

    public string RecordSuggestedName
    {
        get
        {
            var name = SourceName.Length > 0 ? SourceName : "recording";
            foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            return $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.m4srec";
        }
    }

    /// <summary>Sample interval in ms (1–1000), kept in the settings.</summary>
    public string RecordIntervalText
    {
        get => _app.RecordPlayback.IntervalMs.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)) return;
            ms = Math.Clamp(ms, 1, 1000);
            if (ms == _app.RecordPlayback.IntervalMs) return;
            _app.RecordPlayback.IntervalMs = ms;
            _save();
            OnPropertyChanged();
        }
    }

    partial void OnSourceImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasImage));
    partial void OnIsFavoriteChanged(bool value) => OnPropertyChanged(nameof(FavoriteGlyph));
    partial void OnIsLockedChanged(bool value) => OnPropertyChanged(nameof(LockGlyph));
    partial void OnCanUsePremiumChanged(bool value) => OnPropertyChanged(nameof(CanRecord));
    partial void OnIsRecordingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRecord));
        OnPropertyChanged(nameof(RecordButtonText));
    }

    public void Start()
    {
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Stop()
    {
        StopRecord();
        _timer?.Stop();
    }

    /// <summary>
    /// Shows a game's forces (its provided ids; all visible ones when it names none). While the
    /// panel is locked it stays on its source.
    /// </summary>
    public void SetGame(int gameId, string? name, List<int>? providedForces)
    {
        if (IsLocked && _gameId >= 0) return;
        _gameId = gameId;
        SourceName = name ?? "";
        SourceImage = LoadImage(SourceName);
        IsFavorite = gameId >= 0 && _isFav(gameId);

        Groups.Clear();
        _items.Clear();
        if (gameId >= 0)
        {
            var forces = _meta.RawForces.Where(f => f.Id != 0 && !f.Internal
                && (providedForces is not { Count: > 0 } || providedForces.Contains(f.Id)));
            foreach (var g in forces.GroupBy(f => f.Band.Length > 0 ? f.Band : f.Kind))
            {
                var group = new ForceGroupVm(g.Key.Length > 0 ? g.Key : "—");
                foreach (var f in g)
                {
                    var item = new ForceItemVm(f.Label.Length > 0 ? f.Label : f.Name,
                        f.Kind.Length > 0 ? $"{f.Name} ({f.Kind})" : f.Name);
                    group.Items.Add(item);
                    _items[f.Id] = item;
                }
                Groups.Add(group);
            }
        }
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanAnalyze));
        RebuildOtherSources();
    }

    [RelayCommand]
    private void ToggleFavorite()
    {
        if (_gameId < 0) return;
        IsFavorite = !IsFavorite;
        _setFav(_gameId, IsFavorite);
        RebuildOtherSources();
    }

    [RelayCommand]
    private void ToggleLock() => IsLocked = !IsLocked;

    public void SaveLayout(double rawWidth, double topHeight)
    {
        _app.SourceRawWidth = rawWidth;
        _app.SourceTopHeight = topHeight;
        _save();
    }

    public AnalysisViewModel CreateAnalysis() => _createAnalysis();

    public void StartRecord(string path)
    {
        if (IsRecording || !CanRecord) return;
        var writer = new RecordingWriter(_core, _app.RecordPlayback.IntervalMs / 1000.0);
        try { writer.Start(path); }
        catch (Exception ex)
        {
            RecordStatus = string.Format(Localizer.Instance["Status_Error"], ex.Message);
            return;
        }
        _writer = writer;
        _recStarted = DateTime.UtcNow;
        _app.RecordPlayback.LastFolder = Path.GetDirectoryName(path);
        _save();
        IsRecording = true;
        RecordStatus = "● " + Path.GetFileName(path);
    }

    public void StopRecord()
    {
        if (_writer is not { } w) return;
        _writer = null;
        w.Stop();
        IsRecording = false;
        RecordStatus = $"{Path.GetFileName(w.FilePath)} — {w.SampleCount} samples";
    }

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            int n = _core.GetRawForces(_rawBuf);
            foreach (var (id, item) in _items)
                item.Update(id < n ? _rawBuf[id] : 0);

            if (_writer is { } w)
            {
                w.Poll();
                double sec = (DateTime.UtcNow - _recStarted).TotalSeconds;
                RecordStatus = $"● {sec:0.0} s — {w.SampleCount} samples";
                if (!CanUsePremium && sec >= FreeRecordCapSec) StopRecord();
            }

            if (++_tick >= 10)
            {
                _tick = 0;
                double hz = _core.GetSourceUpdateHz();
                UpdateRateText = hz > 0 ? hz.ToString("0", CultureInfo.InvariantCulture) + " Hz" : "–";
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _timer?.Stop();   // no core: nothing to show
        }
    }

    private void RebuildOtherSources()
    {
        OtherSources.Clear();
        foreach (var g in _meta.Games.Where(g => g.Id != _gameId)
                     .OrderByDescending(g => _isFav(g.Id))
                     .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
        {
            int id = g.Id;
            OtherSources.Add(new SourceCardVm(g.Name, LoadImage(g.Name), _isFav(id), () => _selectGame(id)));
        }
    }

    /// <summary>Game picture from the assets (Assets/games/&lt;name&gt;.png); null when there is none.</summary>
    private static Bitmap? LoadImage(string name)
    {
        if (name.Length == 0) return null;
        try
        {
            var uri = new Uri($"avares://Galtevex/Assets/games/{Uri.EscapeDataString(name)}.png");
            return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>One other source as a card; clicking it selects that game.</summary>
public sealed partial class SourceCardVm
{
    private readonly Action _select;

    public SourceCardVm(string name, Bitmap? image, bool isFavorite, Action select)
    {
        Name = name;
        Image = image;
        IsFavorite = isFavorite;
        _select = select;
    }

    public string Name { get; }
    public Bitmap? Image { get; }
    public bool HasImage => Image != null;
    public bool IsFavorite { get; }

    [RelayCommand]
    private void Select() => _select();
}

public sealed class ForceGroupVm
{
    public ForceGroupVm(string name) => Name = name;

    public string Name { get; }
    public ObservableCollection<ForceItemVm> Items { get; } = new();
}

/// <summary>
/// One raw force; Value is the live value scaled by the largest magnitude seen so far, so the
/// bar spans −1..1 whatever the force's unit.
/// </summary>
public sealed partial class ForceItemVm : ObservableObject
{
    private double _peak;

    public ForceItemVm(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }
    public string Description { get; }

    [ObservableProperty] private double _value;

    internal void Update(double raw)
    {
        _peak = Math.Max(_peak, Math.Abs(raw));
        Value = _peak > 0 ? raw / _peak : 0;
    }
}
