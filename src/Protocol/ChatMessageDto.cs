/*
 * Carries one chat message, with its send time stored as UTC ticks.
 */
namespace BraviNia.Shared.Protocol
{
	public class ChatMessageDto
	{
		public string SenderName { get; set; } = string.Empty;

		public string Text { get; set; } = string.Empty;

		public long SentAtUtcTicks { get; set; }
	}
}
