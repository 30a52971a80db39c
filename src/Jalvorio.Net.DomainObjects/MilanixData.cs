/*
 * Data message object: a header marked Data, a payload given as text or as a separate byte array,
 * its position and length, a validated operation code, a result string, and a reference record of
 * its own that ToString reports.
 */
using System;
using System.Linq;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixData : MilanixBase, IMilanixData
    {
        /// <summary>
        /// Each Operation value, cast to char, must be one of these characters.
        /// </summary>
        private const string ValidOperationValues = "DIUEQ";

        private string? m_Data;
        private Operation m_Operation;

        public MilanixData()
            : this(null)
        {
        }

        public IMilanixReference Reference { get; } = new MilanixReference();

        public MilanixData(IMilanixHeader? header)
            : base(header)
        {
            DataType = DataType.Text;
            Position = 0;
            Length = 0;
            Operation = Operation.UnknownOperation;
            Header.Id = HeaderId.Data;
            Result = string.Empty;
        }

        public string? Data
        {
            get => m_Data;
            set
            {
                m_Data = value;
                // Length follows the text length, except for a non-null value on a Blob-typed
                // instance, where it is 0: "abc" gives 3 for Text and 0 for Blob. DataType is read
                // at assignment time, so set it before Data.
                if (DataType != DataType.Blob || value is null) Length = value?.Length ?? 0;
                else Length = 0;
            }
        }

        public DataType DataType { get; set; }

        public byte[]? BlobData { get; set; }

        public int Length { get; private set; }

        public Operation Operation
        {
            get => m_Operation;
            set
            {
                // A value whose character is not listed throws ArgumentException and keeps the
                // previous operation.
                if (ValidOperationValues.Contains((char)value))
                {
                    m_Operation = value;
                    return;
                }

                throw new ArgumentException(@"invalid operation value " + value);
            }
        }

        public int Position { get; set; }

        public string Result { get; set; }

        public void SetLength(int value)
        {
            Length = value;
        }

        public override string ToString()
        {
            return $"DATA, Ref={Reference.Id} '{Reference.Value.Trim()}' {TraceKey}";
        }
    }
}
