/*
 * Builds IPv4 masks from a host bit count, and compares two addresses under a mask byte by byte; a
 * mask from CreateByHostBitLength can go straight into IsInSameSubnet.
 */
using System;
using System.Net;

namespace TorviVia.Net
{
    public static class SubnetMask
    {
        /// <summary>
        /// IPv4 mask whose lowest hostBitLength bits are zero, e.g. 8 gives 255.255.255.0.
        /// </summary>
        public static IPAddress CreateByHostBitLength(int hostBitLength)
        {
            // The shift is skipped at 32 and above because C# masks a uint shift count to five
            // bits, so uint.MaxValue << 32 would stay all ones. E.g. 8 gives 0xFFFFFF00.
            uint mask = hostBitLength >= 32 ? 0 : uint.MaxValue << hostBitLength;
            byte[] bytes = BitConverter.GetBytes(mask);
            // BitConverter gives the bytes in machine order, and IPAddress expects the most
            // significant byte first, so little-endian machines reverse them.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return new IPAddress(bytes);
        }
    }

    public static class IPAddressExtensions
    {
        /// <summary>
        /// Addresses of different families are never in the same subnet.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress other, IPAddress mask)
        {
            byte[] first = address.GetAddressBytes();
            byte[] second = other.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            if (first.Length != second.Length || first.Length != maskBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < first.Length; i++)
            {
                if ((first[i] & maskBytes[i]) != (second[i] & maskBytes[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
