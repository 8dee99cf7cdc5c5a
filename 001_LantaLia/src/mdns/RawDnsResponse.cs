/*
 * Pairs a received DNS packet's raw bytes with the sender's endpoint.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace mdns
{
  struct RawDnsResponse
  {
    public IPEndPoint peer;
    public byte[] data;
  }
}
