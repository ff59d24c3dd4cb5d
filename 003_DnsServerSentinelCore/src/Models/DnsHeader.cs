/*
 * Holds each field of a DNS message header as its own property. This covers the transaction id,
 * the flag bits, the opcode and response code, and the four counts of question, answer, authority
 * and additional entries, rather than one packed flags word.
 */
namespace DnsServerSentinel.Core.Models
{
    public class DnsHeader
    {
        public ushort TransactionId { get; set; }

        public bool IsResponse { get; set; }
        public byte Opcode { get; set; }
        public bool AuthoritativeAnswer { get; set; }
        public bool Truncation { get; set; }
        public bool RecursionDesired { get; set; }
        public bool RecursionAvailable { get; set; }
        public byte Reserved { get; set; }
        public byte ResponseCode { get; set; }
        public ushort QuestionCount { get; set; }
        public ushort AnswerCount { get; set; }
        public ushort AuthorityCount { get; set; }
        public ushort AdditionalCount { get; set; }
    }
}
