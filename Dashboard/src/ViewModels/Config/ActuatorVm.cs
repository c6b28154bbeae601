/*
 * Holds the editable state of one actuator row in the configuration editor and derives its
 * visibility and enabled flags from the actuator type, the motor type and the legacy and rig
 * flags. The computed Show and Enabled properties are not observed by themselves, so the generated
 * change hooks at the end raise PropertyChanged for them and also adjust dependent values such as
 * the port, the encoder count, the homing direction and the tilt limit. Port choices are
 * coordinated with sibling rows through the UsedSocketsByOthers and RequestSocketSwap delegates,
 * which the owning view model sets. Snapshot, restore and CopyValuesFrom move groups of values
 * between rows, and each assignment goes through the same hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Config;

namespace Dashboard.ViewModels.Config;

/// <summary>
/// Observable state for one motor-actuator slot of the configuration editor.
/// The type combo drives which parameter tables are shown, the motor type drives
/// the socket/slave-id and encoder controls, and legacy devices lock most fields.
/// </summary>
public partial class ActuatorVm : ObservableObject
{
    /// <summary>
    /// These static option lists are shared by every instance; the instance properties ActTypes,
    /// MotorTypes, Directions and PwmChannels return these same lists for binding.
    /// </summary>
    public static readonly IReadOnlyList<EnumOption<ActuatorType>> ActTypeOptions
        = EnumOptions.For<ActuatorType>();
    public static readonly IReadOnlyList<EnumOption<MotorType>> MotorTypeOptions
        = EnumOptions.For<MotorType>();
    public static readonly IReadOnlyList<EnumOption<RotationDirection>> DirectionOptions
        = EnumOptions.For<RotationDirection>();
    public static readonly IReadOnlyList<EnumOption<PWMChannel>> PwmChannelOptions
        = EnumOptions.For<PWMChannel>();

    /// <summary>
    /// Bound used by OnTiltAngleChanged, which clamps TiltAngle to the range -85 to 85.
    /// </summary>
    public const decimal TiltAngleMax = 85m;

    [ObservableProperty] private EnumOption<ActuatorType> _actType;
    [ObservableProperty] private EnumOption<MotorType> _motorType;
    [ObservableProperty] private EnumOption<RotationDirection> _direction;
    [ObservableProperty] private EnumOption<PWMChannel> _pwmChannel;
    /// <summary>
    /// This is a plain field with no change notification. OnActTypeChanged compares against it to
    /// detect a switch away from Belt. The constructor writes _actType directly, so this field
    /// keeps the enum's default value until the first type change.
    /// </summary>
    private ActuatorType _prevActType;
    [ObservableProperty] private bool _isEtherCat;
    [ObservableProperty] private decimal _parkPosition;
    [ObservableProperty] private decimal _homingOffset;
    [ObservableProperty] private int _inputSlot;
    [ObservableProperty] private int _socket;
    [ObservableProperty] private bool _servoActiveHigh;
    [ObservableProperty] private bool _actuatorCheck;
    [ObservableProperty] private bool _isLegacy;
    [ObservableProperty] private bool _isSfxOrPtRig;

    /// <summary>
    /// Changing the leg base type also refreshes ActTypesForDevice, and OnLegBaseTypeChanged may
    /// switch a legacy row's type to match.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActTypesForDevice))]
    private ActuatorType _legBaseType;

    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private bool _isKinematic;
    [ObservableProperty] private decimal _mountAngle;
    [ObservableProperty] private bool _reversed;
    [ObservableProperty] private decimal _standbyAngle;
    [ObservableProperty] private decimal _tiltAngle;
    [ObservableProperty] private decimal _baseX;
    [ObservableProperty] private decimal _baseY;
    [ObservableProperty] private decimal _baseZ;
    [ObservableProperty] private decimal _topX;
    [ObservableProperty] private decimal _topY;
    [ObservableProperty] private decimal _topZ;
    [ObservableProperty] private bool _collCapsuleEnable;
    [ObservableProperty] private bool _collJointLimit;
    [ObservableProperty] private decimal _collConeBase;
    [ObservableProperty] private decimal _collConeTop;
    [ObservableProperty] private decimal _collAxisBase;
    [ObservableProperty] private decimal _collAxisTop;

    public EcMotorParamsVm EcParams { get; } = new EcMotorParamsVm();

    /// <summary>
    /// The starting CPR of 10000 matches what OnMotorTypeChanged assigns for AASD, which is the
    /// constructor's default motor type.
    /// </summary>
    [ObservableProperty] private decimal _encoderCpr = 10000m;
    [ObservableProperty] private decimal _electronicGear = 2m;
    [ObservableProperty] private decimal _gearboxRatio = 1m;
    [ObservableProperty] private decimal _leadScrewLength = 100m;
    [ObservableProperty] private decimal _leadScrewPitch = 5m;
    [ObservableProperty] private decimal _linearSafety = 5m;
    [ObservableProperty] private decimal _rotationRange = 180m;
    [ObservableProperty] private decimal _shutdownBackoff = 100m;
    [ObservableProperty] private decimal _beltRelease = 3000m;
    [ObservableProperty] private bool _enableParking = true;
    [ObservableProperty] private bool _homeOppositeRotation = true;
    [ObservableProperty] private bool _beltAutoHoming = true;
    [ObservableProperty] private decimal _crankLength = 180m;
    [ObservableProperty] private decimal _rodLength = 459m;
    [ObservableProperty] private decimal _middlePos = 459m;
    [ObservableProperty] private decimal _halfRange = 90m;
    [ObservableProperty] private decimal _collRadius = 30m;

    /// <summary>
    /// The constructor assigns backing fields rather than properties, so no change hooks run. For
    /// that reason IsEtherCat is computed here and UpdateImage is called by hand. Socket and
    /// InputSlot start at the zero-based slot, so Actuator 1 gets port 0.
    /// </summary>
    public ActuatorVm(int index)
    {
        Index = index;
        _actType = EnumOptions.Find(ActTypeOptions, ActuatorType.Linear);
        _motorType = EnumOptions.Find(MotorTypeOptions, Dashboard.Config.MotorType.AASD);
        _direction = EnumOptions.Find(DirectionOptions, RotationDirection.CW);
        _pwmChannel = EnumOptions.Find(PwmChannelOptions, PWMChannel.Ch1);
        _socket = index - 1;
        _inputSlot = index - 1;
        _isEtherCat = _motorType.Value == Dashboard.Config.MotorType.EtherCAT;
        UpdateImage();
    }

    /// <summary>1-based slot number (Actuator 1, 2, …).</summary>
    public int Index { get; }
    public string Title => $"Actuator {Index}";

    public IReadOnlyList<EnumOption<ActuatorType>> ActTypes => ActTypeOptions;
    public IReadOnlyList<EnumOption<MotorType>> MotorTypes => MotorTypeOptions;
    public IReadOnlyList<EnumOption<RotationDirection>> Directions => DirectionOptions;
    public IReadOnlyList<EnumOption<PWMChannel>> PwmChannels => PwmChannelOptions;

    /// <summary>Linear kinematics are not editable on SFX/PT rigs.</summary>
    public bool LinearKinEnabled => !IsSfxOrPtRig;

    /// <summary>Linear-kinematics table stays visible (but disabled) on SFX/PT rigs.</summary>
    public bool LinearKinTableEnabled => ShowLinearKin && LinearKinEnabled;

    /// <summary>Motor connect method is fixed by the device on legacy packs.</summary>
    public bool MotorTypeEnabled => !IsLegacy;

    /// <summary>The port/slave-id selector is fixed on legacy packs as well.</summary>
    public bool SocketControlEnabled => SocketEditable && !IsLegacy;
    /// <summary>
    /// On legacy packs, the servo field stays editable only for slot 1.
    /// </summary>
    public bool ServoFieldEnabled => !IsLegacy || Index == 1;
    public bool KinematicFlagEnabled => ShowKinematicFlag && !IsLegacy;

    /// <summary>
    /// Actuator type dropdown, narrowed on legacy devices to the leg's base type
    /// plus the belt types.
    /// </summary>
    public IReadOnlyList<EnumOption<ActuatorType>> ActTypesForDevice
    {
        // On non-legacy devices the full shared list is returned. Otherwise a new list is built on
        // each read and is not cached.
        get
        {
            if (!IsLegacy)
            {
                return ActTypeOptions;
            }

            var names = new List<EnumOption<ActuatorType>>()
            {
                // the leg's base type first
                EnumOptions.Find(ActTypeOptions, LegBaseType),
                EnumOptions.Find(ActTypeOptions, ActuatorType.Belt),
                EnumOptions.Find(ActTypeOptions, ActuatorType.InfiniteLoop),
            };

            // slot 7 also offers the belt-torque type
            if (Index == 7) names.Add(EnumOptions.Find(ActTypeOptions, ActuatorType.BeltTorque));

            return names;
        }
    }

    public bool MotorTableEnabled => ShowMotor && !IsLegacy;
    public bool ShutdownTableEnabled => ShowShutdownParking && !IsLegacy;
    public bool HomeTableEnabled => ShowHomeDirection && !IsLegacy;
    public bool PwmTableEnabled => ShowPwm && !IsLegacy;
    public bool ActuatorCheckTableEnabled => ShowActuatorCheck && !IsLegacy;
    public bool ServoTableEnabled => ShowServoActiveHigh && (!IsLegacy || Index == 1);

    /// <summary>
    /// Shorthand for the selected actuator type, used by most of the visibility rules below. It
    /// assumes ActType is set.
    /// </summary>
    private ActuatorType T => ActType.Value;
    private bool IsCustom => T == ActuatorType.Custom;

    /// <summary>Catalogue motor selection: servo data rows and the ball-screw radius.</summary>
    public bool UsesMotor => T is ActuatorType.Linear or ActuatorType.Rotating or ActuatorType.Custom
        or ActuatorType.PwmWind or ActuatorType.InfiniteLoop or ActuatorType.BeltTorque;
    public bool ShowMotor => UsesMotor;

    /// <summary>Servo amplifier port / EtherCAT slave id.</summary>
    public bool ShowSocket => UsesMotor;

    /// <summary>
    /// Custom rows always show the active-high flag. Other motor-driven types show it only for AASD
    /// or STEP_DIR motors.
    /// </summary>
    public bool ShowServoActiveHigh => IsCustom || (UsesMotor
        && (MotorType.Value == Dashboard.Config.MotorType.AASD || MotorType.Value == Dashboard.Config.MotorType.STEP_DIR));

    /// <summary>
    /// When no global check delegate is set, the check counts as enabled. The delegate's result is
    /// not observed, so the owner must call RaiseActuatorCheckVisibility after the global setting
    /// changes.
    /// </summary>
    public bool ShowActuatorCheck => (GlobalCheckEnabled?.Invoke() ?? true)
        && (IsCustom || T is ActuatorType.Linear or ActuatorType.Rotating or ActuatorType.InfiniteLoop);
    public Func<bool>? GlobalCheckEnabled { get; set; }
    public void RaiseActuatorCheckVisibility() => OnPropertyChanged(nameof(ShowActuatorCheck));

    /// <summary>Park position shown on motor-driven actuators other than belts, and on custom ones.</summary>
    public bool ShowShutdownParking => IsCustom || (UsesMotor && T != ActuatorType.Belt && T != ActuatorType.BeltTorque);
    public bool ShowHoming => ShowShutdownParking;
    public bool ShowHomeDirection => ShowHoming;

    public bool ShowLinear => IsCustom || T == ActuatorType.Linear;
    public bool ShowRotating => IsCustom || T == ActuatorType.Rotating;
    public bool ShowBelt => IsCustom || T == ActuatorType.Belt;
    public bool ShowPwm => IsCustom || T == ActuatorType.PwmWind;

    public bool ShowKinematicFlag => IsCustom || T is ActuatorType.Linear or ActuatorType.Rotating;
    /// <summary>
    /// These kinematic tables depend on IsKinematic as well as the type, which is why
    /// OnIsKinematicChanged reruns NotifyVisibility.
    /// </summary>
    public bool ShowLinearKin => IsCustom || (T == ActuatorType.Linear && IsKinematic);
    public bool ShowRotatingKin => IsCustom || (T == ActuatorType.Rotating && IsKinematic);
    public bool ShowKinematicsGroup => ShowKinematicFlag || ShowLinearKin || ShowRotatingKin;

    /// <summary>Row header toggles between Socket and Slave id.</summary>
    public string SocketLabel => MotorType.Value == Dashboard.Config.MotorType.EtherCAT ? "Slave id" : "Socket";

    public IReadOnlyList<EncoderOption> EncoderOptions => ActuatorOptionSets.Encoder;

    public bool IsEncoderCombo => MotorType.Value == Dashboard.Config.MotorType.EtherCAT;

    /// <summary>
    /// On legacy devices the encoder is editable whatever the motor. Otherwise it is editable only
    /// for STEP_DIR.
    /// </summary>
    public bool EncoderEditable => IsLegacy || MotorType.Value == Dashboard.Config.MotorType.STEP_DIR;
    public bool EncoderTableEnabled => ShowMotor && EncoderEditable;

    /// <summary>Encoder combo selection, bound to <see cref="EncoderCpr"/>.</summary>
    public EncoderOption SelectedEncoder
    {
        // Only this exact CPR maps to the second encoder option. Any other value, including the
        // 131072 default for EtherCAT, shows the first option.
        get => EncoderCpr == 16777216m
            ? EncoderOptions[1]
            : EncoderOptions[0];
        // A null selection from the combo is ignored. Writing EncoderCpr runs OnEncoderCprChanged,
        // which re-raises SelectedEncoder.
        set
        {
            if (value is not null)
            {
                EncoderCpr = value.Value;
            }
        }
    }

    /// <summary>Ports taken by other rows: port → (owning slot index, virtual).</summary>
    public Func<ActuatorVm, Dictionary<int, (int Index, bool Virtual)>>? UsedSocketsByOthers { get; set; }

    /// <summary>Asks the owner of a port to give it up for this row.</summary>
    public Action<ActuatorVm, int>? RequestSocketSwap { get; set; }

    /// <summary>
    /// Socket/slave-id choices for the selected motor type. Ports of virtual
    /// rows are hidden, ports of other rows are marked with their owner.
    /// </summary>
    public IReadOnlyList<SocketOption> SocketOptions
    {
        get
        {
            // A belt-torque row offers only one fixed port. It matches the Socket value of 6 that
            // OnActTypeChanged forces for this type.
            if (T == ActuatorType.BeltTorque)
            {
                return new[] { ActuatorOptionSets.ServoPorts[6] };
            }

            var sockets = ActuatorOptionSets.SocketsFor(MotorType.Value);

            // With no callback, or when no other row holds a port, the motor type's full list is
            // returned unchanged.
            var used = UsedSocketsByOthers?.Invoke(this);
            if (used == null || used.Count == 0)
            {
                return sockets;
            }

            // The row's own current port is always kept as is. Free ports are kept. Ports owned by
            // a non-virtual row are relabelled with the owner, and ports owned by virtual rows are
            // dropped. Example: Socket 2 with used {3:(4,false), 5:(6,true)} keeps 2, shows 3 with
            // " · Aktor 4" appended, and omits 5.
            var filtered = new List<SocketOption>(sockets.Count);
            foreach (var o in sockets)
            {
                if (o.Value == Socket)
                {
                    filtered.Add(o);
                }
                else if (!used.TryGetValue(o.Value, out var owner))
                {
                    filtered.Add(o);
                }
                else if (!owner.Virtual)
                {
                    filtered.Add(new SocketOption($"{o.Display} · Aktor {owner.Index}", o.Value));
                }
            }

            return filtered;
        }
    }

    /// <summary>The belt-torque type has a fixed port.</summary>
    public bool SocketEditable => T != ActuatorType.BeltTorque;

    public bool SocketCellEnabled => ShowSocket && SocketEditable && !IsLegacy;

    public SocketOption? SelectedSocket
    {
        // If the current Socket is not in the list, the first option is shown. For an empty list
        // the result is null.
        get => SocketOptions.FirstOrDefault(o => o.Value == Socket) ?? SocketOptions.FirstOrDefault();
        // The swap request runs before Socket changes, so the owner still sees this row's old port
        // while it reassigns the other row. Assigning Socket then raises SelectedSocket through
        // OnSocketChanged.
        set
        {
            if (value is null || value.Value == Socket) return;
            RequestSocketSwap?.Invoke(this, value.Value);
            Socket = value.Value;
        }
    }

    /// <summary>
    /// Call on motor changes: refreshes the port/id list.
    /// </summary>
    public void RefreshSocketCombo()
    {
        // SocketOptions is rebuilt on every read, so raising both names makes the combo fetch a
        // fresh list and selection. This is needed when another row's ports change.
        OnPropertyChanged(nameof(SocketOptions));
        OnPropertyChanged(nameof(SelectedSocket));
    }

    public IReadOnlyList<SlotOption> InputSlotOptions => ActuatorOptionSets.InputSlots;

    public SlotOption SelectedInputSlot
    {
        // An unknown InputSlot falls back to the first slot option for display, but the stored
        // InputSlot is left unchanged.
        get => InputSlotOptions.FirstOrDefault(o => o.Value == InputSlot) ?? InputSlotOptions[0];
        set
        {
            if (value is not null)
            {
                InputSlot = value.Value;
            }
        }
    }

    /// <summary>
    /// Raises every type- and kinematics-dependent computed property, because bindings cannot
    /// otherwise detect changes to expression-bodied members.
    /// </summary>
    private void NotifyVisibility()
    {
        OnPropertyChanged(nameof(ShowMotor));
        OnPropertyChanged(nameof(ShowSocket));
        OnPropertyChanged(nameof(ShowServoActiveHigh));
        OnPropertyChanged(nameof(ShowActuatorCheck));
        OnPropertyChanged(nameof(ShowShutdownParking));
        OnPropertyChanged(nameof(ShowHoming));
        OnPropertyChanged(nameof(ShowHomeDirection));
        OnPropertyChanged(nameof(ShowLinear));
        OnPropertyChanged(nameof(ShowRotating));
        OnPropertyChanged(nameof(ShowBelt));
        OnPropertyChanged(nameof(ShowPwm));
        OnPropertyChanged(nameof(ShowKinematicFlag));
        OnPropertyChanged(nameof(ShowLinearKin));
        OnPropertyChanged(nameof(ShowRotatingKin));
        OnPropertyChanged(nameof(ShowKinematicsGroup));
        OnPropertyChanged(nameof(LinearKinTableEnabled));
        OnPropertyChanged(nameof(EncoderTableEnabled));
        OnPropertyChanged(nameof(SocketEditable));
        OnPropertyChanged(nameof(SocketCellEnabled));
        OnPropertyChanged(nameof(MotorTableEnabled));
        OnPropertyChanged(nameof(ShutdownTableEnabled));
        OnPropertyChanged(nameof(HomeTableEnabled));
        OnPropertyChanged(nameof(PwmTableEnabled));
        OnPropertyChanged(nameof(ActuatorCheckTableEnabled));
        OnPropertyChanged(nameof(ServoTableEnabled));
        OnPropertyChanged(nameof(MotorTypeEnabled));
        OnPropertyChanged(nameof(SocketControlEnabled));
        OnPropertyChanged(nameof(KinematicFlagEnabled));
    }

    /// <summary>
    /// A null ActType clears the image instead of loading one.
    /// </summary>
    private void UpdateImage()
    {
        var type = ActType;
        Image = type is not null ? ActuatorImages.Load(type.Value) : null;
    }

    /// <summary>
    /// This reads as (Linear or Rotating) and IsKinematic, so a custom row never counts as a leg.
    /// </summary>
    public bool IsStewartLeg => T is ActuatorType.Linear or ActuatorType.Rotating && IsKinematic;

    /// <summary>
    /// The array order is the contract for CollRestore, which reads the same seven positions.
    /// Reordering one side without the other assigns wrong fields or throws on the casts.
    /// </summary>
    public object[] CollSnapshot() => new object[]
    {
        CollCapsuleEnable, CollRadius, CollJointLimit, CollConeBase, CollConeTop, CollAxisBase, CollAxisTop,
    };

    /// <summary>
    /// Expects an array from CollSnapshot. A shorter array throws IndexOutOfRangeException and a
    /// mismatched box throws InvalidCastException. Each assignment raises its own change
    /// notification.
    /// </summary>
    public void CollRestore(object[] s)
    {
        CollCapsuleEnable = (bool)s[0];
        CollRadius = (decimal)s[1];
        CollJointLimit = (bool)s[2];
        CollConeBase = (decimal)s[3];
        CollConeTop = (decimal)s[4];
        CollAxisBase = (decimal)s[5];
        CollAxisTop = (decimal)s[6];
    }

    public string TypeDisplay => ActType.Display;

    /// <summary>
    /// There are fifteen values in a fixed order that KinRestore mirrors index by index.
    /// IsKinematic comes first, so restoring it reruns NotifyVisibility before the geometry is
    /// written.
    /// </summary>
    public object[] KinSnapshot() => new object[]
    {
        IsKinematic, MountAngle, Reversed, StandbyAngle, BaseX, BaseY, BaseZ, TopX, TopY, TopZ,
        CrankLength, RodLength, MiddlePos, HalfRange, TiltAngle,
    };

    public void KinRestore(object[] s)
    {
        IsKinematic = (bool)s[0];
        MountAngle = (decimal)s[1];
        Reversed = (bool)s[2];
        StandbyAngle = (decimal)s[3];
        BaseX = (decimal)s[4];
        BaseY = (decimal)s[5];
        BaseZ = (decimal)s[6];
        TopX = (decimal)s[7];
        TopY = (decimal)s[8];
        TopZ = (decimal)s[9];
        CrankLength = (decimal)s[10];
        RodLength = (decimal)s[11];
        MiddlePos = (decimal)s[12];
        HalfRange = (decimal)s[13];
        TiltAngle = (decimal)s[14];
    }

    /// <summary>
    /// ActType and MotorType are copied first, and their hooks may overwrite Socket,
    /// HomeOppositeRotation and EncoderCpr. The later copies of HomeOppositeRotation and EncoderCpr
    /// then restore the source values. Socket, InputSlot, IsLegacy, IsSfxOrPtRig and LegBaseType
    /// are not copied, so the target keeps its own port and device flags.
    /// </summary>
    public void CopyValuesFrom(ActuatorVm s)
    {
        ActType = s.ActType;
        MotorType = s.MotorType;
        Direction = s.Direction;
        PwmChannel = s.PwmChannel;
        EncoderCpr = s.EncoderCpr;
        ElectronicGear = s.ElectronicGear;
        GearboxRatio = s.GearboxRatio;
        LeadScrewLength = s.LeadScrewLength;
        LeadScrewPitch = s.LeadScrewPitch;
        LinearSafety = s.LinearSafety;
        RotationRange = s.RotationRange;
        ParkPosition = s.ParkPosition;
        HomingOffset = s.HomingOffset;
        ShutdownBackoff = s.ShutdownBackoff;
        BeltRelease = s.BeltRelease;
        EnableParking = s.EnableParking;
        HomeOppositeRotation = s.HomeOppositeRotation;
        BeltAutoHoming = s.BeltAutoHoming;
        ServoActiveHigh = s.ServoActiveHigh;
        ActuatorCheck = s.ActuatorCheck;
        IsKinematic = s.IsKinematic;
        MountAngle = s.MountAngle;
        Reversed = s.Reversed;
        StandbyAngle = s.StandbyAngle;
        BaseX = s.BaseX;
        BaseY = s.BaseY;
        BaseZ = s.BaseZ;
        TopX = s.TopX;
        TopY = s.TopY;
        TopZ = s.TopZ;
        CrankLength = s.CrankLength;
        RodLength = s.RodLength;
        MiddlePos = s.MiddlePos;
        HalfRange = s.HalfRange;
        TiltAngle = s.TiltAngle;
        CollCapsuleEnable = s.CollCapsuleEnable;
        CollRadius = s.CollRadius;
        CollJointLimit = s.CollJointLimit;
        CollConeBase = s.CollConeBase;
        CollConeTop = s.CollConeTop;
        CollAxisBase = s.CollAxisBase;
        CollAxisTop = s.CollAxisTop;
        EcParams.CopyFrom(s.EcParams);
    }

    public override string ToString() => Title;

    /// <summary>
    /// Belt-torque pins the port to 6. Entering Belt clears HomeOppositeRotation, and leaving Belt
    /// sets it back to true. Example: Linear to Belt gives false, Belt to Rotating gives true, and
    /// Linear to Rotating leaves it unchanged. _prevActType is updated only after that comparison.
    /// </summary>
    partial void OnActTypeChanged(EnumOption<ActuatorType> value)
    {
        UpdateImage();
        OnPropertyChanged(nameof(TypeDisplay));
        if (value.Value == ActuatorType.BeltTorque)
        {
            Socket = 6;
        }

        if (value.Value == ActuatorType.Belt)
        {
            HomeOppositeRotation = false;
        }
        else if (_prevActType == ActuatorType.Belt)
        {
            HomeOppositeRotation = true;
        }

        _prevActType = value.Value;
        NotifyVisibility();
        OnPropertyChanged(nameof(SocketEditable));
        OnPropertyChanged(nameof(SocketCellEnabled));
        OnPropertyChanged(nameof(SocketOptions));
        OnPropertyChanged(nameof(SelectedSocket));
    }

    /// <summary>
    /// AASD always resets the CPR to 10000. EtherCAT keeps 16777216 and otherwise sets 131072.
    /// Other motor types keep their current CPR.
    /// </summary>
    partial void OnMotorTypeChanged(EnumOption<MotorType> value)
    {
        var type = value.Value;
        IsEtherCat = type == Dashboard.Config.MotorType.EtherCAT;
        if (type == Dashboard.Config.MotorType.AASD)
        {
            EncoderCpr = 10000m;
        }
        else if (type == Dashboard.Config.MotorType.EtherCAT && EncoderCpr != 16777216m)
        {
            EncoderCpr = 131072m;
        }

        // The highest zero-based port is 7 for EtherCAT and 6 for all other types. Example: Socket
        // 7 on EtherCAT becomes 6 when switched to AASD, and the Socket hook then refreshes
        // SelectedSocket.
        int maxSocket = (type == Dashboard.Config.MotorType.EtherCAT ? 8 : 7) - 1;
        if (Socket > maxSocket)
        {
            Socket = maxSocket;
        }

        OnPropertyChanged(nameof(ShowServoActiveHigh));
        OnPropertyChanged(nameof(SocketLabel));
        OnPropertyChanged(nameof(SocketOptions));
        OnPropertyChanged(nameof(SelectedSocket));
        OnPropertyChanged(nameof(IsEncoderCombo));
        OnPropertyChanged(nameof(EncoderEditable));
        OnPropertyChanged(nameof(EncoderTableEnabled));
        OnPropertyChanged(nameof(SelectedEncoder));
    }

    /// <summary>
    /// Keeps the encoder combo in step with direct CPR edits and with the CPR resets in
    /// OnMotorTypeChanged.
    /// </summary>
    partial void OnEncoderCprChanged(decimal value) => OnPropertyChanged(nameof(SelectedEncoder));

    /// <summary>
    /// Keeps the input-slot combo in step when InputSlot is set in code.
    /// </summary>
    partial void OnInputSlotChanged(int value) => OnPropertyChanged(nameof(SelectedInputSlot));

    /// <summary>
    /// Keeps the port combo in step when Socket is changed by a swap, a type change or a motor
    /// change.
    /// </summary>
    partial void OnSocketChanged(int value) => OnPropertyChanged(nameof(SelectedSocket));

    /// <summary>
    /// Every property that reads IsLegacy is raised here, including the narrowed type list and the
    /// encoder rule, which loosens on legacy devices.
    /// </summary>
    partial void OnIsLegacyChanged(bool value)
    {
        OnPropertyChanged(nameof(MotorTypeEnabled));
        OnPropertyChanged(nameof(SocketControlEnabled));
        OnPropertyChanged(nameof(SocketCellEnabled));
        OnPropertyChanged(nameof(ServoFieldEnabled));
        OnPropertyChanged(nameof(MotorTableEnabled));
        OnPropertyChanged(nameof(ShutdownTableEnabled));
        OnPropertyChanged(nameof(HomeTableEnabled));
        OnPropertyChanged(nameof(PwmTableEnabled));
        OnPropertyChanged(nameof(ActuatorCheckTableEnabled));
        OnPropertyChanged(nameof(ServoTableEnabled));
        OnPropertyChanged(nameof(ActTypesForDevice));
        OnPropertyChanged(nameof(KinematicFlagEnabled));
        OnPropertyChanged(nameof(EncoderEditable));
        OnPropertyChanged(nameof(EncoderTableEnabled));
    }

    partial void OnIsSfxOrPtRigChanged(bool value)
    {
        OnPropertyChanged(nameof(LinearKinEnabled));
        OnPropertyChanged(nameof(LinearKinTableEnabled));
    }

    /// <summary>
    /// Applies only to legacy rows whose type is Linear or Rotating, so belt types are left alone.
    /// Example: a legacy Linear row given base type Rotating becomes Rotating, and that runs
    /// OnActTypeChanged.
    /// </summary>
    partial void OnLegBaseTypeChanged(ActuatorType value)
    {
        if (IsLegacy && ActType.Value is ActuatorType.Linear or ActuatorType.Rotating && ActType.Value != value)
        {
            ActType = EnumOptions.Find(ActTypeOptions, value);
        }
    }

    partial void OnIsKinematicChanged(bool value) => NotifyVisibility();

    /// <summary>
    /// Clamps to plus or minus TiltAngleMax. Assigning TiltAngle here re-enters this hook with 85
    /// or -85, which passes both checks. Example: 90 becomes 85 and -100 becomes -85.
    /// </summary>
    partial void OnTiltAngleChanged(decimal value)
    {
        if (value > TiltAngleMax)
        {
            TiltAngle = TiltAngleMax;
            return;
        }

        if (value < -TiltAngleMax)
        {
            TiltAngle = -TiltAngleMax;
        }
    }
}
