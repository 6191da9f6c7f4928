/*
 * Holds the HTTP status plus the sequence number, shard id and request id returned by a put-record
 * call.
 */
using System.Net;

namespace IXVEVO.Analytics.Helpers.WebEmitter
{
    internal class KinesisPutRecordResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string SequenceNumber { get; set; }
        public string ShardId { get; set; }
        public string RequestId { get; set; }
    }
}
