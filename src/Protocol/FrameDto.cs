/*
 * Holds one JPEG-encoded frame with its width, height and capture time as UTC ticks.
 */
using System;

namespace BraviNia.Shared.Protocol
{
	public class FrameDto
	{
		public byte[] JpegBytes { get; set; } = Array.Empty<byte>();

		public int Width { get; set; }

		public int Height { get; set; }

		public long CapturedAtUtcTicks { get; set; }
	}
}
