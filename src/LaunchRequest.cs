/*
 * Defines the two launch requests passed over the pipe, and keeps a ticket value out of generated
 * record text.
 */
using System.Text;

namespace BraviNia.Shared;

public abstract record LaunchRequest
{
    public sealed record ByTicket(string Ticket) : LaunchRequest
    {
        protected override bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Ticket = ***");
            return true;
        }
    }
    public sealed record Activate : LaunchRequest;
}
