/*
 * Answers one DNS question from a record store and builds a result with answer, authority and
 * additional sections plus a response code. Resolve screens the question first: null, then class,
 * then authority, then whether the name exists. It then dispatches on the query type to a per-type
 * method. Most of those methods first try to follow a CNAME chain, then fall back to a no-data
 * result carrying the zone SOA, and otherwise emit one answer per matching record. A and AAAA
 * answers are reordered by round-robin counters kept in a static dictionary that every resolver
 * instance shares.
 */
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Core.Validation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DnsServerSentinel.Core.Resolvers
{
    public class DnsResolver
    {
        /// <summary>
        /// Source of all records, authority checks and SOA lookups; it is queried again while
        /// chasing CNAMEs and collecting additionals, not only once per question.
        /// </summary>
        private readonly IDnsRecordStore _recordStore;
        /// <summary>
        /// Turns an owner name, value text and TTL into a DnsAnswer; one builder is created per
        /// resolver and reused for every answer it emits.
        /// </summary>
        private readonly DnsResponseBuilder _responseBuilder;
        /// <summary>
        /// Keyed by normalized owner name plus record type, such as a name joined to "|A", with
        /// case ignored; being static, all resolvers advance the same counter for the same name and
        /// type.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> RoundRobinCounters =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rejects a null store up front so later lookups never need to check it.
        /// </summary>
        public DnsResolver(IDnsRecordStore recordStore)
        {
            _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
            _responseBuilder = new DnsResponseBuilder();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: a null question gives
        /// FormatError, a non-IN class NotImplemented, a name outside the store's authority
        /// Refused, and an authoritative name with no records NameError with the SOA in the
        /// authority section. Only then is the query type dispatched.
        /// </summary>
        public DnsResolveResult Resolve(DnsQuestion question)
        {
            DnsResolveResult result = new DnsResolveResult();

            if (question == null)
            {
                result.Success = false;
                result.ResponseCode = DnsResponseCode.FormatError;
                return result;
            }

            // Class is checked before authority, so a non-IN query for a name the store owns still
            // gets NotImplemented rather than Refused.
            if (question.Class != DnsQueryClass.IN)
            {
                result.Success = false;
                result.ResponseCode = DnsResponseCode.NotImplemented;
                return result;
            }

            // Unlike the NameError path below, Refused carries no SOA, since the store reported no
            // authority for this name.
            if (!_recordStore.IsAuthoritativeForName(question.Name))
            {
                result.Success = false;
                result.IsNoData = false;
                result.ResponseCode = DnsResponseCode.Refused;
                return result;
            }

            List<DnsRecord> recordsForName = _recordStore.GetRecordsByName(question.Name);

            // A name with no records of any type counts as nonexistent (NameError); a name that
            // exists but lacks the asked type is handled inside each per-type method as NoError
            // with IsNoData.
            if (recordsForName == null || recordsForName.Count == 0)
            {
                result.Success = false;
                result.IsNoData = false;
                result.ResponseCode = DnsResponseCode.NameError;
                // The SOA lookup uses the queried name itself, because there is no record to take
                // an owner name from.
                AddAuthoritySoa(question.Name, result);
                return result;
            }

            // Every branch receives the full record list for the name, not a list filtered by
            // type, so each method can see whether a CNAME stands in place of the requested type.
            switch (question.Type)
            {
                case DnsRecordType.A:
                    return ResolveA(recordsForName);

                case DnsRecordType.AAAA:
                    return ResolveAaaa(recordsForName);

                case DnsRecordType.CNAME:
                    return ResolveCName(recordsForName);

                case DnsRecordType.PTR:
                    return ResolvePtr(recordsForName);

                case DnsRecordType.NS:
                    return ResolveNs(recordsForName);

                case DnsRecordType.SOA:
                    return ResolveSoa(recordsForName);

                case DnsRecordType.MX:
                    return ResolveMx(recordsForName);

                case DnsRecordType.SRV:
                    return ResolveSrv(recordsForName);

                case DnsRecordType.TXT:
                    return ResolveTxt(recordsForName);

                case DnsRecordType.CAA:
                    return ResolveCaa(recordsForName);

                case DnsRecordType.DS:
                    return ResolveDs(recordsForName);

                case DnsRecordType.DNSKEY:
                    return ResolveDnsKey(recordsForName);

                case DnsRecordType.RRSIG:
                    return ResolveRrsig(recordsForName);

                case DnsRecordType.NSEC:
                    return ResolveNsec(recordsForName);

                case DnsRecordType.NAPTR:
                    return ResolveNaptr(recordsForName);

                case DnsRecordType.ANY:
                    return ResolveAny(recordsForName);

                // Any query type without a case here gets NotImplemented, even though the name
                // exists and is authoritative.
                default:
                    result.Success = false;
                    result.IsNoData = false;
                    result.ResponseCode = DnsResponseCode.NotImplemented;
                    return result;
            }
        }

        /// <summary>
        /// The order of steps matters. The CNAME check runs first, so a name holding only an alias
        /// answers with the chain. The no-data check then catches names that have other types but
        /// no A. Answers are built only after both checks pass.
        /// </summary>
        private DnsResolveResult ResolveA(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.A);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            // When A records exist, this returns a blank result with IsNoData false, which this
            // method fills and then marks successful.
            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.A);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> filtered = records.Where(x => x.Type == DnsRecordType.A).ToList();
            // Rotation applies only to the A and AAAA paths; every other type keeps the store's
            // order.
            List<DnsRecord> rotated = RotateRecords(filtered, DnsRecordType.A);

            for (int i = 0; i < rotated.Count; i++)
            {
                DnsRecord record = rotated[i];
                result.Answers.Add(_responseBuilder.CreateAAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// Same sequence as ResolveA, but for AAAA; the rotation key includes the type, so IPv4 and
        /// IPv6 sets for one name rotate independently.
        /// </summary>
        private DnsResolveResult ResolveAaaa(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.AAAA);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.AAAA);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> filtered = records.Where(x => x.Type == DnsRecordType.AAAA).ToList();
            List<DnsRecord> rotated = RotateRecords(filtered, DnsRecordType.AAAA);

            for (int i = 0; i < rotated.Count; i++)
            {
                DnsRecord record = rotated[i];
                result.Answers.Add(_responseBuilder.CreateAaaaAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// No CNAME chasing here: a CNAME query returns the alias records themselves, with both
        /// owner and target normalized. A name without a CNAME yields no-data with the SOA.
        /// </summary>
        private DnsResolveResult ResolveCName(List<DnsRecord> records)
        {
            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.CNAME);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> cnameRecords = records.Where(x => x.Type == DnsRecordType.CNAME).ToList();

            for (int i = 0; i < cnameRecords.Count; i++)
            {
                DnsRecord record = cnameRecords[i];
                result.Answers.Add(_responseBuilder.CreateCNameAnswer(
                    DnsNameHelper.Normalize(record.Name),
                    DnsNameHelper.Normalize(record.Value),
                    record.Ttl));
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// TXT values are passed through as stored; only the owner name is normalized.
        /// </summary>
        private DnsResolveResult ResolveTxt(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.TXT);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.TXT);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> txtRecords = records.Where(x => x.Type == DnsRecordType.TXT).ToList();

            for (int i = 0; i < txtRecords.Count; i++)
            {
                DnsRecord record = txtRecords[i];
                result.Answers.Add(_responseBuilder.CreateTxtAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// PTR uses the shared raw path, but through a wrapper that normalizes its target name.
        /// </summary>
        private DnsResolveResult ResolvePtr(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.PTR);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveDomainTargetRecords(records, DnsRecordType.PTR, _responseBuilder.CreatePtrAnswer);
        }

        /// <summary>
        /// Each NS answer also looks up the server name's A and AAAA records for the additional
        /// section; the stored value, not the normalized target, is what the store is asked for.
        /// </summary>
        private DnsResolveResult ResolveNs(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.NS);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.NS);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> nsRecords = records.Where(x => x.Type == DnsRecordType.NS).ToList();

            for (int i = 0; i < nsRecords.Count; i++)
            {
                DnsRecord record = nsRecords[i];
                string nsTarget = DnsNameHelper.Normalize(record.Value);
                result.Answers.Add(_responseBuilder.CreateNsAnswer(DnsNameHelper.Normalize(record.Name), nsTarget, record.Ttl));

                AddAddressAdditionals(record.Value, result);
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// SOA answers carry the stored value text unchanged to the builder; CNAME chasing and the
        /// no-data check still run first.
        /// </summary>
        private DnsResolveResult ResolveSoa(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.SOA);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.SOA);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> soaRecords = records.Where(x => x.Type == DnsRecordType.SOA).ToList();

            for (int i = 0; i < soaRecords.Count; i++)
            {
                DnsRecord record = soaRecords[i];
                result.Answers.Add(_responseBuilder.CreateSoaAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// Each MX answer is built from the unparsed value. The value is parsed only to get the
        /// exchange host, whose addresses go to the additional section.
        /// </summary>
        private DnsResolveResult ResolveMx(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.MX);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.MX);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> mxRecords = records.Where(x => x.Type == DnsRecordType.MX).ToList();

            for (int i = 0; i < mxRecords.Count; i++)
            {
                DnsRecord record = mxRecords[i];
                result.Answers.Add(_responseBuilder.CreateMxAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));

                ushort preference;
                string exchange;
                // Only the exchange output is used; the preference output and the call's return
                // value are not consulted.
                DnsRecordValidator.ParseMxValue(record.Value, out preference, out exchange);
                AddAddressAdditionals(exchange, result);
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// As with MX, the SRV value is parsed only to find the target host for address
        /// additionals. The answer itself is built from the raw value.
        /// </summary>
        private DnsResolveResult ResolveSrv(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.SRV);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, DnsRecordType.SRV);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> srvRecords = records.Where(x => x.Type == DnsRecordType.SRV).ToList();

            for (int i = 0; i < srvRecords.Count; i++)
            {
                DnsRecord record = srvRecords[i];
                result.Answers.Add(_responseBuilder.CreateSrvAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));

                ushort priority;
                ushort weight;
                ushort port;
                string target;
                // Priority, weight and port are read here but not used; only the target drives the
                // additional lookup.
                DnsRecordValidator.ParseSrvValue(record.Value, out priority, out weight, out port, out target);
                AddAddressAdditionals(target, result);
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// CAA, DS, DNSKEY, RRSIG, NSEC and NAPTR share one shape: chase a CNAME if that is all the
        /// name has, otherwise hand the stored value text unchanged to the matching builder method.
        /// </summary>
        private DnsResolveResult ResolveCaa(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.CAA);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveRawRecords(records, DnsRecordType.CAA, _responseBuilder.CreateCaaAnswer);
        }

        private DnsResolveResult ResolveDs(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.DS);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveRawRecords(records, DnsRecordType.DS, _responseBuilder.CreateDsAnswer);
        }

        private DnsResolveResult ResolveDnsKey(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.DNSKEY);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveRawRecords(records, DnsRecordType.DNSKEY, _responseBuilder.CreateDnsKeyAnswer);
        }

        private DnsResolveResult ResolveRrsig(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.RRSIG);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveRawRecords(records, DnsRecordType.RRSIG, _responseBuilder.CreateRrsigAnswer);
        }

        private DnsResolveResult ResolveNsec(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.NSEC);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveRawRecords(records, DnsRecordType.NSEC, _responseBuilder.CreateNsecAnswer);
        }

        private DnsResolveResult ResolveNaptr(List<DnsRecord> records)
        {
            DnsResolveResult cnameResult = ResolveCNameChainIfNeeded(records, DnsRecordType.NAPTR);
            if (cnameResult != null)
            {
                return cnameResult;
            }

            return ResolveRawRecords(records, DnsRecordType.NAPTR, _responseBuilder.CreateNaptrAnswer);
        }

        /// <summary>
        /// ANY skips both the CNAME check and the no-data check. Resolve has already ruled out an
        /// empty list, and the result reports NoError even if no record's type is handled by
        /// AddAnswersForRecords.
        /// </summary>
        private DnsResolveResult ResolveAny(List<DnsRecord> records)
        {
            DnsResolveResult result = new DnsResolveResult
            {
                Success = true,
                ResponseCode = DnsResponseCode.NoError
            };

            // A null type makes AddAnswersForRecords accept every record; NS, MX and SRV records
            // still add their address additionals on this path.
            AddAnswersForRecords(records, null, result);
            return result;
        }

        /// <summary>
        /// Wraps the factory so that only the target argument changes; owner name and TTL pass
        /// through as ResolveRawRecords supplies them.
        /// </summary>
        private DnsResolveResult ResolveDomainTargetRecords(List<DnsRecord> records, DnsRecordType recordType, Func<string, string, int, DnsAnswer> answerFactory)
        {
            // The target is normalized, as the ANY and CNAME paths do.
            return ResolveRawRecords(records, recordType, (name, target, ttl) => answerFactory(name, DnsNameHelper.Normalize(target), ttl));
        }

        /// <summary>
        /// Shared tail for types whose answers need no extra work: the no-data check, a filter by
        /// type, one answer per record in store order, then NoError.
        /// </summary>
        private DnsResolveResult ResolveRawRecords(List<DnsRecord> records, DnsRecordType recordType, Func<string, string, int, DnsAnswer> answerFactory)
        {
            DnsResolveResult result = CreateEmptyNoDataResultIfNeeded(records, recordType);
            if (result.IsNoData)
            {
                return result;
            }

            List<DnsRecord> filtered = records.Where(x => x.Type == recordType).ToList();

            for (int i = 0; i < filtered.Count; i++)
            {
                DnsRecord record = filtered[i];
                result.Answers.Add(answerFactory(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
            }

            result.Success = true;
            result.ResponseCode = DnsResponseCode.NoError;

            return result;
        }

        /// <summary>
        /// Returns null, meaning carry on normally, unless the name has no record of the requested
        /// type but does have a CNAME. In that case the result holds the chain plus any
        /// requested-type records found at its targets.
        /// </summary>
        private DnsResolveResult ResolveCNameChainIfNeeded(List<DnsRecord> records, DnsRecordType requestedType)
        {
            bool hasRequestedType = records.Any(x => x.Type == requestedType);
            bool hasCName = records.Any(x => x.Type == DnsRecordType.CNAME);

            // A requested-type record at the name wins over a CNAME there, and a name without a
            // CNAME has nothing to chase.
            if (hasRequestedType || !hasCName)
            {
                return null;
            }

            DnsResolveResult result = new DnsResolveResult
            {
                Success = true,
                ResponseCode = DnsResponseCode.NoError
            };

            // Shared across the whole recursion, so a loop such as a→b→a stops when an owner name
            // repeats.
            var visitedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: an A query on www, whose only record is a CNAME to web, where web holds two
            // A records, yields three answers in order: CNAME www→web, then both web A records.
            // Those A records are not rotated.
            AddCNameChain(records, requestedType, result, visitedNames, 0);

            // Reached only if no answer was added at all; the result is then NoError no-data, with
            // the SOA looked up from the first record's owner name.
            if (result.Answers.Count == 0)
            {
                result.IsNoData = true;
                if (records.Count > 0)
                {
                    AddAuthoritySoa(records[0].Name, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the chain depth first. Each CNAME is answered, then its target's records of the
        /// requested type are added. Only if the target has none of those but has its own CNAME
        /// does the walk recurse into the target's list.
        /// </summary>
        private void AddCNameChain(List<DnsRecord> records, DnsRecordType requestedType, DnsResolveResult result, HashSet<string> visitedNames, int depth)
        {
            // Depth starts at 0 and this guard stops at 8, so at most eight alias lists are
            // walked. A longer chain ends silently with the answers gathered so far and still
            // reports NoError.
            if (depth >= 8)
            {
                return;
            }

            List<DnsRecord> cnameRecords = records.Where(x => x.Type == DnsRecordType.CNAME).ToList();

            for (int i = 0; i < cnameRecords.Count; i++)
            {
                DnsRecord record = cnameRecords[i];
                string ownerName = DnsNameHelper.Normalize(record.Name);
                string target = DnsNameHelper.Normalize(record.Value);

                // HashSet.Add returns false for an owner already seen (case ignored), so that
                // CNAME is skipped. When several CNAMEs in one list normalize to the same owner,
                // only the first is answered and followed.
                if (!visitedNames.Add(ownerName))
                {
                    continue;
                }

                result.Answers.Add(_responseBuilder.CreateCNameAnswer(ownerName, target, record.Ttl));

                // Each hop is a new store query using the normalized target.
                List<DnsRecord> targetRecords = _recordStore.GetRecordsByName(target);
                List<DnsRecord> filteredTargetRecords = targetRecords.Where(x => x.Type == requestedType).ToList();

                // Requested-type records at the target are added in store order, without
                // round-robin rotation.
                AddAnswersForRecords(filteredTargetRecords, requestedType, result);

                // If the target holds both the requested type and a CNAME, only the requested
                // records are used and its CNAME is not followed.
                if (filteredTargetRecords.Count == 0 && targetRecords.Any(x => x.Type == DnsRecordType.CNAME))
                {
                    AddCNameChain(targetRecords, requestedType, result, visitedNames, depth + 1);
                }
            }
        }

        /// <summary>
        /// With a type given, records of other types are skipped; with null (the ANY path) every
        /// record is considered. Types without a case in the switch add nothing.
        /// </summary>
        private void AddAnswersForRecords(List<DnsRecord> records, DnsRecordType? requestedType, DnsResolveResult result)
        {
            for (int i = 0; i < records.Count; i++)
            {
                DnsRecord record = records[i];

                if (requestedType.HasValue && record.Type != requestedType.Value)
                {
                    continue;
                }

                // Owner names are normalized for every type. Target names are normalized only for
                // CNAME, PTR and NS; other values go to the builder as stored.
                string normalizedName = DnsNameHelper.Normalize(record.Name);

                switch (record.Type)
                {
                    case DnsRecordType.A:
                        result.Answers.Add(_responseBuilder.CreateAAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.AAAA:
                        result.Answers.Add(_responseBuilder.CreateAaaaAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.CNAME:
                        result.Answers.Add(_responseBuilder.CreateCNameAnswer(normalizedName, DnsNameHelper.Normalize(record.Value), record.Ttl));
                        break;

                    case DnsRecordType.PTR:
                        result.Answers.Add(_responseBuilder.CreatePtrAnswer(normalizedName, DnsNameHelper.Normalize(record.Value), record.Ttl));
                        break;

                    case DnsRecordType.NS:
                        result.Answers.Add(_responseBuilder.CreateNsAnswer(normalizedName, DnsNameHelper.Normalize(record.Value), record.Ttl));
                        AddAddressAdditionals(record.Value, result);
                        break;

                    case DnsRecordType.SOA:
                        result.Answers.Add(_responseBuilder.CreateSoaAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.MX:
                        result.Answers.Add(_responseBuilder.CreateMxAnswer(normalizedName, record.Value, record.Ttl));

                        ushort preference;
                        string exchange;
                        DnsRecordValidator.ParseMxValue(record.Value, out preference, out exchange);
                        AddAddressAdditionals(exchange, result);
                        break;

                    case DnsRecordType.SRV:
                        result.Answers.Add(_responseBuilder.CreateSrvAnswer(normalizedName, record.Value, record.Ttl));

                        ushort priority;
                        ushort weight;
                        ushort port;
                        string target;
                        DnsRecordValidator.ParseSrvValue(record.Value, out priority, out weight, out port, out target);
                        AddAddressAdditionals(target, result);
                        break;

                    case DnsRecordType.TXT:
                        result.Answers.Add(_responseBuilder.CreateTxtAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.CAA:
                        result.Answers.Add(_responseBuilder.CreateCaaAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.DS:
                        result.Answers.Add(_responseBuilder.CreateDsAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.DNSKEY:
                        result.Answers.Add(_responseBuilder.CreateDnsKeyAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.RRSIG:
                        result.Answers.Add(_responseBuilder.CreateRrsigAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.NSEC:
                        result.Answers.Add(_responseBuilder.CreateNsecAnswer(normalizedName, record.Value, record.Ttl));
                        break;

                    case DnsRecordType.NAPTR:
                        result.Answers.Add(_responseBuilder.CreateNaptrAnswer(normalizedName, record.Value, record.Ttl));
                        break;
                }
            }
        }

        /// <summary>
        /// Callers test the returned result's IsNoData. When the list has no record of the type,
        /// the result is already complete: success, NoError and SOA authority. Otherwise it is
        /// blank and the caller fills it.
        /// </summary>
        private DnsResolveResult CreateEmptyNoDataResultIfNeeded(List<DnsRecord> records, DnsRecordType recordType)
        {
            DnsResolveResult result = new DnsResolveResult();
            bool hasRecordType = records.Any(x => x.Type == recordType);

            if (!hasRecordType)
            {
                result.Success = true;
                result.IsNoData = true;
                result.ResponseCode = DnsResponseCode.NoError;

                // The SOA is looked up from the first record's owner name; an empty list adds no
                // authority.
                if (records.Count > 0)
                {
                    AddAuthoritySoa(records[0].Name, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Each record the store returns as authority for the name is added as an SOA entry; zero
        /// records leave the authority section empty.
        /// </summary>
        private void AddAuthoritySoa(string name, DnsResolveResult result)
        {
            List<DnsRecord> soaRecords = _recordStore.GetAuthorityRecordsForName(name);

            for (int i = 0; i < soaRecords.Count; i++)
            {
                DnsRecord record = soaRecords[i];
                result.Authorities.Add(_responseBuilder.CreateSoaAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
            }
        }

        /// <summary>
        /// Only A and AAAA records at the name are used; other types are skipped. Each candidate
        /// goes through AddAdditionalIfMissing, so two NS or MX answers pointing at one host add
        /// its addresses once.
        /// </summary>
        private void AddAddressAdditionals(string name, DnsResolveResult result)
        {
            List<DnsRecord> records = _recordStore.GetRecordsByName(name);

            for (int i = 0; i < records.Count; i++)
            {
                DnsRecord record = records[i];

                if (record.Type == DnsRecordType.A)
                {
                    AddAdditionalIfMissing(result, _responseBuilder.CreateAAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
                    continue;
                }

                if (record.Type == DnsRecordType.AAAA)
                {
                    AddAdditionalIfMissing(result, _responseBuilder.CreateAaaaAnswer(DnsNameHelper.Normalize(record.Name), record.Value, record.Ttl));
                }
            }
        }

        private static void AddAdditionalIfMissing(DnsResolveResult result, DnsAnswer answer)
        {
            // Duplicates match on type, owner name with case ignored, and byte-for-byte equal
            // data. TTL is not compared, so the first copy's TTL is the one kept.
            bool alreadyExists = result.Additionals.Any(x =>
                x.Type == answer.Type &&
                string.Equals(x.Name, answer.Name, StringComparison.OrdinalIgnoreCase) &&
                x.Data.SequenceEqual(answer.Data));

            if (!alreadyExists)
            {
                result.Additionals.Add(answer);
            }
        }

        /// <summary>
        /// Each call for the same name and type starts the list one position further along,
        /// wrapping cyclically.
        /// </summary>
        private static List<DnsRecord> RotateRecords(List<DnsRecord> records, DnsRecordType recordType)
        {
            // Zero or one record has nothing to rotate; the input list itself is returned and the
            // shared counter is left untouched.
            if (records.Count <= 1)
            {
                return records;
            }

            // The name part of the key is taken from the first record only.
            string key = DnsNameHelper.Normalize(records[0].Name) + "|" + recordType.ToString();

            // The first call for a key stores 1, and each later call adds 1; at int.MaxValue the
            // next value is 0 rather than an overflow. AddOrUpdate returns the value stored by
            // this call.
            int counter = RoundRobinCounters.AddOrUpdate(
                key,
                1,
                (_, value) => value == int.MaxValue ? 0 : value + 1);

            // With three records r0 r1 r2: counter 1 gives position 0 (r0 r1 r2), counter 2 gives
            // 1 (r1 r2 r0), counter 3 gives 2 (r2 r0 r1), and counter 4 is back at 0. After the
            // reset to 0, Math.Abs(-1) gives position 1.
            int position = Math.Abs(counter - 1) % records.Count;

            // Builds a new list from the records at and after position, followed by those before
            // it, so each record appears exactly once.
            return records
                .Skip(position)
                .Concat(records.Take(position))
                .ToList();
        }
    }
}
