/*
 * Binary-payload message object whose header is marked as a block stream and whose Length follows
 * the assigned byte array unless overridden by SetLength.
 */
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixBlob : MilanixBase, IMilanixBlob
    {
        private byte[]? m_Data;

        public MilanixBlob()
            : this(null)
        {
        }

        public MilanixBlob(IMilanixHeader? header)
            : base(header)
        {
            // This runs after the base copies the header, so a copied header's Id is overwritten.
            Header.Id = HeaderId.BlockStream;
        }

        public byte[]? Data
        {
            get => m_Data;
            set
            {
                m_Data = value;
                Length = value?.Length ?? 0;
            }
        }

        public int Length { get; private set; }

        public BlobSequence Sequence { get; set; }

        /// <summary>
        /// Lets Length differ from the array size; the next Data assignment resets it to the array
        /// length.
        /// </summary>
        public void SetLength(int value)
        {
            Length = value;
        }

        public override string ToString()
        {
            return "BLOB " + TraceKey;
        }
    }
}
