using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;

namespace mdns
{
    public static class Finder
    {
        public struct Source
        {
            public string group_name;
            public string name;
            public string ip;
            public string format;
            public ushort port;
        }


        public static void ExtractFormat(string sourceName, ref string name, ref string format)
        {
            int iFormatStart = sourceName.IndexOf('(');
            if (iFormatStart >= 0)
            {
                int iFormatEnd = sourceName.IndexOf(')', iFormatStart);
                if (iFormatEnd >= 0)
                {
                    // Text before "(" becomes the name with trailing spaces removed. The text
                    // between the brackets, trimmed, becomes the format.
                    name = sourceName.Substring(0, iFormatStart).TrimEnd();
                    format = sourceName.Substring(iFormatStart + 1, iFormatEnd - iFormatStart - 1).Trim();
                }                
            }
            // If nothing is left before "(", as in "(HD)", the whole source name is used as the
            // name.
            if (name.Length == 0)
            {
                name = sourceName;
            }
        }
    }

    internal static class Query
    {
        /// <summary>
        /// DNS header: id, flags, then the question, answer, authority and additional counts, each
        /// two bytes big-endian.
        /// </summary>
        public static readonly byte[] Header = { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        public static readonly byte[] Footer = { 0, 12, 0, 1};

        public struct Record
        {
            public ushort type;
            public ulong pos;
            public ulong len;
            public string name;
        }

        public struct Response
        {
            public IPEndPoint peer;
            public ushort qtype;
            public string qname;
            public byte[] data;
            public List<Record> records;
        }
    }

    public class Mdns : IDisposable
    {
        public event Action<List<Finder.Source>> OnSources;

        bool isDisposed = false;
        bool isRunning = false;
        Thread thread = null;
        const string MdnsNDIQuery = "_meldefen._tcp.local";
        /// <summary>
        /// 0x8400 means a response with the authoritative-answer bit set. Any other flags word
        /// rejects the packet.
        /// </summary>
        const ushort MdnsResponseFlag = 0x8400;
        private static readonly ulong MdnsRecordHeaderLength = 12;
        const byte MdnsOffsetToken = 0xC0;
        public static IPAddress QueryAddress = IPAddress.Broadcast;

        //-------------------------------------------------------
        // Public
        //-------------------------------------------------------
        public bool Start()
        {
            // Calling Start again while the thread exists starts nothing and still returns true.
            if(thread == null)
            {
                thread = new Thread(FindSourcesThread);
                isRunning = true;
                thread.Start();
            }
            return thread != null;
        }

        public bool Stop()
        {
            if(thread != null)
            {
                // The thread only sees this flag between sleeps or after a scan, so the Join below
                // can block for up to 500 ms, or for the whole 5 second receive window.
                isRunning = false;  // Stop running thread
                Thread temp = thread;   // Claim thread and clear master thread variable
                thread = null;
                temp.Join();        // Join and wait for thread to exit
            }
            return thread == null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    Stop();
                }
                isDisposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //-------------------------------------------------------
        // Background thread - Periodically scans for sources
        // and reports them to listeners.
        //-------------------------------------------------------
        private void FindSourcesThread()
        {
            // The query bytes do not change between scans, so they are built once for the life of
            // the thread.
            byte[] query = BuildQuery(MdnsNDIQuery);
            // Delay counts 500 ms sleeps. Starting it at 60 makes the first pass scan at once, and
            // 60 sleeps make about 30 seconds between scans. The scan itself adds at least 5
            // seconds of receiving, so the real period is about 35 seconds.
            int delay = 60; // Try to scan on first loop
            while (isRunning)
            {
                if(delay == 60)
                {
                    delay = 0;
                    // A new socket is made for every scan and disposed after it, so no socket is
                    // held open during the wait.
                    using (UdpClient socket = CreateSocket())
                    {
                        // isRunning is checked again because Stop may have been called while the
                        // socket was being created.
                        if (socket != null && isRunning)
                        {
                            // This can be null if the send or the receive fails, and listeners are
                            // still invoked with that null.
                            List<Finder.Source> sources = SearchAndUpdateSources(socket, query);
                            // Call the sources update function
                            OnSources?.Invoke(sources);                            
                        }
                    }
                }
                else
                {
                    ++delay;
                    Thread.Sleep(500);  // Sleep for up to 30 seconds before creating a new socket and scanning
                }
            }
        }

