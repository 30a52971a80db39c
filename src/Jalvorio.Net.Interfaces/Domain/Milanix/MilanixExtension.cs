/*
 * Copies Milanix domain objects into caller-supplied transfer objects: data into a data or header
 * transfer object, a header into a data transfer object, and a message into a message transfer
 * object. Each method fills the given instance in place, returns it, and throws
 * ArgumentNullException when the source is null. TypeId is taken from the header DId as the five
 * characters starting at index 5, so a DId needs at least ten characters; with exactly ten, TypeId
 * is its last five.
 */
namespace Jalvorio.Net.Infrastructure;

using System;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

public static class MilanixExtension
{
    public static IDataTransferObject ToDto(this IMilanixData data, IDataTransferObject dto)
    {
        if (data == null)
        {
            throw new ArgumentNullException("data", "Milanix data object is null");
        }

        dto.CustomerNumber = data.Reference.CustomerNumber;
        dto.DId = data.Header.DId;
        dto.TypeId = data.Header.DId.Substring(5, 5);
        dto.DLoc = data.Header.DLoc;
        dto.DataType = data.DataType;
        dto.Operation = data.Operation;
        dto.OrderNumber = data.Reference.OrderNumber;
        dto.Position = data.Position;
        dto.ReferenceId = data.Reference.Id;
        dto.Result = data.Result;
        dto.TimeStamp = data.Header.TimeStamp;
        dto.TypeId = data.Header.DId.Substring(5, 5);
        dto.VehicleIdentification = data.Reference.IdentificationNumber;
        dto.VehicleKba = data.Reference.KbaNumber;
        dto.VehicleRegistration = data.Reference.LicensePlate;
        dto.Version = data.Header.Version;

        // A null payload is replaced by an empty string on both the source data object and the
        // dto.
        dto.Data = data.Data ?? (data.Data = string.Empty);

        dto.DataLength = data.Data == null ? 0 : data.Length;

        // For CompleteRun data, or when no blob is present, the dto keeps whatever BlobData it
        // already held.
        if (data.DataType != DataType.CompleteRun && data.BlobData != null)
        {
            dto.BlobData = data.BlobData;
        }

        return dto;
    }

    /// <summary>
    /// Only header fields are written; payload and reference fields of the dto stay as they were.
    /// </summary>
    public static IDataTransferObject ToDto(this IMilanixHeader header, IDataTransferObject dto)
    {
        if (header == null)
        {
            throw new ArgumentNullException("header", "Milanix header object is null");
        }

        dto.DId = header.DId;
        dto.TypeId = header.DId.Substring(5, 5);
        dto.DLoc = header.DLoc;
        dto.TimeStamp = header.TimeStamp;
        dto.TypeId = header.DId.Substring(5, 5);
        dto.Version = header.Version;

        return dto;
    }

    /// <summary>
    /// Same mapping as the data ToDto, without payload, data type, result, length and blob fields.
    /// </summary>
    public static IHeaderTransferObject ToHto(this IMilanixData data, IHeaderTransferObject hto)
    {
        if (data == null)
        {
            throw new ArgumentNullException("data", "Milanix data object is null");
        }

        hto.CustomerNumber = data.Reference.CustomerNumber;
        hto.DId = data.Header.DId;
        hto.TypeId = data.Header.DId.Substring(5, 5);
        hto.DLoc = data.Header.DLoc;
        hto.Operation = data.Operation;
        hto.OrderNumber = data.Reference.OrderNumber;
        hto.Position = data.Position;
        hto.ReferenceId = data.Reference.Id;
        hto.TimeStamp = data.Header.TimeStamp;
        hto.VehicleIdentification = data.Reference.IdentificationNumber;
        hto.VehicleKba = data.Reference.KbaNumber;
        hto.VehicleRegistration = data.Reference.LicensePlate;
        hto.Version = data.Header.Version;

        return hto;
    }

    /// <summary>
    /// Text is taken from the message's Message property, and no TypeId is set.
    /// </summary>
    public static IMessageTransferObject ToMto(this IMilanixMessage message, IMessageTransferObject mto)
    {
        if (message == null)
        {
            throw new ArgumentNullException("message", "Milanix message object is null");
        }

        mto.DId = message.Header.DId;
        mto.DLoc = message.Header.DLoc;
        mto.Number = message.Number;
        mto.Severity = message.Severity;
        mto.Text = message.Message;
        mto.TimeStamp = message.Header.TimeStamp;
        mto.Version = message.Header.Version;

        return mto;
    }
}
