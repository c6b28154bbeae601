using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>
/// Signal flow for one motion dimension: a picker chooses the DOF, and its path
/// is shown as rows — raw forces → Combine (Σ) → Pose → rig channels. The
/// selected node's filter is edited in place; live readouts are polled
/// independently while the page is active and are display only.
/// </summary>
public partial class FlowViewModel : ObservableObject
{
    private protected readonly MotionCoreClient _core;
    private protected readonly ProfileEditorViewModel _editor;
    private readonly Func<bool> _isExpert;    // Expert-only engineering sections
    private DispatcherTimer? _timer;
    private protected bool _active;

    // Raw force labels and internal names, built once from the metadata.
    private readonly Dictionary<int, string> _rawLabel = new();
    private readonly Dictionary<int, string> _rawInternal = new();
    private readonly double[] _rawBuf = new double[64], _combBuf = new double[64],
                             _axisBuf = new double[64], _chanBuf = new double[16];
    public bool IsFlightSource => _editor.IsFlightSource;

    // Ground and Primary are a two-way switch over the editor's tuning mode.
    public bool PoseGround
    {
        get => _editor.TuningGround;
        set
        {
            if (_editor.TuningGround == value) return;
            // The Pose node object is replaced by BuildPath, so the selection is carried by axis
            // id rather than by reference; SelectedNode is cleared during the rebuild.
            int? keep = (SelectedNode as FlowPoseNode)?.AxisId;   // flipping rebuilds; stay on this dof
            _editor.TuningGround = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PosePrimary));
            BuildPath();
            if (keep is int id)
            {
                // After the flip the selected axis may be the main pose or one of its co-feeds;
                // when neither matches the id, selection falls back to the new Pose, which can be
                // null when no DOF is selected.
                var pose = Pose is { } m && m.AxisId == id
                    ? Pose
                    : CoFeeds.FirstOrDefault(c => c.AxisId == id) ?? Pose;
                Select(pose!);
            }
        }
    }

    public bool PosePrimary
    {
        get => !_editor.TuningGround;
        set { PoseGround = !value; }
    }
    public ObservableCollection<FlowDof> Dofs { get; } = new();
    public ObservableCollection<FlowSourceNode> Sources { get; } = new();   // raw forces
    public ObservableCollection<FlowForceNode> Combines { get; } = new();  // editable combine
    public ObservableCollection<FlowPoseNode> CoFeeds { get; } = new();    // joint dependency inputs
    public ObservableCollection<FlowChannelNode> Rigs { get; } = new();    // rig knobs (one per route)

    [ObservableProperty] private FlowDof? _selectedDof;
    [ObservableProperty] private bool _hasPath;
    [ObservableProperty] private object? _selectedNode;   // source or node being edited
    [ObservableProperty] private bool _canEdit;
    [ObservableProperty] private bool _showExpert;
    [ObservableProperty] private FlowPoseNode? _pose;

    // Chip editor state: the selected node's filter parsed into chips. The
    // chips are rebuilt on selection and whenever the tick sees the filter
    // text differ from the last parsed one.
    private string _lastChipFilter = "";
    [ObservableProperty] private string _previewIn = "";
    [ObservableProperty] private string _previewOut = "";

    // Selected node's filter parsed into chips, in application order.
    [ObservableProperty] private List<string> _selectedChips = new();

    // True when some node feeds the selected one.
    [ObservableProperty] private bool _hasPreviewIn;

    public FlowViewModel(MotionCoreClient core, ProfileEditorViewModel editor, Metadata meta,
                         Func<bool> isExpert)
    {
        _core = core;
        _editor = editor;
        _isExpert = isExpert;
        foreach (var r in meta.RawForces)
        {
            _rawLabel[r.Id] = r.Label.Length > 0 ? r.Label : r.Name;
            _rawInternal[r.Id] = r.Name;
        }
    }

    // Active only on its own page: polling runs only while shown.
    public virtual void SetActive(bool on)
    {
        _active = on;
        if (on) { RefreshEditState(); Rebuild(); Start(); } else Stop();
    }

    // Edit gate and Expert sections mirror the editor's state and mode.
    private protected void RefreshEditState()
    {
        CanEdit = _editor.CanEdit;
        ShowExpert = _isExpert();
        OnPropertyChanged(nameof(IsFlightSource));
        OnPropertyChanged(nameof(PoseGround));
    }

    public virtual void Rebuild()
    {
        var prevName = SelectedDof?.Name;
        Dofs.Clear();
        foreach (var axis in _editor.Axes) Dofs.Add(new FlowDof(axis));
        // Assigning a different DOF triggers BuildPath through OnSelectedDofChanged; a name match
        // keeps the same DOF across a rebuild, otherwise Heave is preferred, then the first DOF.
        SelectedDof = Dofs.FirstOrDefault(d => d.Name == prevName)               // keep the selected DOF across a rebuild
                   ?? Dofs.FirstOrDefault(d => d.Name.Contains("Heave", StringComparison.OrdinalIgnoreCase))
                   ?? Dofs.FirstOrDefault();   // setter builds
        // With no DOFs the setter may not fire (the value can already be null), so the path is
        // cleared explicitly.
        if (SelectedDof is null) BuildPath();
    }

    partial void OnSelectedDofChanged(FlowDof? value) => BuildPath();

    partial void OnSelectedNodeChanged(object? value)
    {
        OnPropertyChanged(nameof(SelectedFilter));
        // Recording the parsed text here keeps the tick from rebuilding the chips on its next pass
        // when the filter is unchanged.
        _lastChipFilter = SelectedFilter;
        SelectedChips = ChipsFromFilter(_lastChipFilter);
        UpdatePreview();
    }

    protected virtual void BuildPath()
    {
        // Clearing the selection first means the old node, which is about to leave the
        // collections, is never previewed or edited while the rows are rebuilt.
        SelectedNode = null;
        Sources.Clear(); Combines.Clear(); Rigs.Clear(); CoFeeds.Clear();

        var axis = SelectedDof?.Axis;
        if (axis is null) { Pose = null; HasPath = false; OnPathBuilt(); return; }

        Pose = new FlowPoseNode(axis, IndexOf(_editor.Axes, axis), _editor.TuningGround,
                                _editor.SmoothnessFactor, _editor.WashoutFactor);

        // Forces feeding the DOF -> Combine (Σ) -> Pose.
        foreach (var fid in axis.Mapping)
        {
            var force = _editor.Forces.FirstOrDefault(x => x.Id == fid);
            // Mapping ids with no matching force are skipped, so Combines can be shorter than the
            // mapping.
            if (force is null) continue;

            var combine = new FlowForceNode(force, IndexOf(_editor.Forces, force));
            Combines.Add(combine);
            foreach (var input in force.Inputs)
                Sources.Add(new FlowSourceNode(input, RawLabel(input.RawForce), RawUnit(input.RawForce))
                {
                    Combine = combine,
                });
        }

        // Rig channels this DOF routes into, one knob per route.
        foreach (var route in _editor.Routes.Where(rt => rt.Axis == axis.Id))
        {
            if (_editor.Channels.FirstOrDefault(c => c.Id == route.Channel) is { } ch)
                Rigs.Add(new FlowChannelNode(ch, IndexOf(_editor.Channels, ch)));
        }
        // Channel ids of this DOF's routes; any other axis routed to one of them becomes a
        // co-feed.
        var rigChannelIds = Rigs.Select(r => r.Channel.Id).ToHashSet();

        // Co-feeds: other DOFs routed into the same channels.
        foreach (var id in _editor.Routes.Where(rt =>
                     rigChannelIds.Contains(rt.Channel) && rt.Axis != axis.Id)
                    .Select(rt => rt.Axis).Distinct())
            if (_editor.Axes.FirstOrDefault(x => x.Id == id) is { } fromAxis)
                CoFeeds.Add(new FlowPoseNode(fromAxis, IndexOf(_editor.Axes, fromAxis),
                    _editor.TuningGround, _editor.SmoothnessFactor, _editor.WashoutFactor) { IsCoFeed = true });

        // Pose readout unit mirrors the rig channels.
        if (Rigs.FirstOrDefault() is { } anyRig) { Pose.Unit = anyRig.Unit; foreach (var c in CoFeeds) c.Unit = anyRig.Unit; }
        // A DOF with neither combines nor rig routes has no path, even though Pose is still set.
        HasPath = Combines.Count > 0 || Rigs.Count > 0;
        OnPathBuilt();
    }

    protected virtual void OnPathBuilt() { }

    [RelayCommand]
    private void Select(object node)
    {
        // Selection is by reference, so exactly one node across all rows shows as selected, or
        // none when the node is not on the current path.
        foreach (var a in Sources) a.IsSelected = ReferenceEquals(a, node);
        foreach (var f in Combines) f.IsSelected = ReferenceEquals(f, node);
        foreach (var c in Rigs) c.IsSelected = ReferenceEquals(c, node);
        foreach (var c in CoFeeds) c.IsSelected = ReferenceEquals(c, node);
        if (Pose is not null) Pose.IsSelected = ReferenceEquals(Pose, node);
        SelectedNode = node;
    }

    // Live inspector: the selected node's own value, and the summed value of
    // the nodes feeding it (labelled with the first of them).
    private void UpdatePreview()
    {
        // With no node selected both readouts are blank and the input row is hidden.
        if (SelectedNode is not object sel) { PreviewIn = PreviewOut = ""; HasPreviewIn = false; return; }
        PreviewOut = FmtNode(sel, NodeLive(sel));
        object? inSrc = null;
        double inVal = 0;
        foreach (var (a, b) in Connections)
            if (ReferenceEquals(b, sel)) { inSrc ??= a; inVal += NodeLive(a); }
        HasPreviewIn = inSrc is not null;
        PreviewIn = inSrc is not null ? FmtNode(inSrc, inVal) : "";
    }

    private static double NodeLive(object n) => n switch
    {
        FlowSourceNode s => s.Live, FlowForceNode f => f.Live, FlowPoseNode o => o.Live, FlowChannelNode c => c.Live, _ => 0,
    };

    private static string NodeUnit(object n) => n switch
    {
        FlowSourceNode s => s.Unit, FlowPoseNode o => o.Unit, FlowChannelNode c => c.Unit, _ => "",
    };

    private static string FmtNode(object n, double v)
    {
        // Bit-scaled channels are shown as a share of the full uint range; for example
        // 2147483647.5 shows as "50.0 %".
        if (n is FlowChannelNode { IsBitscale: true })
            return (v / uint.MaxValue * 100.0).ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " %";
        // Pose and channel values get one decimal, forces two.
        bool wide = n is FlowPoseNode or FlowChannelNode;
        var s = v.ToString(wide ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture);
        var unit = NodeUnit(n);
        return unit.Length > 0 ? s + " " + unit : s;
    }

    // Lexes a filter expression into chip labels, innermost first; a name
    // counts as a chip when followed by '(' or when it is VALUE. Consecutive
    // equal labels merge into one chip.
    private static List<string> ChipsFromFilter(string filter)
    {
        var chips = new List<string>();
        // Each identifier is read whole and the loop then resumes after it, so digits inside a
        // name never start a new token.
        for (int i = 0; i < filter.Length; i++)
        {
            if (!char.IsLetter(filter[i])) continue;
            int j = i;
            while (j < filter.Length && char.IsLetterOrDigit(filter[j])) j++;
            var name = filter.Substring(i, j - i);
            // Names with no following '(' other than VALUE, such as constant names, are not chips.
            if ((j < filter.Length && filter[j] == '(') || name == "VALUE") chips.Add(name);
            i = j - 1;
        }
        // Nested calls list the outermost function first, so reversing gives application order;
        // "GAIN(EMALP(VALUE))" yields VALUE, smooth, GAIN.
        chips.Reverse();
        var merged = new List<string>();
        foreach (var cn in chips)
        {
            var label = cn switch
            {
                "VALUE" => "VALUE",
                "GAIN" => "GAIN",
                "EMAHP" => "washout",
                "EMALP" => "smooth",
                "CROP" => "limit",
                "SPEEDLIMIT" => "speed",
                "ACCLIMIT" => "accel",
                "ACCGLIMIT" => "accel·g",
                "BITSCALE" => "scale",
                "ABS" => "abs",
                _ => cn.ToLowerInvariant(),
            };
            // Only neighbours merge: "smooth, smooth" becomes one chip, while "smooth, GAIN,
            // smooth" stays three.
            if (merged.Count == 0 || merged[^1] != label) merged.Add(label);
        }
        return merged;
    }

    // The selected node's own filter ("VALUE" when nothing is selected).
    public string SelectedFilter
    {
        get => SelectedNode switch
        {
            FlowSourceNode s => s.Input.InputFilter,
            FlowForceNode f => f.Force.CombineFilter,
            FlowPoseNode p => p.PoseFilter,
            FlowChannelNode c => c.Channel.OutputFilter,
            _ => "VALUE",
        };
        set
        {
            // With no node selected the assignment is dropped, matching the read-only "VALUE" the
            // getter returns.
            switch (SelectedNode)
            {
                case FlowSourceNode s: s.Input.InputFilter = value; break;
                case FlowForceNode f: f.Force.CombineFilter = value; break;
                case FlowPoseNode p: p.PoseFilter = value; break;
                case FlowChannelNode c: c.Channel.OutputFilter = value; break;
            }
        }
    }

    // Links of the path: sources into their combine, combines into the pose,
    // the pose into each rig channel, and co-feeds into the channels they route to.
    public virtual IEnumerable<(object From, object To)> Connections
    {
        get
        {
            foreach (var s in Sources)
                if (s.Combine is not null) yield return (s, s.Combine);
            if (Pose is { } cf)
            {
                foreach (var f in Combines) yield return (f, cf);
                foreach (var ch in Rigs) yield return (cf, ch);
            }
            foreach (var other in CoFeeds)
                foreach (var ch in Rigs)
                    if (_editor.Routes.Any(rt => rt.Axis == other.AxisId && rt.Channel == ch.Channel.Id))
                        yield return (other, ch);
        }
    }

    // Raw force display label (falls back to "#id") and unit looked up from
    // the internal force name.
    private protected string RawLabel(int i) => _rawLabel.GetValueOrDefault(i, $"#{i}");
    private protected string RawUnit(int i) => TuningSlotVm.ForceUnit(_rawInternal.GetValueOrDefault(i)).Trim();

    private protected static int IndexOf<T>(ObservableCollection<T> col, T item)
    {
        // Matching by reference returns the position of this exact instance, and -1 when absent,
        // which the tick treats as out of range.
        for (int i = 0; i < col.Count; i++) if (ReferenceEquals(col[i], item)) return i;
        return -1;
    }

    private void Start()
    {
        // The timer is created once and reused; at 80 ms the readouts refresh about 12 times a
        // second.
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        // Removing before adding keeps a single handler when SetActive(true) is called repeatedly.
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void Stop() => _timer?.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            // Readouts: raw sensor forces, the combined forces, the axis
            // values, and rig channel outputs.
            var nr = _core.GetRawForces(_rawBuf);
            var nc = _core.GetCombinedForces(_combBuf);
            var na = _core.GetAxisValues(_axisBuf);
            var nch = _core.GetChannelValues(_chanBuf);
            // Each index is checked against the count the core reported, so a node beyond the
            // filled part of the buffer reads 0 instead of stale data.
            foreach (var s in Sources) s.Live = s.RawIndex >= 0 && s.RawIndex < nr ? _rawBuf[s.RawIndex] : 0;
            foreach (var f in Combines) f.Live = f.Index >= 0 && f.Index < nc ? _combBuf[f.Index] : 0;
            if (Pose is { } pose) pose.Live = pose.Index >= 0 && pose.Index < na ? _axisBuf[pose.Index] : 0;
            foreach (var c in CoFeeds) c.Live = c.Index >= 0 && c.Index < na ? _axisBuf[c.Index] : 0;
            foreach (var rig in Rigs) rig.Live = rig.Index >= 0 && rig.Index < nch ? _chanBuf[rig.Index] : 0;

            if (SelectedNode is not null)
            {
                // The preview and chips follow live data and external edits to the filter text,
                // not only selection changes.
                UpdatePreview();
                var f = SelectedFilter;
                if (f != _lastChipFilter) { _lastChipFilter = f; SelectedChips = ChipsFromFilter(f); }
                // The filter text is re-announced only when the Expert sections that display it
                // are shown.
                if (ShowExpert) OnPropertyChanged(nameof(SelectedFilter));
            }
        }
        catch { }
    }
}
