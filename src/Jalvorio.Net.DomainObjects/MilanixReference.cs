/*
 * Holds several identifying numbers and a validated Id that selects which of them Value returns.
 */
using System;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixReference : IMilanixReference
    {
        public string CustomerNumber { get; set; } = string.Empty;

        public string IdentificationNumber { get; set; } = string.Empty;

        public string KbaNumber { get; set; } = string.Empty;

        public string LicensePlate { get; set; } = string.Empty;

        public string OrderNumber { get; set; } = string.Empty;

        private ReferenceId m_ReferenceId;

        public ReferenceId Id
        {
            get => m_ReferenceId;
            set
            {
                // The Id cast to char must appear in ReferenceIds.ValidIDs; otherwise
                // ArgumentException is thrown and the old Id is kept.
                if (ReferenceIds.ValidIDs.Contains((char)value))
                {
                    m_ReferenceId = value;
                    return;
                }

                throw new ArgumentException($"invalid reference ID '{(char)value}'");
            }
        }

        /// <summary>
        /// ExternalNumber has no field of its own and returns IdentificationNumber; any Id without
        /// a case yields an empty string.
        /// </summary>
        public string Value => Id switch
        {
            ReferenceId.KbaNumber => KbaNumber,
            ReferenceId.CustomerNumber => CustomerNumber,
            ReferenceId.LicensePlate => LicensePlate,
            ReferenceId.IdentificationNumber => IdentificationNumber,
            ReferenceId.OrderNumber => OrderNumber,
            ReferenceId.ExternalNumber => IdentificationNumber,
            _ => string.Empty
        };
    }
}
