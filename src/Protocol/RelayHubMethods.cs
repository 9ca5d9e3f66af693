/*
 * Names the hub methods a peer can call by string, with each constant's value equal to its own
 * name.
 */
namespace BraviNia.Shared.Protocol
{
	public static class RelayHubMethods
	{
		public const string RegisterAsClient = "RegisterAsClient";

		public const string ConnectToSession = "ConnectToSession";

		public const string RespondToConnectionRequest = "RespondToConnectionRequest";

		public const string SendFrame = "SendFrame";

		public const string SendInputEvent = "SendInputEvent";

		public const string SendChatMessage = "SendChatMessage";

		public const string EndSession = "EndSession";
	}
}
