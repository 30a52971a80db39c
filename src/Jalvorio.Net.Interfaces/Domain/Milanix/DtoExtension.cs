/*
 * Converts transfer objects into Milanix domain objects built by an IMilanixDomainFactory, and
 * header transfer objects back into data transfer objects. Each data converter first builds a
 * header with the matching ToHeader overload, asks the factory for a data object bound to that
 * header, then copies operation, position, result and reference fields onto it. The reference
 * names differ between the sides: VehicleIdentification maps to IdentificationNumber, VehicleKba
 * to KbaNumber and VehicleRegistration to LicensePlate.
 */
namespace Jalvorio.Net.Infrastructure;

using System;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

public static class DtoExtension
{
    /// <summary>
    /// Copies the text payload and data type but not BlobData. A null dto throws before the factory
    /// is used, while a null context throws only after the header and data object have been
    /// created.
    /// </summary>
    public static IMilanixData ToDirectData(this IDataTransferObject dto, IServiceContext context, IMilanixDomainFactory domainFactory)
    {
        if (dto == null)
        {
            throw new ArgumentNullException("dto", "Data transfer object is null");
        }

        IMilanixHeader header = dto.ToHeader(domainFactory);
        IMilanixData data = domainFactory.GetData(header);

        data.Context = context ?? throw new ArgumentNullException("context", "Context is null");
        data.DataType = dto.DataType;
        data.Data = dto.Data;
        data.Operation = dto.Operation;
        data.Position = dto.Position;
        data.Result = dto.Result;
        data.Reference.CustomerNumber = dto.CustomerNumber;
        data.Reference.IdentificationNumber = dto.VehicleIdentification;
        data.Reference.KbaNumber = dto.VehicleKba;
        data.Reference.LicensePlate = dto.VehicleRegistration;
        data.Reference.OrderNumber = dto.OrderNumber;
        data.Reference.Id = dto.ReferenceId;

        return data;
    }

    /// <summary>
    /// Same mapping and null checks as ToDirectData, plus BlobData; DataType is not checked, so the
    /// blob is copied whatever the type.
    /// </summary>
    public static IMilanixData ToBlobData(this IDataTransferObject dto, IServiceContext context, IMilanixDomainFactory domainFactory)
    {
        if (dto == null)
        {
            throw new ArgumentNullException("dto", "Data transfer object is null");
        }

        IMilanixHeader header = dto.ToHeader(domainFactory);
        IMilanixData data = domainFactory.GetData(header);

        data.Context = context ?? throw new ArgumentNullException("context", "Context is null");
        data.Data = string.Empty;
        data.Operation = dto.Operation;
        data.Position = dto.Position;
        data.Result = dto.Result;
        data.Data = dto.Data;
        data.BlobData = dto.BlobData;
        data.DataType = dto.DataType;
        data.Reference.CustomerNumber = dto.CustomerNumber;
        data.Reference.IdentificationNumber = dto.VehicleIdentification;
        data.Reference.KbaNumber = dto.VehicleKba;
        data.Reference.LicensePlate = dto.VehicleRegistration;
        data.Reference.OrderNumber = dto.OrderNumber;
        data.Reference.Id = dto.ReferenceId;

        return data;
    }

    /// <summary>
    /// Payload and result become empty strings and no data type is assigned. There is no null
    /// check, so a null context is stored as is and a null hto fails with NullReferenceException
    /// inside ToHeader.
    /// </summary>
    public static IMilanixData ToData(this IHeaderTransferObject hto, IServiceContext context, IMilanixDomainFactory domainFactory)
    {
        IMilanixHeader header = hto.ToHeader(domainFactory);
        IMilanixData data = domainFactory.GetData(header);

        data.Context = context;
        data.Data = string.Empty;
        data.Operation = hto.Operation;
        data.Position = hto.Position;
        data.Result = string.Empty;
        data.Reference.CustomerNumber = hto.CustomerNumber;
        data.Reference.IdentificationNumber = hto.VehicleIdentification;
        data.Reference.KbaNumber = hto.VehicleKba;
        data.Reference.LicensePlate = hto.VehicleRegistration;
        data.Reference.OrderNumber = hto.OrderNumber;
        data.Reference.Id = hto.ReferenceId;

        return data;
    }

    /// <summary>
    /// Every header built here gets HeaderId.DataMessage, whatever the source carried.
    /// </summary>
    public static IMilanixHeader ToHeader(this IDataTransferObject dto, IMilanixDomainFactory domainFactory)
    {
        IMilanixHeader header = domainFactory.GetHeader();

        header.DId = dto.DId;
        header.DLoc = dto.DLoc;
        header.Id = HeaderId.DataMessage;
        header.TimeStamp = dto.TimeStamp;
        header.Version = dto.Version;

        return header;
    }

    public static IMilanixHeader ToHeader(this IHeaderTransferObject hto, IMilanixDomainFactory domainFactory)
    {
        IMilanixHeader header = domainFactory.GetHeader();

        header.DId = hto.DId;
        header.DLoc = hto.DLoc;
        header.Id = HeaderId.DataMessage;
        header.TimeStamp = hto.TimeStamp;
        header.Version = hto.Version;

        return header;
    }

    /// <summary>
    /// Fills the supplied dto in place and returns the same instance. Fields a header transfer
    /// object lacks are reset: Id to 0, DataType to CompleteRun, BlobData to null, Data and Result
    /// to empty strings.
    /// </summary>
    public static IDataTransferObject ToDto(this IHeaderTransferObject hto, IDataTransferObject dto)
    {
        dto.CustomerNumber = hto.CustomerNumber;
        dto.DId = hto.DId;
        dto.TypeId = hto.TypeId;
        dto.DLoc = hto.DLoc;
        dto.Id = 0;
        dto.DataType = DataType.CompleteRun;
        dto.BlobData = null;
        dto.Data = string.Empty;
        dto.Operation = hto.Operation;
        dto.OrderNumber = hto.OrderNumber;
        dto.Position = hto.Position;
        dto.ReferenceId = hto.ReferenceId;
        dto.Result = string.Empty;
        dto.TimeStamp = hto.TimeStamp;
        dto.VehicleIdentification = hto.VehicleIdentification;
        dto.VehicleKba = hto.VehicleKba;
        dto.VehicleRegistration = hto.VehicleRegistration;
        dto.Version = hto.Version;

        return dto;
    }
}
