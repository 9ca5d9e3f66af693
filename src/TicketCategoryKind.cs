/*
 * Ticket category kinds, numbered implicitly from zero in declared order.
 */
namespace BraviNia.Shared;

public enum TicketCategoryKind
{
    BraviNia,
    WalkIn,
    Workshop,

    CallOut,
    General,

    Recurring
}