        //-------------------------------------------------------
        // Helper Functions
        //-------------------------------------------------------

        public static List<Finder.Source> FindSources()
        {
            using (UdpClient socket = CreateSocket())
            {
                if (socket != null)
                {
                    return SearchAndUpdateSources(socket, BuildQuery(MdnsNDIQuery));
                }
            }
            return null;
        }

        //-------------------------------------------------------
        /// <summary>
        /// Sends a message to the broadcast IP address and port
        /// </summary>
        /// <returns>True if the query was sent successfully, false otherwise.</returns>
        //-------------------------------------------------------
        private static bool UdpBroadcast(UdpClient socket, byte[] data)
        {
            // The socket is never bound to 5353, so replies arrive at the ephemeral port it sent
            // from, and ReceiveMdnsResponse reads them from there.
            return (socket.Send(data, data.Length, new IPEndPoint(QueryAddress, 5353 /*mDNS port*/)) >= 0);
        }

        //-------------------------------------------------------
        /// <summary>
        /// Receives responses from the broadcast until the timeout expires
        /// </summary>
        /// <returns>A list of <see cref="RawDnsResponse">payload and source address pairs</see></returns>
        //-------------------------------------------------------
        private static List<RawDnsResponse> ReceiveMdnsResponse(UdpClient socket, TimeSpan scanTime)
        {
            List<RawDnsResponse> discovered = new List<RawDnsResponse>();
            var s = new Stopwatch();
            s.Start();
            try
            {
                do
                {
                    // Each wait may use the whole scan time. An unfinished receive is left pending
                    // when the window closes, and the disposed socket ends it.
                    var receiveTask = socket.ReceiveAsync();
                    receiveTask.Wait(scanTime);
                    if (receiveTask.IsCompleted)
                    {
                        discovered.Add(new RawDnsResponse()
                        {
                            peer = receiveTask.Result.RemoteEndPoint,
                            data = receiveTask.Result.Buffer
                        });
                    }
                }
                while (s.Elapsed < scanTime);
                // Any exception gives null rather than a partial list. Callers treat null as a
                // failed scan.
                return discovered;
            }
            catch (Exception)
            {
                /* Catch any exceptions that we can't handle and exit gracefully */ 
                return null;
            }           
        }

        private static ushort NToH(ushort self)
        {
            // ReadU16 builds the value low byte first. Swapping it here gives the big-endian field
            // value on a little-endian host.
            return (ushort)IPAddress.NetworkToHostOrder((short)self);
        }

        //-------------------------------------------------------
        /// <summary>
        /// Reads a domain name from a memory stream
        /// </summary>
        /// <returns>The name of the interface</returns>
        //-------------------------------------------------------
        private static string ReadDomainName(MemoryStream ins)
        {
            var result = new StringBuilder();
            for (;;)
            {
                int next = ins.ReadByte();
                // A truncated name gives an empty string, which callers treat as a parse failure.
                if (next < 0) return (string.Empty);
                byte[] nextSlice = new byte[next];
                if (ins.Read(nextSlice, 0, nextSlice.Length) < next) return (string.Empty);
                // The zero-length terminator label is read before this check, so the stream ends
                // just past it.
                if (next == 0) break;
                if (result.Length > 0)
                {
                    result.Append('.');
                }
                // Labels are joined with dots, so the bytes 8 "_meldefen" 4 "_tcp" 5 "local" 0
                // read back as "_meldefen._tcp.local".
                result.Append(Encoding.UTF8.GetString(nextSlice));
            }
            return result.ToString();
        }

        //-------------------------------------------------------
        /// <summary>
        /// Parses a socket address for ip and port
        /// </summary>
        /// <returns>Ip and Port</returns>
        //-------------------------------------------------------
        private static KeyValuePair<string, ushort> GetAddress(IPEndPoint sockAddr)
        {
            try
            {
                // The source's ip and port come from the UDP sender of the reply, not from any
                // record inside it.
                return new KeyValuePair<string, ushort>(sockAddr.Address.ToString(), (ushort)sockAddr.Port);
            }
            catch (Exception)
            {
                return new KeyValuePair<string, ushort>(string.Empty, 0);
            }
        }

