/*
 * Defines plain data classes that System.Text.Json maps to and from JSON objects through explicit
 * property names. The groups are controller identity, setup values, speed and filter settings, rig
 * geometry, network settings, per-actuator settings, and the motor parameters that WebActuator
 * nests under ec_params. The classes hold no shared state and need no call order. Each attribute
 * string is the wire key, so renaming a C# property leaves the format unchanged, while editing an
 * attribute string changes it. Non-nullable numbers read 0 when their key is absent, but nullable
 * ones stay null, so consumers can tell a missing key from a zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dashboard.Config;

/// <summary>
/// Identity values are all nullable strings, so a missing key or a JSON null leaves the property
/// null rather than empty.
/// </summary>
public sealed class WebController
{
    [JsonPropertyName("product")]                              public string? Product { get; set; }
    [JsonPropertyName("product_serial")]                       public string? ProductSerial { get; set; }
    [JsonPropertyName("fw_version")]                           public string? FwVersion { get; set; }
    [JsonPropertyName("branding")]                             public string? Branding { get; set; }
    [JsonPropertyName("license")]                              public string? License { get; set; }
}

/// <summary>
/// Every setup value except MasterGain is an int. A JSON true/false or a fractional number sent for
/// any of them makes deserialization throw a JsonException, so flags travel as 0/1 numbers.
/// </summary>
public sealed class WebSetup
{
    [JsonPropertyName("emergency_mode")]                       public int EmergencyMode { get; set; }
    [JsonPropertyName("emergency_nc")]                         public int EmergencyNc { get; set; }
    [JsonPropertyName("extra01")]                              public int Extra01 { get; set; }
    [JsonPropertyName("extra02")]                              public int Extra02 { get; set; }
    [JsonPropertyName("brakedelay")]                           public int BrakeDelay { get; set; }
    [JsonPropertyName("startpos")]                             public int StartPos { get; set; }
    [JsonPropertyName("transitionspeed")]                      public int TransitionSpeed { get; set; }
    /// <summary>
    /// This is the only double in the group, so it alone accepts fractional values such as 0.75.
    /// Its companion MasterGainMax stays integral.
    /// </summary>
    [JsonPropertyName("mastergain")]                           public double MasterGain { get; set; }
    [JsonPropertyName("mastergain_max")]                       public int MasterGainMax { get; set; }
    [JsonPropertyName("servo_active_high")]                    public int ServoActiveHigh { get; set; }
    [JsonPropertyName("workhour_enabled")]                     public int WorkhourEnabled { get; set; }
    [JsonPropertyName("workhour_value")]                       public int WorkhourValue { get; set; }
    [JsonPropertyName("motortimeout")]                         public int MotorTimeout { get; set; }
    [JsonPropertyName("srs")]                                  public int Srs { get; set; }
    [JsonPropertyName("encoder")]                              public int Encoder { get; set; }
    [JsonPropertyName("actuator_check")]                       public int ActuatorCheck { get; set; }
    [JsonPropertyName("online_bt")]                            public int OnlineBt { get; set; }
    [JsonPropertyName("rgblcd")]                               public int RgbLcd { get; set; }
    [JsonPropertyName("ethercat")]                             public int EtherCat { get; set; }
    [JsonPropertyName("simpleshutdown")]                       public int SimpleShutdown { get; set; }
}

/// <summary>
/// Speed and filter settings are integral ints with no range checks here. filter_type is an integer
/// code whose meanings this class does not define.
/// </summary>
public sealed class WebSpeed
{
    [JsonPropertyName("cal_speed")]                            public int CalSpeed { get; set; }
    [JsonPropertyName("low_speed")]                            public int LowSpeed { get; set; }
    [JsonPropertyName("high_speed")]                           public int HighSpeed { get; set; }
    [JsonPropertyName("adapt_freq")]                           public int AdaptFreq { get; set; }
    [JsonPropertyName("filter_type")]                          public int FilterType { get; set; }
    [JsonPropertyName("filter_size")]                          public int FilterSize { get; set; }
    [JsonPropertyName("spike_strength")]                       public int SpikeStrength { get; set; }
    [JsonPropertyName("spike_window")]                         public int SpikeWindow { get; set; }
    [JsonPropertyName("spike_smooth")]                         public int SpikeSmooth { get; set; }
    /// <summary>
    /// This property starts null. If input_assign is absent it stays null, and if present it takes
    /// whatever length the JSON array has, with no fixed size.
    /// </summary>
    [JsonPropertyName("input_assign")]                         public int[] InputAssign { get; set; } = null!;
}

/// <summary>
/// Holds rig geometry as integers in whatever units the sender uses. The cor_* values are nullable,
/// so an absent key can be told apart from an explicit zero.
/// </summary>
public sealed class WebRig
{
    /// <summary>
    /// WhenWritingDefault drops cbor_schema_version from the output while the value is 0, so a
    /// freshly built WebRig serializes without this key. Reading is unaffected, and an absent key
    /// yields 0.
    /// </summary>
    [JsonPropertyName("cbor_schema_version")]                  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CborSchemaVersion { get; set; }

    /// <summary>
    /// These keys keep their mixed casing, such as DOFSystem and Base_L3, exactly as the wire
    /// spells them. Changing the attribute text changes the key that is matched.
    /// </summary>
    [JsonPropertyName("DOFSystem")]                            public int DOFSystem { get; set; }
    [JsonPropertyName("ActuatorCount")]                        public int ActuatorCount { get; set; }
    [JsonPropertyName("Base_L3")]                              public int Base_L3 { get; set; }
    [JsonPropertyName("Base_L4")]                              public int Base_L4 { get; set; }
    [JsonPropertyName("Platt_L1")]                             public int Platt_L1 { get; set; }
    [JsonPropertyName("Platt_L2")]                             public int Platt_L2 { get; set; }
    [JsonPropertyName("crank")]                                public int Crank { get; set; }
    [JsonPropertyName("cJoint")]                               public int CJoint { get; set; }
    [JsonPropertyName("crank_standbye")]                       public int CrankStandbye { get; set; }
    [JsonPropertyName("tl_axis_in_Y")]                         public int TlAxisInY { get; set; }
    /// <summary>
    /// The wire keys spell out fixed and moving joint coordinates, while the properties shorten
    /// them to Fix and Mov. The attribute string, not the property name, is what deserialization
    /// matches.
    /// </summary>
    [JsonPropertyName("tl_front_fixed_joint_x")]               public int TlFrontFixX { get; set; }
    [JsonPropertyName("tl_front_fixed_joint_y")]               public int TlFrontFixY { get; set; }
    [JsonPropertyName("tl_front_moving_joint_x")]              public int TlFrontMovX { get; set; }
    [JsonPropertyName("tl_front_moving_joint_y")]              public int TlFrontMovY { get; set; }
    [JsonPropertyName("tl_rear_fixed_joint_x")]                public int TlRearFixX { get; set; }
    [JsonPropertyName("tl_rear_fixed_joint_y")]                public int TlRearFixY { get; set; }
    [JsonPropertyName("tl_rear_moving_joint_x")]               public int TlRearMovX { get; set; }
    [JsonPropertyName("tl_rear_moving_joint_y")]               public int TlRearMovY { get; set; }
    [JsonPropertyName("surge_fixed_joint_x")]                  public int SurgeFixX { get; set; }
    [JsonPropertyName("surge_fixed_joint_y")]                  public int SurgeFixY { get; set; }
    [JsonPropertyName("surge_moving_joint_x")]                 public int SurgeMovX { get; set; }
    [JsonPropertyName("surge_moving_joint_y")]                 public int SurgeMovY { get; set; }
    [JsonPropertyName("xy_orientation")]                       public int XyOrientation { get; set; }

    /// Optional on the wire.
    [JsonPropertyName("cor_x_sway")]                           public int? CorXSway { get; set; }
    /// Optional on the wire.
    [JsonPropertyName("cor_y_surge")]                          public int? CorYSurge { get; set; }
    /// Optional on the wire.
    [JsonPropertyName("cor_z_heave")]                          public int? CorZHeave { get; set; }

    /// <summary>
    /// These six values are doubles, unlike the three integer cor_* fields above. Each C# name
    /// swaps the wire axis letter for a direction word, for example cor_pitch_y becomes
    /// CorPitchFwd, so go by the attribute when mapping.
    /// </summary>
    [JsonPropertyName("cor_pitch_y")]                          public double? CorPitchFwd { get; set; }
    [JsonPropertyName("cor_pitch_z")]                          public double? CorPitchUp { get; set; }
    [JsonPropertyName("cor_roll_x")]                           public double? CorRollSide { get; set; }
    [JsonPropertyName("cor_roll_z")]                           public double? CorRollUp { get; set; }
    [JsonPropertyName("cor_yaw_x")]                            public double? CorYawSide { get; set; }
    [JsonPropertyName("cor_yaw_y")]                            public double? CorYawFwd { get; set; }

    /// <summary>
    /// This value is computed and never serialized, because JsonIgnore keeps it off the wire in
    /// both directions. It is true when at least one of the six double cor_* values was supplied. A
    /// payload with only cor_yaw_x gives true. A payload with only cor_x_sway, cor_y_surge and
    /// cor_z_heave gives false, because those three are not checked.
    /// </summary>
    [JsonIgnore] public bool HasPerAxisCor =>
        CorPitchFwd.HasValue || CorPitchUp.HasValue ||
        CorRollSide.HasValue || CorRollUp.HasValue ||
        CorYawSide.HasValue  || CorYawFwd.HasValue;

    /// <summary>
    /// This defaults to six zeros, so an absent crankAngle still yields a length-6 array. A JSON
    /// array on the wire replaces the default with whatever length it carries, so four entries give
    /// a length-4 array.
    /// </summary>
    [JsonPropertyName("crankAngle")]                           public int[] CrankAngle { get; set; } = new int[6];
    /// <summary>
    /// This uses the same reversed key as WebActuator.Reversed but holds an int array here, against
    /// a single int there. Copying between rig and actuator JSON must convert between the two
    /// shapes.
    /// </summary>
    [JsonPropertyName("reversed")]                             public int[] Reversed { get; set; } = new int[6];
}

/// <summary>
/// Address fields are plain strings with no format check, so any text, including an empty string,
/// passes through unchanged. Ports are ints that default to 0 when absent.
/// </summary>
public sealed class WebNetwork
{
    [JsonPropertyName("dhcp_enabled")]                         public int DhcpEnabled { get; set; }
    [JsonPropertyName("ip")]                                   public string? Ip { get; set; }
    [JsonPropertyName("netmask")]                              public string? Netmask { get; set; }
    [JsonPropertyName("gateway")]                              public string? Gateway { get; set; }
    [JsonPropertyName("dns")]                                  public string? Dns { get; set; }
    /// <summary>
    /// No range check applies here, so a value outside 0–65535 is accepted on read.
    /// </summary>
    [JsonPropertyName("udp_port")]                             public int UdpPort { get; set; }
    [JsonPropertyName("multicast_ip")]                         public string? MulticastIp { get; set; }
    [JsonPropertyName("multicast_port")]                       public int MulticastPort { get; set; }
}

/// <summary>
/// Holds settings for one actuator. Most fields are ints that fall back to 0 when missing. Several
/// are nullable so an absent key stays null, and ActuatorMax and HomeOppositeRotation carry
/// non-zero initializers.
/// </summary>
public sealed class WebActuator
{
    [JsonPropertyName("act_index")]                            public int ActIndex { get; set; }
    [JsonPropertyName("act_Actuators")]                        public int ActActuators { get; set; }
    /// <summary>
    /// This is initialized to 8, so a payload without actuator_max reads back as 8, not 0, and a
    /// new instance serializes 8.
    /// </summary>
    [JsonPropertyName("actuator_max")]                         public int ActuatorMax { get; set; } = 8;
    [JsonPropertyName("rig_type")]                             public int RigType { get; set; }
    [JsonPropertyName("encoder_cpr")]                          public int EncoderCpr { get; set; }
    [JsonPropertyName("gear_pn98")]                            public int GearPn98 { get; set; }
    [JsonPropertyName("gearbox_ratio")]                        public int GearboxRatio { get; set; }
    [JsonPropertyName("rot_range")]                            public int RotRange { get; set; }
    [JsonPropertyName("direction")]                            public int Direction { get; set; }
    [JsonPropertyName("ls_length")]                            public int LsLength { get; set; }
    [JsonPropertyName("ls_pitch")]                             public int LsPitch { get; set; }
    [JsonPropertyName("ls_safety")]                            public int LsSafety { get; set; }
    [JsonPropertyName("park_position")]                        public int ParkPosition { get; set; }
    [JsonPropertyName("park_enable")]                          public int ParkEnable { get; set; }
    [JsonPropertyName("actuator_offset")]                      public int ActuatorOffset { get; set; }
    /// <summary>
    /// Unlike the surrounding ints, this is nullable, so a missing act_type stays null instead of
    /// becoming 0.
    /// </summary>
    [JsonPropertyName("act_type")]                             public int? ActType { get; set; }
    [JsonPropertyName("infinite_loop")]                        public int InfiniteLoop { get; set; }
    [JsonPropertyName("belt")]                                 public int Belt { get; set; }
    [JsonPropertyName("belt_torque")]                          public int BeltTorque { get; set; }
    [JsonPropertyName("belt_autohome")]                        public int BeltAutohome { get; set; }
    [JsonPropertyName("belt_retreat")]                         public int BeltRetreat { get; set; }
    [JsonPropertyName("shutdown_backoff")]                     public int ShutdownBackoff { get; set; }
    /// <summary>
    /// This defaults to 1, so omitting home_opposite_rotation gives 1. A sender must send 0
    /// explicitly to get 0.
    /// </summary>
    [JsonPropertyName("home_opposite_rotation")]               public int HomeOppositeRotation { get; set; } = 1;
    [JsonPropertyName("is_kinematic")]                         public int IsKinematic { get; set; }
    [JsonPropertyName("crank_length")]                         public int CrankLength { get; set; }
    [JsonPropertyName("rod_length")]                           public int RodLength { get; set; }
    [JsonPropertyName("middle_pos")]                           public int MiddlePos { get; set; }
    [JsonPropertyName("half_range")]                           public int HalfRange { get; set; }
    [JsonPropertyName("mount_angle")]                          public int MountAngle { get; set; }
    /// <summary>
    /// The key matches WebRig's reversed, but here it is a single int. Deserializing a JSON array
    /// into it throws.
    /// </summary>
    [JsonPropertyName("reversed")]                              public int Reversed { get; set; }
    [JsonPropertyName("standby_angle")]                        public int StandbyAngle { get; set; }
    [JsonPropertyName("tilt_angle")]                           public int TiltAngle { get; set; }
    [JsonPropertyName("base_x")]                               public int BaseX { get; set; }
    [JsonPropertyName("base_y")]                               public int BaseY { get; set; }
    [JsonPropertyName("base_z")]                               public int BaseZ { get; set; }
    [JsonPropertyName("top_x")]                                public int TopX { get; set; }
    [JsonPropertyName("top_y")]                                public int TopY { get; set; }
    [JsonPropertyName("top_z")]                                public int TopZ { get; set; }
    /// <summary>
    /// These share keys with WebSetup fields such as servo_active_high and actuator_check but are
    /// separate values. Null here means the key was not sent.
    /// </summary>
    [JsonPropertyName("servo_active_high")]                    public int? ServoActiveHigh { get; set; }
    [JsonPropertyName("actuator_check")]                       public int? ActuatorCheck { get; set; }
    [JsonPropertyName("input_slot")]                           public int? InputSlot { get; set; }
    [JsonPropertyName("socket")]                               public int? Socket { get; set; }
    [JsonPropertyName("pwm_channel")]                          public int? PwmChannel { get; set; }
    [JsonPropertyName("motor_type")]                           public int? MotorType { get; set; }
    /// <summary>
    /// Unlike the nullable fields around it, isEthercat is a plain int, so an absent key reads as
    /// 0.
    /// </summary>
    [JsonPropertyName("isEthercat")]                           public int IsEthercat { get; set; }
    [JsonPropertyName("coll_act_enable")]                      public int? CollActEnable { get; set; }
    [JsonPropertyName("coll_radius")]                          public int? CollRadius { get; set; }
    [JsonPropertyName("joint_limit_enable")]                   public int? JointLimitEnable { get; set; }
    [JsonPropertyName("joint_cone_base")]                      public int? JointConeBase { get; set; }
    [JsonPropertyName("joint_cone_top")]                       public int? JointConeTop { get; set; }
    [JsonPropertyName("joint_axis_base")]                      public int? JointAxisBase { get; set; }
    [JsonPropertyName("joint_axis_top")]                       public int? JointAxisTop { get; set; }
    /// <summary>
    /// This is an optional map with arbitrary string keys and is null when ec_gains is absent. Each
    /// value must be an integral JSON number within Int32 range.
    /// </summary>
    [JsonPropertyName("ec_gains")]                             public Dictionary<string, int>? EcGains { get; set; }
    /// <summary>
    /// This is initialized to an empty parameter set, so an absent ec_params still yields an object
    /// with every field at 0 rather than null.
    /// </summary>
    [JsonPropertyName("ec_params")]                            public WebEcMotorParams EcParams { get; set; } = new();
}

/// <summary>
/// This class sits nested under WebActuator's ec_params. Its wire keys are camelCase, unlike the
/// snake_case keys used in most of the other classes.
/// </summary>
public sealed class WebEcMotorParams
{
    [JsonPropertyName("maxTorque")]                            public int MaxTorque { get; set; }
    [JsonPropertyName("posTorqueLimit")]                       public int PosTorqueLimit { get; set; }
    [JsonPropertyName("negTorqueLimit")]                       public int NegTorqueLimit { get; set; }
    /// <summary>
    /// This is a long rather than an int, so values above 2,147,483,647 deserialize here, while the
    /// int fields in this class throw on such numbers.
    /// </summary>
    [JsonPropertyName("excessivePosDev")]                      public long ExcessivePosDev { get; set; }
    [JsonPropertyName("follErrTimeout")]                       public int FollErrTimeout { get; set; }
    [JsonPropertyName("minPosLimit")]                          public int MinPosLimit { get; set; }
    [JsonPropertyName("maxPosLimit")]                          public int MaxPosLimit { get; set; }
    /// <summary>
    /// This is also a long, so it accepts values beyond the Int32 range, such as 3000000000.
    /// </summary>
    [JsonPropertyName("maxSpeed")]                             public long MaxSpeed { get; set; }
    [JsonPropertyName("autoTuneMode")]                         public int AutoTuneMode { get; set; }
    [JsonPropertyName("stiffnessLevel")]                       public int StiffnessLevel { get; set; }
    [JsonPropertyName("inertiaLoad")]                          public int InertiaLoad { get; set; }
    /// <summary>
    /// This is separate from WebActuator's own direction. One sits at actuator level and this one
    /// sits inside ec_params, and neither is derived from the other here.
    /// </summary>
    [JsonPropertyName("direction")]                            public int Direction { get; set; }
    [JsonPropertyName("homeTorque")]                           public int HomeTorque { get; set; }
}
