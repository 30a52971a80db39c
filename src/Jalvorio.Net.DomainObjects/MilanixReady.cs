/*
 * Ready message object with a repeat mode limited to 0 to 2, defaulting to single data, and a
 * since-time that starts at a fixed old date.
 */
using System;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixReady : MilanixBase, IMilanixReady
    {
        private RepeatInfo m_Repeat;

        public MilanixReady()
            : this(null)
        {
        }

        public MilanixReady(IMilanixHeader? header)
            : base(header)
        {
            Header.Id = HeaderId.Ready;
            Repeat = RepeatInfo.SingleData;
            SincePointInTime = new DateTime(1111, 11, 11, 11, 11, 11);
        }

        public RepeatInfo Repeat
        {
            get => m_Repeat;
            set
            {
                // Values outside 0 to 2 on the underlying integer throw and leave the previous
                // mode in place.
                if ((int)value < 0 || (int)value > 2)
                    throw new ArgumentException("invalid Repeat '" + ((int)value).ToString() + "'");
                m_Repeat = value;
            }
        }

        public DateTime SincePointInTime { get; set; }

        public override string ToString()
        {
            return "READY " + TraceKey;
        }
    }
}
