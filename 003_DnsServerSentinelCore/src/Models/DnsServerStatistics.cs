/*
 * Counts total, successful and failed requests in 64-bit fields. Each increment and read goes
 * through Interlocked, so many threads can update and read the counters without locks or torn
 * values. The counters start at zero, only grow, and have no reset.
 */
namespace DnsServerSentinel.Core.Models
{
    public class DnsServerStatistics
    {
        private long _totalRequests;
        private long _successfulResponses;
        private long _failedResponses;

        public long TotalRequests => Interlocked.Read(ref _totalRequests);
        public long SuccessfulResponses => Interlocked.Read(ref _successfulResponses);
        public long FailedResponses => Interlocked.Read(ref _failedResponses);

        public void IncrementTotalRequests()
        {
            Interlocked.Increment(ref _totalRequests);
        }

        public void IncrementSuccessfulResponses()
        {
            Interlocked.Increment(ref _successfulResponses);
        }

        public void IncrementFailedResponses()
        {
            Interlocked.Increment(ref _failedResponses);
        }
    }
}