        //-------------------------------------------------------
        /// <summary>
        /// Parses a dns response
        /// </summary>
        /// <returns>An enumerator that returns each found <see cref="Finder.Source">source</see>. This enumerator may be empty</returns>
        //-------------------------------------------------------
        private static IEnumerable<Finder.Source> ParseDnsResponse(RawDnsResponse input)
        {
            IEnumerable<Finder.Source> result = Enumerable.Empty<Finder.Source>();	// Ready for failure
            // An empty datagram gives no sources.
            if (input.data.Length == 0) return result;

            List<Finder.Source> output = new List<Finder.Source>();

            Query.Response response = new Query.Response()
            {
                peer = input.peer,
                records = new List<Query.Record>()
            };
            MemoryStream ins = new MemoryStream(input.data);
            try
            {
                //Our parser will punt if the packet contains any fields we don't like/expect so we can assume that any packet
                //past here is a response to our query.
                /* Discard (dummy?) valued fields */
                ins.ReadByte();
                // These two bytes are the DNS message id, which is not checked.
                ins.ReadByte();

                /* mDNS Flags is what we're interested in */
                if (NToH(ins.ReadU16()) != MdnsResponseFlag) return result;

                /* Discard these for PTR records */
                ins.Seek(8, SeekOrigin.Current);
                response.qname = ReadDomainName(ins);
                if (response.qname.Length == 0) return result;
                response.qtype = NToH(ins.ReadU16());
                // These two bytes are the question class, which is ignored.
                ins.ReadByte();
                ins.ReadByte();

                var address = GetAddress(response.peer);
                String ip = address.Key;
                ushort port = address.Value;

                // Parse records
                for (;;)
                {
                    Query.Record rec = new Query.Record()
                    {
                        pos = (ulong)ins.Position
                    };

                    int next = ins.ReadByte();
                    if (next < 0)
                    {
                        break;      // End of data reached
                    }
                    //DNS packets use name compression to reduce packet sizes. Because of this we need to jump around a bit
                    if (next != MdnsOffsetToken) return result; // 0xC0 is the token that means the following bits are an offset. This also signals the end of the record data

                    // Only the second pointer byte is used as the offset, so targets must sit in
                    // the first 256 bytes. The low bits of the 0xC0 byte are ignored.
                    int nextOffset = ins.ReadByte();
                    if (nextOffset < 0 || nextOffset >= input.data.Length
                        || nextOffset + input.data[nextOffset] >= input.data.Length) return result; // bad offset;

                    // Only the single label at the pointer target is taken. Any further labels or
                    // pointers after it are not followed.
                    rec.name = Encoding.UTF8.GetString(input.data, nextOffset + 1, input.data[nextOffset]);
                    rec.type = NToH(ins.ReadU16());
    
                    // Skip rest fo Resource record format fields
                    ins.Seek(6, SeekOrigin.Current);

                    /* Discard */
                    ushort dataLen = NToH(ins.ReadU16());
                    ins.Seek(dataLen, SeekOrigin.Current);

                    // The 12 bytes are pointer 2 + type 2 + class 2 + TTL 2+2 + length 2, so a
                    // record with 10 data bytes has len 22.
                    rec.len = MdnsRecordHeaderLength + dataLen;
                    response.records.Add(rec);

                    // Type 16 is a TXT record. These are the record types that mDNS returns
                    if (rec.type == 16 /* TXT */)
                    {
                        Finder.Source s = new Finder.Source()
                        {
                            ip = ip,
                            port = port,
                            name = rec.name,
                        };
                        // name already holds the whole label, so ExtractFormat keeps it when there
                        // is no "(...)" part. For example, "Cam 1 (HD)" gives name "Cam 1" and
                        // format "HD".
                        Finder.ExtractFormat(rec.name, ref s.name, ref s.format);
                        output.Add(s);
                    }
                }

                return output;
            }
            catch	// Guard against parsing exceptions
            {
                // A malformed packet gives no sources at all, even if some records parsed before
                // the fault.
                return result;
            }
        }

