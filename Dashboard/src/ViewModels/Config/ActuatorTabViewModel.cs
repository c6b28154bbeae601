/*
 * Keeps the list of one to eight actuator view models for a rig configuration and keeps them in
 * step with each other. Each actuator gets delegates back into this class, so it can see the
 * sockets the others hold and ask for a socket swap. Rig-wide flags (legacy mode, SFX/PT rig, leg
 * base type) are pushed down to every actuator whenever they change. One shared PropertyChanged
 * handler refreshes every socket list when a socket or motor type changes, and in legacy mode it
 * copies servo polarity and leg geometry across all actuators.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Config;

namespace Dashboard.ViewModels.Config
{
	public partial class ActuatorTabViewModel : ObservableObject
	{

		/// <summary>
		/// Upper bound for SetCount; the lower bound is 1, so the list is never empty after
		/// construction.
		/// </summary>
		public const int MaxActuators = 8;

		public ObservableCollection<ActuatorVm> Actuators { get; } = [];

		[ObservableProperty] private ActuatorVm _selectedActuator;

		[ObservableProperty, NotifyPropertyChangedFor(nameof(ViewToggleLabel))]
		private bool _tableView;

		/// <summary>
		/// Actuators read this through their GlobalCheckEnabled delegate rather than keeping a
		/// copy, so a change only needs to tell them to re-raise visibility.
		/// </summary>
		[ObservableProperty] private bool _globalActuatorCheck = true;
		[ObservableProperty] private bool _isLegacy;
		[ObservableProperty] private bool _isSfxOrPtRig;
		[ObservableProperty] private ActuatorType _legBaseType;

		// Re-entrancy guard for symmetric synthesizing-leg field sync.
		private bool _syncingKin;

		public ActuatorTabViewModel()
		{
			// Default: 6 actuators.
			SetCount(6);
			// SetCount has already selected the last actuator, since no selection existed yet;
			// this moves the selection to the first one.
			SelectedActuator = Actuators[0];
		}

		public string ViewToggleLabel => TableView ? "Table View" : "Tab View";

		partial void OnGlobalActuatorCheckChanged(bool value)
		{
			foreach (var a in Actuators)
				a.RaiseActuatorCheckVisibility();
		}

		partial void OnIsLegacyChanged(bool value)
		{
			foreach (var a in Actuators)
				a.IsLegacy = value;
			// When legacy mode turns on, actuator 1's polarity becomes the shared value straight
			// away.
			if (value)
				SyncServoActiveHighFromFirst();
		}

		partial void OnIsSfxOrPtRigChanged(bool value)
		{
			foreach (var a in Actuators)
				a.IsSfxOrPtRig = value;
		}

		partial void OnLegBaseTypeChanged(ActuatorType value)
		{
			foreach (var a in Actuators)
				a.LegBaseType = value;
		}

		[RelayCommand]
		private void ToggleTableView() => TableView = !TableView;

		public void SetCount(int count)
		{
			// For example, RemoveActuator at a count of 1 asks for 0, which clamps back to 1, and
			// a request for 9 becomes 8.
			count = Math.Clamp(count, 1, MaxActuators);
			while (Actuators.Count < count)
			{
				// Indexes are 1-based, so the fourth actuator added gets index 4.
				var vm = new ActuatorVm(Actuators.Count + 1)
				{
					GlobalCheckEnabled = () => GlobalActuatorCheck,
					UsedSocketsByOthers = UsedSocketsExcept,
					RequestSocketSwap = SwapSocket,
					IsLegacy = IsLegacy,
					LegBaseType = LegBaseType,
					IsSfxOrPtRig = IsSfxOrPtRig,
				};
				vm.PropertyChanged += OnActuatorPropertyChanged;
				Actuators.Add(vm);
			}
			while (Actuators.Count > count)
			{
				// Unhooking the handler before removal stops a dropped actuator from still
				// triggering refreshes or syncs here.
				Actuators[^1].PropertyChanged -= OnActuatorPropertyChanged;
				Actuators.RemoveAt(Actuators.Count - 1);
			}
			// A removed selection falls back to the new last actuator.
			if (SelectedActuator == null || !Actuators.Contains(SelectedActuator))
				SelectedActuator = Actuators[^1];

			RefreshAllSocketCombos();
		}

		// Map of socket id -> (index, fixed) for every *other* physical-bus actuator
		// on the same bus family (EtherCAT or not) as this actuator.
		private Dictionary<int, (int index, bool fixed_)> UsedSocketsExcept(ActuatorVm self)
		{
			// EtherCAT and non-EtherCAT actuators number their sockets separately, so only
			// actuators on the same bus type are counted.
			bool ecat = self.MotorType.Value == MotorType.EtherCAT;
			var map = new Dictionary<int, (int, bool)>();
			foreach (var a in Actuators)
			{
				if (ReferenceEquals(a, self)) continue;
				if (!a.UsesMotor) continue;
				bool otherEcat = a.MotorType.Value == MotorType.EtherCAT;
				if (otherEcat != ecat) continue;
				// If two actuators hold the same socket, the later one in the list overwrites the
				// earlier entry.
				map[a.Socket] = (a.Index, !a.SocketEditable);
			}
			return map;
		}

		// Requested by `self` for a physical bus socket `target` already held by another
		// actuator on the same bus family: hand the holder the requester's current
		// socket so they swap.
		private void SwapSocket(ActuatorVm self, int target)
		{
			bool ecat = self.MotorType.Value == MotorType.EtherCAT;
			int current = self.Socket;
			foreach (var a in Actuators)
			{
				if (ReferenceEquals(a, self)) continue;
				if (!a.UsesMotor) continue;
				if ((a.MotorType.Value == MotorType.EtherCAT) != ecat) continue;
				if (a.Socket != target) continue;
				// When the holder's socket is locked, nothing moves and the requester's socket is
				// left as it is here.
				if (!a.SocketEditable) break;   // locked sockets are never moved
				a.Socket = current;             // owner inherits the requester's old socket
				return;
			}
		}

		private void OnActuatorPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ActuatorVm.Socket) || e.PropertyName == nameof(ActuatorVm.MotorType))
				RefreshAllSocketCombos();

			// Legacy single "Servo Sig. Active" checkbox drives actuator 1
			// (index 0). Mirror its ServoActiveHigh onto the other actuators.
			if (IsLegacy && e.PropertyName == nameof(ActuatorVm.ServoActiveHigh)
				&& Actuators.Count > 0 && ReferenceEquals(sender, Actuators[0]))
				SyncServoActiveHighFromFirst();

			// In Legacy mode the synthesizing-leg geometry fields (Crank, Rod,
			// MiddlePos, HalfRange, Standby) are one rig-level knob even though
			// they're emitted per-actuator. Keep all legs identical.
			if (IsLegacy && !_syncingKin && sender is ActuatorVm src
				&& IsSymmetricKinField(e.PropertyName))
				SyncKinField(src, e.PropertyName!);
		}

		private static bool IsSymmetricKinField(string? p) =>
			p == nameof(ActuatorVm.CrankLength) || p == nameof(ActuatorVm.RodLength)
			|| p == nameof(ActuatorVm.MiddlePos) || p == nameof(ActuatorVm.HalfRange)
			|| p == nameof(ActuatorVm.StandbyAngle);

		private void SyncKinField(ActuatorVm src, string prop)
		{
			// Setting the same field on the other actuators raises PropertyChanged back into this
			// class; the flag stops those events from starting nested syncs, and finally clears it
			// even if a setter throws.
			_syncingKin = true;
			try
			{
				foreach (var o in Actuators)
				{
					if (ReferenceEquals(o, src)) continue;
					switch (prop)
					{
						case nameof(ActuatorVm.CrankLength):  o.CrankLength  = src.CrankLength;  break;
						case nameof(ActuatorVm.RodLength):    o.RodLength    = src.RodLength;    break;
						case nameof(ActuatorVm.MiddlePos):    o.MiddlePos    = src.MiddlePos;    break;
						case nameof(ActuatorVm.HalfRange):    o.HalfRange    = src.HalfRange;    break;
						case nameof(ActuatorVm.StandbyAngle): o.StandbyAngle = src.StandbyAngle; break;
					}
				}
			}
			finally { _syncingKin = false; }
		}

		private void SyncServoActiveHighFromFirst()
		{
			// Guards the Actuators[0] read below.
			if (Actuators.Count == 0) return;
			bool first = Actuators[0].ServoActiveHigh;
			for (int i = 1; i < Actuators.Count; i++)
				Actuators[i].ServoActiveHigh = first;
		}

		private void RefreshAllSocketCombos()
		{
			foreach (var a in Actuators)
				a.RefreshSocketCombo();
		}

		[RelayCommand]
		private void AddActuator() => SetCount(Actuators.Count + 1);

		[RelayCommand]
		private void RemoveActuator() => SetCount(Actuators.Count - 1);

		[RelayCommand]
		private void CopyToAll()
		{
			// Falls back to the first actuator when nothing is selected; every other actuator
			// copies its values from that source.
			var src = SelectedActuator ?? Actuators[0];
			foreach (var a in Actuators)
			{
				if (!ReferenceEquals(a, src))
					a.CopyValuesFrom(src);
			}
		}
	}
}
