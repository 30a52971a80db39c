/*
 * Finds which connected service contexts should receive a query or data object. FindTargets reads
 * the sender DId and DLoc from the header and asks GetReceiverDLoc whether this is direct
 * addressing (the header DLoc differs from the sender context's DLoc) or broadcast. It then
 * applies two filters to one snapshot of the contexts. The filters are identical except that their
 * DLoc tests are inverted. Contexts that match the first filter are only logged as skipped, and
 * contexts that match the second are returned.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DataHandler
{
    public class DispatchingLogic
    {
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Finds all interested targets of a query or data object.
        /// </summary>
        /// <param name="data">The query to dispatch.</param>
        /// <param name="contexts">The list of existing service contexts.</param>
        /// <param name="receiverDLoc">The location of the receiver.</param>
        /// <param name="receiverDId">The DId of the receiver.</param>
        /// <returns>A collection of receivers.</returns>
        public IEnumerable<IServiceContext> FindTargets(IMilanixData data, IContextCollection contexts, out string receiverDLoc, out string receiverDId)
        {
            var senderDId = data.Header.DId;
            var senderDLoc = data.Header.DLoc;
            // Characters 5–9 of a DId are compared against the same slice of each context's DId. A
            // DId shorter than ten characters makes Substring throw ArgumentOutOfRangeException.
            var senderTypeId = data.Header.DId.Substring(5, 5);
            var isCustomerService = data.Header.DId.IsCustomerService();
            var isM2MService = data.Header.DId.IsM2MService();
            var isQuery = data.Operation == Operation.Query;
            receiverDLoc = GetReceiverDLoc(data, out var isDirectAddressing);
            // A customer service sender gets one fixed receiver pattern and an M2M sender gets
            // another; any other sender is answered with its own DId.
            receiverDId = isCustomerService
                ? "*****00000"
                : isM2MService ? "*****M2M**" : senderDId;
            // Both predicates below run against this single snapshot, so they evaluate the same
            // set of contexts.
            var allContexts = contexts.ToImmutableArray();
            // Because && binds tighter than ||, the identity clause matches several kinds of
            // context. It matches the sender's own DId, a matching five-character type for
            // customer services, or matching first three characters for M2M. Any data storage
            // service also matches, whatever kind the sender is. Only Connected or LoggedIn
            // contexts qualify. Queries need InputQuality >= 2 or OutputQuality == 2, and other
            // operations need InputQuality > 0.
            var contextsToSkip = allContexts.Where(c =>
                (c.DId == senderDId || (isCustomerService && c.DId.Substring(5, 5) == senderTypeId ||
                                      (isM2MService && c.DId.Substring(5, 3) == senderTypeId.Substring(0, 3) ||
                                       c.DId.IsDataStorageService()))) &&
                (isDirectAddressing && !c.DLoc.Equals(senderDLoc, System.StringComparison.OrdinalIgnoreCase) ||
                    !isDirectAddressing && c.DLoc.Equals(senderDLoc, System.StringComparison.OrdinalIgnoreCase)) &&
                c.State is ServiceState.Connected or ServiceState.LoggedIn &&
                (
                    isQuery &&
                    (c.InputQuality >= 2 ||
                        c.OutputQuality == 2) ||
                    // ReSharper disable once MergeIntoLogicalPattern
                    !isQuery && c.InputQuality > 0
                ));

            // Only the DLoc test is inverted here, so every context passing the other clauses
            // lands in exactly one of the two sets. For a broadcast from DLoc "A", contexts at "A"
            // are skipped and those at "B" are sent to. With direct addressing, only contexts at
            // the header DLoc are sent to.
            var contextsToSend = allContexts.Where(c =>
                (c.DId == senderDId || (isCustomerService && c.DId.Substring(5, 5) == senderTypeId ||
                                      (isM2MService && c.DId.Substring(5, 3) == senderTypeId.Substring(0, 3) ||
                                       c.DId.IsDataStorageService()))) &&
                (isDirectAddressing && c.DLoc.Equals(senderDLoc, System.StringComparison.OrdinalIgnoreCase) ||
                    !isDirectAddressing && !c.DLoc.Equals(senderDLoc, System.StringComparison.OrdinalIgnoreCase)) &&
                c.State is ServiceState.Connected or ServiceState.LoggedIn &&
                (
                    isQuery &&
                    (c.InputQuality >= 2 ||
                        c.OutputQuality == 2) ||
                    // ReSharper disable once MergeIntoLogicalPattern
                    !isQuery && c.InputQuality > 0
                ));

            // Where is lazy and never yields an array, so ToArray runs here. This makes each
            // predicate evaluate once, not again for Length and for the loop.
            var skippedTargets = contextsToSkip as IServiceContext[] ?? contextsToSkip.ToArray();
            var targets = contextsToSend as IServiceContext[] ?? contextsToSend.ToArray();
            if (skippedTargets.Length > 0)
            {
                m_Logger.Debug($"   FindTargets for {data.TraceKey}, Prio={data.Context?.DPrio}: Found {skippedTargets.Length} skipped target(s)");
                foreach (var target in skippedTargets)
                {
                    m_Logger.Debug($"     Target {target}, Prio {target.DPrio}, skipped because DLoc {target.DLoc} is identical");
                }
            }

            m_Logger.Debug($"   FindTargets for {data.TraceKey}, Prio={data.Context?.DPrio}: Found {targets.Length} matching target(s)");
            foreach (var target in targets)
            {
                m_Logger.Debug($"     Target {target}, Prio {target.DPrio}");
            }
            return targets;
        }

        /// <summary>
        /// Determines the dispatch location and whether direct addressing is used.
        /// </summary>
        /// <param name="data">The query or data object.</param>
        /// <param name="isDirectAddressing">Whether the query uses direct addressing.</param>
        /// <returns>The dispatch location.</returns>
        private string GetReceiverDLoc(IMilanixData data, out bool isDirectAddressing)
        {
            // Determine the receiver DLoc for dispatching
            var dLocHeader = data.Header.DLoc;
            // With no context this is null, and Equals(null) is false, so direct addressing is
            // chosen. A null header DLoc would throw instead.
            var dLocService = data.Context?.DLoc;

            string receiverDLoc;
            // The header DLoc is compared to the context DLoc ignoring case. If they are equal,
            // the object is broadcast; if they differ, it is addressed to the header's DLoc.
            if (dLocHeader.Equals(dLocService, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Use broadcast addressing
                receiverDLoc = "**********";
                isDirectAddressing = false;
                m_Logger.Trace($"   GetReceiverDLoc {data.TraceKey}: addressing all {receiverDLoc}");
            }
            else
            {
                // Use direct addressing
                receiverDLoc = dLocHeader;
                isDirectAddressing = true;
                m_Logger.Trace($"   GetReceiverDLoc {data.TraceKey}: direct addressing {receiverDLoc}");
            }

            return receiverDLoc;
        }
    }
}
