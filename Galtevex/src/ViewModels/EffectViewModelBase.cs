/*
 * Shared machinery for effect view models that write generated forces, axes and routes into the
 * profile editor's collections and remember which ids they created. A subclass implements Generate
 * and calls Emit once for each output it wants. RegenerateCore deletes everything previously
 * owned, reruns Generate, then notifies the editor and the ownership count. The owned-id lists
 * round-trip through LoadOwned and the Build helpers, so a reloaded profile can still clear items
 * made in an earlier session. Setting Suspend blocks regeneration while a subclass assigns many
 * properties in a row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Localization;
using Galtevex.Models;

namespace Galtevex.ViewModels
{
    // Base for effect generators. Each emit creates a force named "<prefix> <slot>" plus an axis,
    // routed to the selected sink's matching slot. Owned ids are tracked and replaced wholesale on regenerate.
    public abstract class EffectViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Slot indices are compared with the Slot of entries in Ed.Channels; SlotName turns them
        /// into the text used in generated names and readouts.
        /// </summary>
        protected const int SlotSway = 0, SlotSurge = 1, SlotHeave = 2, SlotYaw = 3, SlotRoll = 4, SlotPitch = 5;

        protected readonly ProfileEditorViewModel Ed;
        /// <summary>
        /// While true, RegenerateCore returns at once, so property changes neither delete nor
        /// rebuild anything.
        /// </summary>
        protected bool Suspend;

        protected EffectViewModelBase(ProfileEditorViewModel ed) => Ed = ed;

        /// <summary>
        /// Invariant culture with at most six decimals and trailing zeros dropped: 0.5 gives "0.5"
        /// and 1/3 gives "0.333333" in any locale, which keeps the filter chain text stable.
        /// </summary>
        protected static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        protected static string L(string key) => Localizer.Instance[key];

        /// <summary>
        /// Any slot outside 0..5 gives "?".
        /// </summary>
        protected static string SlotName(int slot) => slot switch
        {
            SlotSway => "Sway", SlotSurge => "Surge", SlotHeave => "Heave",
            SlotYaw => "Yaw", SlotRoll => "Roll", SlotPitch => "Pitch", _ => "?",
        };

        /// <summary>
        /// Exact-name match; 0 means no such raw force, and callers treat 0 as "not available".
        /// </summary>
        protected int RawForceId(string name) =>
            Ed.ForceOptions.FirstOrDefault(f => f.Name == name)?.Id ?? 0;

        /// <summary>
        /// Ids added by Emit since the last RemoveOwned, or restored by LoadOwned; these decide
        /// what the next regenerate deletes.
        /// </summary>
        private readonly List<int> _ownedForceIds = new();
        private readonly List<int> _ownedAxisIds = new();

        /// <summary>
        /// Forces first, then axes, e.g. "2 / 2" after two emits.
        /// </summary>
        public string OwnsText => string.Format(CultureInfo.InvariantCulture, "{0} / {1}", _ownedForceIds.Count, _ownedAxisIds.Count);

        // Creates one force + one axis and routes it to the current sink slot. No-op when no sink is selected
        // or the sink has no matching channel.
        protected void Emit(int slot, string label, int rawForceId, string chain, string? groundFilter = null)
        {
            var sink = Ed.SelectedSinkOption;
            if (sink == null) return;
            // The channel must belong to the selected sink and carry the requested slot; the first
            // match wins.
            var channel = Ed.Channels.FirstOrDefault(c => c.Sink == sink.Id && c.Slot == slot);
            if (channel == null) return;

            var name = label + " " + SlotName(slot);
            var force = new CfForce { Id = Ed.NextForceId(), Name = name };
            // The single input feeds the raw force through the chain text.
            force.Inputs.Add(new CfInput { RawForce = rawForceId, InputFilter = chain });
            Ed.Forces.Add(force);

            var axis = new CfAxis { Id = Ed.NextAxisId(), Name = name };
            // Without a ground filter the axis keeps its default Ground.
            if (groundFilter != null) axis.Ground = groundFilter;
            axis.Mapping.Add(force.Id);
            Ed.Axes.Add(axis);

            Ed.Routes.Add(new CfRoute { Axis = axis.Id, Channel = channel.Id });
            // Ids are recorded only after the force, axis and route are all added.
            _ownedForceIds.Add(force.Id);
            _ownedAxisIds.Add(axis.Id);
        }

        /// <summary>
        /// Axes go first, each with every route that points at it; ids no longer present are
        /// skipped. ToList copies the matches because Routes is changed inside the loop. Both lists
        /// are emptied at the end, so a second call removes nothing.
        /// </summary>
        protected void RemoveOwned()
        {
            foreach (var id in _ownedAxisIds)
            {
                var axis = Ed.Axes.FirstOrDefault(a => a.Id == id);
                if (axis != null) Ed.Axes.Remove(axis);
                foreach (var route in Ed.Routes.Where(r => r.Axis == id).ToList()) Ed.Routes.Remove(route);
            }
            foreach (var id in _ownedForceIds)
            {
                var force = Ed.Forces.FirstOrDefault(f => f.Id == id);
                if (force != null) Ed.Forces.Remove(force);
            }
            _ownedForceIds.Clear();
            _ownedAxisIds.Clear();
        }

        /// <summary>
        /// Copies the ids without touching the editor collections, so the restored items stay until
        /// the next regenerate removes them.
        /// </summary>
        protected void LoadOwned(List<int> forceIds, List<int> axisIds)
        {
            _ownedForceIds.Clear(); _ownedForceIds.AddRange(forceIds);
            _ownedAxisIds.Clear(); _ownedAxisIds.AddRange(axisIds);
        }

        /// <summary>
        /// Copies, so a later Emit or RemoveOwned does not change a list already handed out.
        /// </summary>
        protected List<int> BuildOwnedForceIds() => new(_ownedForceIds);
        protected List<int> BuildOwnedAxisIds() => new(_ownedAxisIds);

        protected void RegenerateCore()
        {
            if (Suspend) return;
            // Removal must come before Generate, or the new items would be deleted with the old
            // ones; the editor is notified even when Generate emits nothing.
            RemoveOwned();
            Generate();
            Ed.AfterEffectsChanged();
            OnPropertyChanged(nameof(OwnsText));
        }

        protected abstract void Generate();
    }
}
