/*
 * Fixed-format message header. DId and DLoc are held at exactly ten characters, and Id and Version
 * accept only listed values. The copy constructor fills defaults first, then sends each source
 * field through the validating setters. A source whose DId or DLoc is blank, such as a default
 * header, therefore makes the copy throw.
 */
using System;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixHeader : IMilanixHeader
    {
        private const int DIdLength = 10;
        private const int DLocLength = 10;
        private const string ValidHeaderIDs = "LSREB";
        private const string ValidVersions = "01.00;01.50;01.75;02.00;03.00";

        private string m_DId;
        private string m_DLoc;
        private HeaderId m_Id;
        private string m_Version;

        public MilanixHeader()
            : this(null)
        {
        }

        public MilanixHeader(IMilanixHeader? otherHeader)
        {
            m_DId = new string(' ', DIdLength);
            m_DLoc = new string(' ', DLocLength);
            m_Version = "01.75";
            Id = HeaderId.Data;
            TimeStamp = new DateTime(1111, 11, 11, 11, 11, 11);
            Tag = 0;
            if (otherHeader != null)
            {
                DId = otherHeader.DId;
                DLoc = otherHeader.DLoc;
                Id = otherHeader.Id;
                TimeStamp = otherHeader.TimeStamp;
                Version = otherHeader.Version;
                Tag = otherHeader.Tag;
            }
        }

        public string DId
        {
            get => m_DId;
            set
            {
                // Short values are right-padded with spaces and long ones cut: "ABC" gains seven
                // spaces and a 12-character value loses its last two. A null value throws on
                // Length. A whitespace-only value throws ArgumentException after the field has
                // already been overwritten.
                m_DId = value.Length < DIdLength ? value + new string(' ', DIdLength - value.Length) : value.Substring(0, DIdLength);
                if (string.IsNullOrWhiteSpace(m_DId))
                    throw new ArgumentException("Empty DId " + value);
            }
        }

        public string DLoc
        {
            get => m_DLoc;
            set
            {
                m_DLoc = value.Length < DLocLength ? value + new string(' ', DLocLength - value.Length) : value.Substring(0, DLocLength);
                if (string.IsNullOrWhiteSpace(m_DLoc))
                    throw new ArgumentException("Empty DLoc " + value);
            }
        }

        public HeaderId Id
        {
            get => m_Id;
            set
            {
                // The enum value cast to char must be one of L, S, R, E or B.
                if (ValidHeaderIDs.Contains((char)value))
                {
                    m_Id = value;
                    return;
                }

                throw new ArgumentException($"invalid header ID '{(char)value}'");
            }
        }

        public int Tag { get; set; }

        public DateTime TimeStamp { get; set; }


        public string Version
        {
            get => m_Version;
            set
            {
                // The value must match one of the five-character entries exactly: "2.00" fails the
                // length test and "02.50" is not listed.
                if (value.Length == 5 && ValidVersions.Split(';').Contains(value))
                {
                    m_Version = value;
                    return;
                }

                throw new ArgumentException("invalid version " + value);
            }
        }
    }
}
