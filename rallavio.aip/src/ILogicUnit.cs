/*
 * Contract for a logic unit: an identifier plus queue slots that its host fills in or clears.
 */
using rallavio.utils;

namespace rallavio.aip
{
  public interface ILogicUnit
  {
    UnitID                          ID           { get; }
    IReadOnlyQueue<Message>         Incoming     { get; set; }
    IWriteOnlyQueue<Message>        Outgoing     { get; set; }
    IReadOnlyQueue<Failure>         NotDelivered { get; set; }
  }
}
