/*
 * Contract for objects that are handed Announce messages through AnnounceReceived.
 */
using rallavio.aip;

namespace rallavio.unitman
{
    public interface IAnnouce
    {
        void AnnounceReceived(Announce msg_);
    }
}
