/*
 * Call states in declared order, from Ringing to Ended.
 */
namespace BraviNia.Shared;

public enum CallStatus { Ringing, Accepted, Cancelled, Ended }
