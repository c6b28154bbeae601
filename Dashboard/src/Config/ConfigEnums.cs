/*
 * Declares the configuration enumerations for actuator kinds, motor drive types, PWM channels, rig
 * models and rotation direction. Some members carry DescriptionAttribute text as a readable label,
 * and members without one have only their identifier.
 */
using System.ComponentModel;

namespace Dashboard.Config
{
    public enum ActuatorType
    {
        Linear,
        Rotating,
        Belt,
        /// <summary>
        /// BeltTorque is the only ActuatorType member with a Description. Its implicit value is 3,
        /// after Linear 0, Rotating 1 and Belt 2.
        /// </summary>
        [Description("Belt Torque")]
        BeltTorque,
        PwmWind,
        Analog,
        InfiniteLoop,
        Custom
    }

    public enum MotorType
    {
        AASD,
        EtherCAT,
        STEP_DIR
    }

    public enum PWMChannel
    {
        Ch1,
        Ch2,
    }

    public enum RigType
    {
        /// <summary>
        /// RigType values are explicit, so reordering members keeps their numbers. Values 19 and 20
        /// are unassigned, since the sequence jumps from 18 to 21.
        /// </summary>
        [Description("6dof Rotating Actuator")]
        RotatingActuator6Dof = 0,

        [Description("6dof Linear Actuator")]
        LinearActuator6Dof = 1,

        [Description("SFX 100")]
        SFX100 = 2,

        [Description("SFX 150")]
        SFX150 = 3,

        [Description("PT100 4 Act")]
        PT100_4Act = 4,

        [Description("PT100 4 Act TL")]
        PT100_4Act_TL = 5,

        [Description("PT100 4 Act TL SR")]
        PT100_4Act_TL_SR = 6,

        [Description("PT100 4 Act TL TL SR")]
        PT100_4Act_TL_TL_SR = 7,

        [Description("PT150 4 Act")]
        PT150_4Act = 8,

        [Description("PT150 4 Act TL")]
        PT150_4Act_TL = 9,

        [Description("PT150 4 Act TL SR")]
        PT150_4Act_TL_SR = 10,

        [Description("PT150 4 Act TL TL SR")]
        PT150_4Act_TL_TL_SR = 11,

        [Description("SFX 150 3 Act 2 front 1 back")]
        SFX150_3Act_2Front_1Back = 12,
        
        [Description("SFX 150 3 Act 2 back 1 front")]
        SFX150_3Act_2Back_1Front = 13,

        /// <summary>
        /// This Description text does not match the member name, so neither can be derived from the
        /// other.
        /// </summary>
        [Description("TaldaLor MK3")]
        JALNERA_MK3 = 14,

        [Description("TaldaLor MK3+EC")]
        JALNERA_MK3_EC = 15,

        [Description("MXP-Prime")]
        MXP_Prime = 16,

        [Description("MXP-Bumble")]
        MXP_Bumble = 17,

        [Description("VN-Motion 6dof")]
        VN_Motion_6Dof = 18,

        [Description("DR PS600")]
        DR_PS600 = 21,

        [Description("DR PS500")]
        DR_PS500 = 22,

        [Description("DR PS400")]
        DR_PS400 = 23,

        [Description("TaldaLor MK4")]
        JALNERA_MK4 = 24,

        [Description("Custom")]
        Custom = 99
    }

    public enum RotationDirection
    {
        /// <summary>
        /// Because CCW is 0, a default-initialized RotationDirection is CCW.
        /// </summary>
        CCW = 0,
        CW = 1
    }
}
