/*
 * Treats an ordered list of IP segments as one segment. GetAddresses joins the children's
 * addresses in list order and drops any address that an earlier segment already contains. Containt
 * is true as soon as any child contains the address.
 */
using System.Collections.Generic;
using System.Net;

namespace WindowsAgent.Deployment.Net
{
    public sealed class IPSegmentComposite : IPSegment
    {
        public IPSegmentComposite()
        {
            Segments = new List<IPSegment>();
        }

        public IList<IPSegment> Segments { get; private set; }

        public override IList<IPAddress> GetAddresses()
        {
            var results = new List<IPAddress>();
            // Holds the segments whose addresses have already been emitted; an address is skipped
            // if one of these contains it.
            var collections = new List<IPSegment>();

            foreach (var segment in Segments)
            {
                foreach (var address in segment.GetAddresses())
                {
                    bool exists = true;
                    foreach (var collection in collections)
                    {
                        if (collection.Containt(address))
                        {
                            exists = false;
                            break;
                        }
                    }
                    if (exists)
                    {
                        results.Add(address);
                    }
                }
                collections.Add(segment);
            }
            return results;
        }

        public override bool Containt(IPAddress address)
        {
            foreach (var segment in Segments)
            {
                if (segment.Containt(address))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
