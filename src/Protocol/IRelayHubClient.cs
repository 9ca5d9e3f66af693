/*
 * Declares the callbacks the relay hub can invoke on a connected peer: the request, accept and
 * deny handshake, frame, input and chat delivery, and session ending notices.
 */
using System.Threading.Tasks;

namespace BraviNia.Shared.Protocol
{
	public interface IRelayHubClient
	{
		Task ConnectionRequested(string technicianDisplayName);

		Task ConnectionAccepted(string clientMachineName);

		Task ConnectionDenied();

		Task ReceiveFrame(FrameDto frame);

		Task ReceiveInputEvent(InputEventDto inputEvent);

		Task ReceiveChatMessage(ChatMessageDto message);

		Task PeerDisconnected();

		Task SessionEnded(string reason);

		Task ErrorOccurred(string message);
	}
}