        //-------------------------------------------------------
        /// <summary>
        /// Updates the currently known sources by finding running DNS-SD NDI sources and collecting their available addresses
        /// </summary>
        //-------------------------------------------------------
        private static List<Finder.Source> SearchAndUpdateSources(UdpClient socket, byte[] query)
        {
            //Send our mDNS query to the broadcast address. This query is specific to NDI sources
            if (!UdpBroadcast(socket, query))
            {
                //Error here or source shutting down. Just exit
                return null;
            }

            // Collect responses for 5 seconds once the request is fired out. Updates are collected every 30 seconds.
            List<RawDnsResponse> decodedData = ReceiveMdnsResponse(socket, new TimeSpan(0, 0, 5));
            if (decodedData == null)
            {
                return null;
            }

            // Each reply is parsed on its own. The same source answering twice appears twice in
            // the list.
            return decodedData.SelectMany(m => ParseDnsResponse(m)).ToList();
        }

        //-------------------------------------------------------
        /// <summary>
        /// Creates a broadcast UDP client
        /// </summary>
        //-------------------------------------------------------
        private static UdpClient CreateBroadcastClient()
        {
            try
            {
                return new UdpClient()
                {
                    EnableBroadcast = true,
                    ExclusiveAddressUse = false
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        //-------------------------------------------------------
        /// <summary>
        /// Creates a socket for sending mDNS queries
        /// </summary>
        //-------------------------------------------------------
        private static UdpClient CreateSocket()
        {
            return CreateBroadcastClient();
        }

        //-------------------------------------------------------
        // Querries are made up of:
        // Header
        // Payload
        // Footer
        //
        // The header describes the type of request being made 
        // and looks like 
        //   0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        //
        // The payload is received in the format <domain name 1><domain name 2>..<domain name N><0x00> with a maximum of 63 bytes per name
        // Most DNS querries are looking for names like
        // mySite.com. Querries for mDNS look more like HP._musiccast._tcp.local.
        //
        // The footer looks like 
        //   0x00, 0x0C, 0x00, 0x01
        //--------------------------------------------------------------------------------
        private static byte[] BuildQuery(string serviceName)
        {
            // This copies the 12-byte header. Its sixth byte of 1 is the low byte of the question
            // count.
            List<byte> result = new List<byte>(Query.Header);

            //We're just going  to use UTF-8 to encode the query string. UTF-8 is a superset of ASCII; perfect!
            byte[] utf8Query = Encoding.UTF8.GetBytes(serviceName);

            int currentNameLength = 0; // Length of current domain name
            // Each label starts with a placeholder 0 at lengthTagPos. It is patched with the label
            // length once the label ends, and the last placeholder is left as the name terminator.
            int lengthTagPos = Query.Header.Length; // Tag position for name length

            int utf8Length = utf8Query.Length;
            result.Add(0x00); //Make sure the name stream is 0 terminated
            for (int i = 0; i < utf8Length; ++i)
            {
                if (utf8Query[i] != '.')    // Dot is separator, don't store it
                {
                    result.Add(utf8Query[i]);
                    ++currentNameLength;        // Not found yet
                    if (currentNameLength > 255)
                    {
                        // Error - clear list and break out
                        result.Clear();
                        break;
                    }
                }
                /* Did we just hit the end of a domain name? */
                if (utf8Query[i] == '.' || i == utf8Length - 1)
                {
                    if (currentNameLength == 0)
                    {
                        // Empty labels, such as those from doubled or trailing dots, are skipped,
                        // so no zero length appears inside the name.
                        continue; // Nothing to record
                    }
                    result[lengthTagPos] = (byte)currentNameLength; // Update length counter
                    currentNameLength = 0;  // Reset counter
                    lengthTagPos = result.Count;    // Prepare for next entry
                    result.Add(0x00); //Make sure the name stream is 0 terminated
                }
            }
            // The footer is query type 12 (PTR) and class 1 (IN). For "_meldefen._tcp.local" the
            // whole query is 12 + 21 + 4 = 37 bytes.
            result.AddRange(Query.Footer);
            return result.ToArray();
        }
    }

    // Little helper for parsing
    internal static class Extensions
    {
        public static ushort ReadU16(this MemoryStream self)
        {
            return (ushort)(self.ReadByte() | (self.ReadByte() << 8));
        }
    }
};
