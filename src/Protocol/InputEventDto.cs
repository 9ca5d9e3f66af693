/*
 * Describes one remote mouse or keyboard event as a Type plus fields for normalized pointer
 * position, button, wheel delta and virtual key code.
 */
namespace BraviNia.Shared.Protocol
{
	public enum InputEventType
	{
		MouseMove,
		MouseButtonDown,
		MouseButtonUp,
		MouseWheel,
		KeyDown,
		KeyUp
	}

	public enum RemoteMouseButton
	{
		None,
		Left,
		Right,
		Middle
	}

	public class InputEventDto
	{
		public InputEventType Type { get; set; }

		public double NormalizedX { get; set; }

		public double NormalizedY { get; set; }

		public RemoteMouseButton Button { get; set; }

		public int WheelDelta { get; set; }

		public int VirtualKeyCode { get; set; }
	}
}
