using System.Collections.Generic;
using System.Linq;
using Dashboard.Config;

namespace Dashboard.ViewModels.Config;

/// <summary>A combo entry of the encoder counts selection.</summary>
public sealed record EncoderOption(string Display, decimal Value)
{
	public override string ToString() => Display;
}

/// <summary>
/// A combo entry of a socket selection: Display "<socket> <n>" with the
/// 0-based socket value (Servo Port 1..7 = 0..6, Slave 1..8 = 0..7).
/// Two entries are equal when their values are equal.
/// </summary>
public sealed record SocketOption(string Display, int Value)
{
	/// <summary>
	/// Equality looks at Value only, so "Servo Port 3" and "Slave 3" are equal because both have
	/// value 2. This lets a selection persist when the socket list changes with the motor type.
	/// </summary>
	public bool Equals(SocketOption? other) => other is not null && Value == other.Value;

	/// <summary>
	/// The hash code must match Equals, so it uses Value alone.
	/// </summary>
	public override int GetHashCode() => Value;

	public override string ToString() => Display;
}

/// <summary>The input-slot selection: Slot 1..8 = 0..7.</summary>
public sealed record SlotOption(string Display, int Value)
{
	public override string ToString() => Display;
}

/// <summary>Option sets of the movement-actuator dialog.</summary>
public static class ActuatorOptionSets
{
	/// <summary>17/24-bit encoder feedback count (131072 / 16777216).</summary>
	public static readonly IReadOnlyList<EncoderOption> Encoder =
	[
		new("17-bit (131072)", 131072),
		new("24-bit (16777216)", 16777216)
	];

	/// <summary>The servo port selection (ports 1..7).</summary>
	public static readonly IReadOnlyList<SocketOption> ServoPorts =
		Enumerable.Range(0, 7).Select(i => new SocketOption($"Servo Port {i + 1}", i)).ToList();

	/// <summary>The EtherCAT slave selection (slaves 1..8).</summary>
	public static readonly IReadOnlyList<SocketOption> Slaves =
		Enumerable.Range(0, 8).Select(i => new SocketOption($"Slave {i + 1}", i)).ToList();

	/// <summary>The socket list matching the selected motor type.</summary>
	public static IReadOnlyList<SocketOption> SocketsFor(MotorType motor) =>
		motor == MotorType.EtherCAT ? Slaves : ServoPorts;

	/// <summary>The input-slot selection (Slot 1..8 = 0..7).</summary>
	public static readonly IReadOnlyList<SlotOption> InputSlots =
		Enumerable.Range(0, 8).Select(i => new SlotOption($"Slot {i + 1}", i)).ToList();
}
