/*
 * Keeps a filter chain string and an editable list of stages in step for a visual editor. The
 * string is parsed into StageVm objects with named ParamVm parameters. Adding, removing or moving
 * a stage, or editing any parameter, serializes all stages back into FilterString, which is then
 * revalidated. The _sync flag lets a string change that the stages produced run validation without
 * re-parsing. Stages and parameters hold a reference to the editor, so their commands and edits
 * route back to it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// State model for the visual filter editor. A chain string is parsed into
/// stages + parameters; every toolbox / parameter action re-serializes it back
/// to a string and revalidates it.
/// </summary>
public partial class FilterEditorViewModel : ViewModelBase
{
    /// <summary>
    /// The order of this collection is the order of stages in the serialized chain.
    /// </summary>
    public ObservableCollection<StageVm> Stages { get; } = new();

    [ObservableProperty] private string _filterString;
    /// <summary>Computed directly from the string (no round trip).</summary>
    [ObservableProperty] private bool _isValid;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHintTitle))] private string _hintTitle = "";
    [ObservableProperty] private string _hintText = Galtevex.Localization.Localizer.Instance["Filter_HelpHint"];
    public bool HasHintTitle => !string.IsNullOrEmpty(HintTitle);

    /// <summary>
    /// A null name clears the title, which hides it through HasHintTitle. An empty or whitespace
    /// description falls back to the localized general help text.
    /// </summary>
    public void ShowHint(string name, string? description)
    {
        HintTitle = name ?? "";
        HintText = string.IsNullOrWhiteSpace(description)
            ? Galtevex.Localization.Localizer.Instance["Filter_HelpHint"]
            : description!;
    }

    /// <summary>Available filter types (without the starting VALUE block).</summary>
    public IReadOnlyList<FilterTypeInfo> Palette { get; }

    /// <summary>Guards against an infinite resync StringChanged &lt;-&gt; Stages.</summary>
    private bool _sync;

    public FilterEditorViewModel(string initial)
    {
        // VALUE is left out, so the user cannot add it as a stage from the toolbox.
        Palette = FilterService.Instance.FilterTypes.Where(f => f.Name != "VALUE").ToList();
        // Assigning the backing field skips OnFilterStringChanged, so validation and the stage
        // parse are run explicitly below. Blank input starts the chain as "VALUE".
        _filterString = string.IsNullOrWhiteSpace(initial) ? "VALUE" : initial.Trim();
        IsValid = FilterService.Instance.Validate(_filterString);
        RebuildStagesFromString();
    }

    partial void OnFilterStringChanged(string value)
    {
        IsValid = FilterService.Instance.Validate(value); // validation straight off the string
        // While _sync is set the string came from the stages, so re-parsing would only rebuild the
        // same list.
        if (_sync)
            return;
        RebuildStagesFromString();
    }

    private void RebuildStagesFromString()
    {
        _sync = true;
        Stages.Clear();
        // A null parse result leaves the stage list empty.
        foreach (var st in FilterDsl.Parse(FilterString) ?? new System.Collections.Generic.List<FilterStage>())
            Stages.Add(StageVm.From(st, this));
        _sync = false;
    }

    /// <summary>Compose the string from stages (new pipeline), revalidate, update.</summary>
    public void RebuildStringFromStages()
    {
        _sync = true;
        // All stages are serialized in list order. The generated setter runs
        // OnFilterStringChanged, which skips the re-parse because _sync is set.
        FilterString = FilterDsl.Serialize(Stages.Select(s => s.ToStage()));
        IsValid = FilterService.Instance.Validate(FilterString);
        _sync = false;
    }

    [RelayCommand]
    private void AddStage(FilterTypeInfo? type)
    {
        if (type == null)
            return;
        Stages.Add(StageVm.New(type, this));
        RebuildStringFromStages();
    }

    public void RemoveStage(StageVm s)
    {
        Stages.Remove(s);
        RebuildStringFromStages();
    }

    public void MoveStage(StageVm s, int dir)
    {
        // dir is an offset. With three stages, moving the first by -1 gives j = -1 and nothing
        // happens. A stage that is not in the list gives i = -1 and is also ignored.
        int i = Stages.IndexOf(s), j = i + dir;
        if (i < 0 || j < 0 || j >= Stages.Count)
            return;
        Stages.Move(i, j);
        RebuildStringFromStages();
    }
}

/// <summary>One pipeline stage with its typed parameters.</summary>
public partial class StageVm : ObservableObject
{
    private readonly FilterEditorViewModel _vm;

    public string Name { get; }
    public string Description { get; }
    public ObservableCollection<ParamVm> Params { get; } = new();

    public StageVm(string name, FilterEditorViewModel vm)
    {
        Name = name;
        _vm = vm;
        Description = FilterService.Instance.FilterTypes.FirstOrDefault(f => f.Name == name)?.Description ?? "";
    }

    public static StageVm From(FilterStage st, FilterEditorViewModel vm)
    {
        var def = FilterService.Instance.FilterTypes.FirstOrDefault(f => f.Name == st.Name);
        // Parameter names come from the registered filter type. Positions beyond its names, or
        // every position for an unknown type, get "p" plus the index; a third value with two known
        // names becomes p2.
        var names = def?.Params ?? new System.Collections.Generic.List<string>();
        var sv = new StageVm(st.Name, vm);
        for (int i = 0; i < st.Params.Count; i++)
            sv.Params.Add(new ParamVm(i < names.Count ? names[i] : "p" + i, st.Params[i], vm));
        return sv;
    }

    public static StageVm New(FilterTypeInfo type, FilterEditorViewModel vm)
    {
        var sv = new StageVm(type.Name, vm);
        // Every parameter of a freshly added stage starts as "0".
        foreach (var p in type.Params)
            sv.Params.Add(new ParamVm(p, "0", vm));
        return sv;
    }

    public FilterStage ToStage() => new(Name, Params.Select(p => p.Value).ToList());

    [RelayCommand] private void Remove() => _vm.RemoveStage(this);
    [RelayCommand] private void Up() => _vm.MoveStage(this, -1);
    [RelayCommand] private void Down() => _vm.MoveStage(this, +1);
}

public partial class ParamVm : ObservableObject
{
    private readonly FilterEditorViewModel _vm;
    public string Name { get; }

    [ObservableProperty] private string _value;

    public ParamVm(string name, string value, FilterEditorViewModel vm)
    {
        Name = name;
        // Setting the field directly keeps construction from triggering OnValueChanged and a
        // re-serialization.
        _value = value;
        _vm = vm;
    }

    /// <summary>
    /// Any edit re-serializes the whole chain from all stages, not just this one.
    /// </summary>
    partial void OnValueChanged(string value) => _vm.RebuildStringFromStages();
}
