/*
 * IPv4 address filter that tests whether an address falls in a network given as an address plus a
 * prefix length or mask, and a helper listing the local host's addresses.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace rallavio.utils
{
    // это предикат на проверку IP-адреса
    public class cIPv4filter
    {
        IPAddress _addr;
        ulong _ulMask = 0xFFFFFFFF;
        int _nMask = 32;

        // соответствует ли адрес addr_ фильтру
        public bool match(IPAddress addr_)
        {
            // Reversing the network-order bytes gives the numeric address on a little-endian
            // machine, so the mask keeps the leading prefix bits.
            UInt32 a = BitConverter.ToUInt32(addr_.GetAddressBytes().Reverse().ToArray(), 0);
            UInt32 m = BitConverter.ToUInt32(_addr.GetAddressBytes().Reverse().ToArray(), 0);
            return (m & _ulMask) == (a & _ulMask);
        }

        public cIPv4filter(String sFilter_)
        {
            String[] arsAddr = sFilter_.Split('/');

            _addr = IPAddress.Parse(arsAddr[0]);
            if (arsAddr.Length > 1)
            {
                _nMask = int.Parse(arsAddr[1]);
                if (_nMask < 0 || _nMask > 32)
                {
                    throw new FormatException("Размер маски некорректен.");
                }
                // E.g. /24 gives -1 << 8, which is 0xFFFFFF00; /0 is handled apart because C#
                // masks an int shift count of 32 to 0, which would leave all bits set.
                _ulMask = _nMask == 0 ? 0 : (uint)(-1 << (32 - _nMask));
            }
        }

        public cIPv4filter(IPAddress addr_, ulong ulMask_)
        {
            _addr = addr_; _ulMask = ulMask_ & 0xFFFFFFFF; _nMask = 0;
            uint uMask = (uint)_ulMask;
            // Counts shifts until the mask is empty, which is 32 minus the position of the lowest
            // set bit; 0xFFFFFF00 gives 24.
            while (uMask != 0) { ++_nMask; uMask <<= 1; }
        }

        public cIPv4filter(IPAddress addr_, int nMask_)
        { _addr = addr_; _nMask = nMask_; _ulMask = _nMask == 0 ? 0 : (uint)(-1 << (32 - _nMask)); }

        public cIPv4filter(IPAddress addr_)
        { _addr = addr_; }

        public override string ToString()
        {
            return _ulMask == 0xFFFFFFFF ? _addr.ToString() : string.Format("{0}/{1}", _addr, _nMask);
        }
    }

    public static class net
    {
        public static IPAddress[] getAllLocalIPs() { return Dns.GetHostEntry(Dns.GetHostName()).AddressList; }
    }
}
