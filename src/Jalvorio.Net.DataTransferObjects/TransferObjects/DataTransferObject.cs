/*
 * Holds one data record as a settable property bag: an id, an operation, a position, a data type,
 * optional blob bytes and a set of string reference fields. ReferenceValue picks one of those
 * string fields according to ReferenceId, so callers can read the active reference without a
 * switch of their own.
 */
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DataTransferObjects;

internal class DataTransferObject : IDataTransferObject
{
	public int DataLength { get; set; }

	public int Id { get; set; }

	public DataType DataType { get; set; }

    /// <summary>
    /// BlobData has no initializer, so it stays null until set, while every string property starts
    /// as an empty string.
    /// </summary>
    public byte[] BlobData { get; set; }

	public Operation Operation { get; set; }

	public int Position { get; set; }

	public ReferenceId ReferenceId { get; set; }

    /// <summary>
    /// Identification and AfterSalesMasterData both map to VehicleIdentification. Any other
    /// ReferenceId value gives an empty string rather than null.
    /// </summary>
    public string ReferenceValue
    {
        get
        {
            switch (ReferenceId)
            {
                case ReferenceId.KbaNumber:
                    return VehicleKba;
                case ReferenceId.CustomerNumber:
                    return CustomerNumber;
                case ReferenceId.LicenseNumber:
                    return VehicleRegistration;
                case ReferenceId.Identification:
                case ReferenceId.AfterSalesMasterData:
                    return VehicleIdentification;
                case ReferenceId.OrderNr:
                    return OrderNumber;
                default:
                    return string.Empty;
            }
        }
    }

    public DateTime TimeStamp { get; set; }

	public string CustomerNumber { get; set; } = string.Empty;

	public string DId { get; set; } = string.Empty;

	public string DLoc { get; set; } = string.Empty;

	public string Data { get; set; } = string.Empty;

	public string OrderNumber { get; set; } = string.Empty;

	public string Result { get; set; } = string.Empty;

	public string TypeId { get; set; } = string.Empty;

	public string VehicleIdentification { get; set; } = string.Empty;

	public string VehicleKba { get; set; } = string.Empty;

	public string VehicleRegistration { get; set; } = string.Empty;

	public string Version { get; set; } = string.Empty;
}
