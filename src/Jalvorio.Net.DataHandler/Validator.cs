/*
 * Static checks used at login and on incoming data records. Duplicate detection looks for an
 * existing context that clashes with a login, either through one of three DId patterns sharing the
 * same DLoc or through the same key. CheckLicense compares a key with parts of two DES results
 * over the DId. The extension methods reject unsupported operations or reference ids by sending an
 * error message back to the service, and VerifyTimeStamp replaces placeholder timestamps.
 */
using System;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;
using NLog;

namespace Jalvorio.Net.DataHandler
{
    public static class Validator
    {
        private static readonly Logger     s_Logger      = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Together with s_InvalidTime, these header timestamps count as unset and are replaced by
        /// the current time.
        /// </summary>
        private static readonly DateTime   s_EmptyTime   = new DateTime(1, 1, 1);
        private static readonly DateTime   s_InvalidTime = new DateTime(1111, 11, 11, 11, 11, 11);

        /// <summary>
        /// Up to four checks run in order, and the first match wins. The first three look for
        /// another context with the same DLoc but a different DId, matching the login's pattern: a
        /// DId ending "00000", "M2M" at positions 5–7, or a DId ending "*****". The last is an
        /// exact key match. DLoc is compared ordinal ignore-case in the first check and
        /// current-culture ignore-case in the others.
        /// </summary>
        public static IServiceContext CheckDuplicateServiceExists (IMilanixLogin login, IContextCollection contexts)
        {
            IServiceContext foundContext = null;

            if (login.Header.DId.EndsWith("00000"))
            {
                var collection = contexts.ToImmutableArray();
                foreach (var context in collection)
                {
                    if (context.DId.EndsWith("00000") && context.DLoc.Equals(login.Header.DLoc, StringComparison.OrdinalIgnoreCase) && context.DId != login.Header.DId)
                    {
                        foundContext = context;
                        break;
                    }
                }
            }

            // Substring(5, 3) requires the login's DId, and every context's DId in the loop, to be
            // at least 8 characters long.
            if (foundContext == null && login.Header.DId.Substring(5, 3).Equals("M2M"))
            {
                var collection = contexts.ToImmutableArray();
                foreach (var context in collection)
                {
                    if (context.DId.Substring(5, 3).Equals("M2M") && context.DLoc.Equals(login.Header.DLoc, StringComparison.CurrentCultureIgnoreCase) && context.DId != login.Header.DId)
                    {
                        foundContext = context;
                        break;
                    }
                }
            }

            // Exact copy service should also only allow one connection at a time
            if (foundContext == null && login.Header.DId.EndsWith("*****"))
            {
                var collection = contexts.ToImmutableArray();
                foreach (var context in collection)
                {
                    if (context.DId.EndsWith("*****") && context.DLoc.Equals(login.Header.DLoc, StringComparison.CurrentCultureIgnoreCase) && context.DId != login.Header.DId)
                    {
                        foundContext = context;
                        break;
                    }
                }
            }

            // This fallback can return the same service's own earlier context when it logs in
            // again.
            if (foundContext == null && contexts.Contains(login.Key))
            {
                foundContext = contexts[login.Key];
            }

            s_Logger.Debug($"\"{login.TraceKey}\" CheckDuplicateServiceExists: " + (foundContext != null ? "yes" : "no"));
            return foundContext;
        }

        /// <summary>
        /// Matches on the key alone, with no DId pattern rules.
        /// </summary>
        public static IServiceContext CheckExactServiceExists(IMilanixLogin login, IContextCollection contexts)
        {
            IServiceContext foundContext = null;
            if (contexts.Contains(login.Key))
            {
                foundContext = contexts[login.Key];
                s_Logger.Debug($"{foundContext} CheckExactServiceExists: yes");
            }
            else
            {
                s_Logger.Debug($"\"{login.TraceKey}\" CheckExactServiceExists: no");
            }
            return foundContext;
        }

        /// <summary>
        /// Takes 10 characters starting at index 2 from each of the two encryptions and joins them.
        /// A null result adds an empty string to the join. The key must equal the result exactly,
        /// ordinal and case-sensitive.
        /// </summary>
        public static bool CheckLicense(string loginDId, string key)
        {
            var des = new DES();
            var bw  = des.Encrypt(loginDId, "BW");
            var wn  = des.Encrypt(loginDId, "WN");
            var sum = bw?.Substring(2, 10) + wn?.Substring(2, 10);
            return key == sum;
        }

        /// <summary>
        /// Returns false for the five supported operations. Any other operation gets a message with
        /// code 6 sent to the service, and true is returned so the caller rejects the record.
        /// </summary>
        public static bool OperationIsNotValid(this IMilanixData data, IDataEngine engine, IInfrastructure infrastructure)
        {
            switch (data.Operation)
            {
                case Operation.Add:
                case Operation.AddEnd:
                case Operation.Blob:
                case Operation.IsPresentInformation:
                case Operation.Notification:
                    return false;
            }

            var msg = infrastructure.DomainFactory.GetMessage(6,MessageSeverity.EndOfMessage);
            s_Logger.Error($"Invalid operation '{data.Operation}' found in send record from {data.Header.DId}/{data.Header.DLoc}");
            s_Logger.Error("Sending message " + msg.Message + " to service");
            engine.MilanixAdapter.Send(data.Context, msg);
            return true;
        }

        /// <summary>
        /// Same pattern as OperationIsNotValid: listed reference ids return false, and any other id
        /// sends a message with code 7 and returns true.
        /// </summary>
        public static bool ReferenceIsNotValid(this IMilanixData data, IDataEngine engine, IInfrastructure infrastructure)
        {
            switch (data.Reference.Id)
            {
                case ReferenceId.Zero:
                case ReferenceId.One:
                case ReferenceId.Two:
                case ReferenceId.Three:
                case ReferenceId.Four:
                case ReferenceId.Five:
                case ReferenceId.Nine:
                case ReferenceId.Big_C:
                case ReferenceId.Big_K:
                case ReferenceId.Big_L:
                case ReferenceId.Big_M:
                case ReferenceId.Default:
                case ReferenceId.Big_V:
                case ReferenceId.Big_X:
                    return false;
            }

            var msg = infrastructure.DomainFactory.GetMessage(7, MessageSeverity.EndOfMessage);
            s_Logger.Error($"Invalid reference id '{data.Reference.Id}' found in send record from {data.Header.DId}/{data.Header.DLoc}");
            s_Logger.Error("Sending message " + msg.Message + " to service");
            engine.MilanixAdapter.Send(data.Context, msg);
            return true;

        }

        /// <summary>
        /// IsPresentInformation records return false at once with their timestamp untouched.
        /// Otherwise a placeholder timestamp is set to now. The result is true only for a data
        /// record whose reference id is Zero; a null Reference makes the pattern fail.
        /// </summary>
        public static bool VerifyTimeStamp(this IMilanixBase data)
        {
            if (data is IMilanixData { Operation: Operation.IsPresentInformation })
            {
                return false;
            }
            if (data.Header.TimeStamp == s_InvalidTime || data.Header.TimeStamp == s_EmptyTime)
            {
                data.Header.TimeStamp = DateTime.Now;
            }
            return data is IMilanixData { Reference.Id: ReferenceId.Zero };
        }
    }
}
