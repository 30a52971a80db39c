namespace Jalvorio.Net.ProtocolEngine;

/// <summary>
/// Holds the sizes of the different protocols' message sizes
/// </summary>
/// <remarks>
/// <em>
/// V2U = Unicode (UTF-16)
/// <br/>
/// V2A = ASCII (CP1252)
/// <br/>
/// V1 = RAW (CP1252)
/// </em>
/// </remarks>
/// <seealso cref="ProtocolSizes"/>
public static class PacketSizes
{
	/// <summary>
	/// Total byte size for V1 messages
	/// </summary>
	public const int TotalSizeV1 = 1024;
	/// <summary>
	/// Total byte size for V2A messages
	/// </summary>
	public const int TotalSizeV2A = 2048;
	/// <summary>
	/// Total byte size for V2U messages
	/// </summary>
	public const int TotalSizeV2U = 4096;
}

/// <summary>
/// The size in bytes of parts in Milanix
/// </summary>
public static class ProtocolSizes
{
	/// <summary>
	/// Size in bytes of a message's Header
	/// </summary>
	public const int HeaderSize = 40;

	/// <summary>
	/// Size in bytes of a blob's Header
	/// </summary>
	public const int BlobHeaderSize = 5;

	/// <summary>
	/// Size in bytes of a ready Message
	/// </summary>
	public const int ReadySize = 15;

	/// <summary>
	/// Size in bytes of a login (message access=«LOGIN»)
	/// </summary>
	public const int LoginSize = 159;

	/// <summary>
	/// Size in bytes of a standard message
	/// </summary>
	public const int MessageSize = 125;

	/// <summary>
	/// Size in bytes of an milanix reference
	/// </summary>
	public const int ReferenceSize = 161;

	/// <summary>
	/// Size in bytes of the blob for <see cref="PacketSizes.TotalSizeV1">V1</see>
	/// </summary>
	public const int BlobSizeV1 = PacketSizes.TotalSizeV1 - HeaderSize - BlobHeaderSize;

	/// <summary>
	/// Size in bytes of the blob for <see cref="PacketSizes.TotalSizeV2A">V2A</see>
	/// </summary>
	public const int BlobSizeV2A = PacketSizes.TotalSizeV2A - HeaderSize - BlobHeaderSize;
	/// <summary>
	/// Size in bytes of the blob for <see cref="PacketSizes.TotalSizeV2U">V2U</see>
	/// </summary>
	public const int BlobSizeV2U = PacketSizes.TotalSizeV2U - 2 * (HeaderSize + BlobHeaderSize);
}
