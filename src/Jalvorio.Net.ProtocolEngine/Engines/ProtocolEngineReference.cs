/*
 * Holds the protocol state machine: one instance of each state, the current state, the text
 * encoding with its character width, and the error counters the states update. Every state gets
 * this object, so the states switch CurrentState themselves and read Encoding and CharSize when
 * they slice buffers. Decode and the read-size properties forward to whichever state is current,
 * and Reset returns the engine to the header state.
 */
using System.Text;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Infrastructure;
using NLog;

namespace Jalvorio.Net.ProtocolEngine;

/// <inheritdoc cref="IProtocolEngine" />
public class ProtocolEngineReference : IProtocolEngine
{
	private Encoding m_Encoding;
	private readonly Logger m_Logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Registers the code-page provider so that Encoding.GetEncoding can resolve non-Unicode code
	/// pages such as 1252 on .NET Core and later.
	/// </summary>
	static ProtocolEngineReference() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

	/// <inheritdoc />
	public ProtocolEngineReference(IMilanixDomainFactory factory, IRuntimeSettings settings)
	{
		RuntimeSettings = settings;
		// DomainFactory is set before the states are built because the shown state constructors
		// call it.
		DomainFactory = factory;
		HeaderState = new HeaderState(this);
		ReferenceState = new ReferenceState(this);
		DataState = new DataState(this);
		ErrorState = new ErrorState(this);
		MessageState = new MessageState(this);
		ReadyState = new ReadyState(this);
		LoginState = new LoginState(this);
		BlobHeaderState = new BlobHeaderState(this);
		BlobState = new BlobState(this);
		CharSize = 1;
		CurrentState = HeaderState;
		HeaderState.Initialize(null);
		m_Encoding = Encoding.GetEncoding(settings.NonUnicodeEncoding);
	}

	private IProtocolState HeaderState { get; }

	internal IProtocolState ReferenceState { get; }

	internal IProtocolState DataState { get; }

	internal IProtocolState ErrorState { get; }

	internal IProtocolState MessageState { get; }

	internal IProtocolState ReadyState { get; }

	internal IProtocolState LoginState { get; }

	internal IProtocolState BlobHeaderState { get; }

	internal IProtocolState BlobState { get; }

	/// <inheritdoc />
	public IProtocolState CurrentState { get; internal set; }

	/// <summary>
	///     Get the Size of the characters of the Encoding in bytes.
	/// </summary>
	/// <remarks>Equals that of NonUnicode if not changed explicitly via <see cref="Encoding" /></remarks>
	public int CharSize { get; private set; }

	/// <inheritdoc />
	public IMilanixBase DecodedObject => CurrentState.DecodedObject;

	/// <inheritdoc />
	public IMilanixDomainFactory DomainFactory { get; set; }

	/// <inheritdoc />
	public Encoding Encoding
	{
		get => m_Encoding;
		set
		{
			// Setting the same code page does nothing, so CharSize stays as it is.
			if (m_Encoding.CodePage == value.CodePage)
			{
				m_Logger.Trace($"Encoding unchanged: {m_Encoding.CodePage}");
				return;
			}

			// A change is accepted only when the old or the new code page is the configured
			// NonUnicodeEncoding. For example, if that setting is 1252, going from 1252 to UTF-16
			// (1200) is accepted and sets CharSize to 2, while going from 1200 to 1201 is refused
			// and only logged.
			if (m_Encoding.CodePage == RuntimeSettings.NonUnicodeEncoding || value.CodePage == RuntimeSettings.NonUnicodeEncoding)
			{
				m_Logger.Debug($"Encoding changed from {m_Encoding.CodePage} to {value.CodePage}");
				m_Encoding = value;
				if (m_Encoding.Equals(Encoding.Unicode) || m_Encoding.Equals(Encoding.BigEndianUnicode))
					CharSize = 2;
				else
					CharSize = 1;

				m_Logger.Debug($"Changed CharSize to {CharSize}");
				return;
			}

			if (value.CodePage != RuntimeSettings.NonUnicodeEncoding)
			{
				m_Logger.Error(
					$"Can't change encoding from {m_Encoding.CodePage} to {value.CodePage}, NonUnicodeEncoding={RuntimeSettings.NonUnicodeEncoding}");
			}
		}
	}

	/// <inheritdoc />
	public int ErrorCount { get; internal set; }

	/// <inheritdoc />
	public ProtocolError LastFatalError { get; internal set; }

	/// <inheritdoc />
	public int NumberOfCharsToRead => CurrentState.NumberOfCharsToRead;

	/// <inheritdoc />
	public int NumberOfBytesToRead => (State == EngineState.Blob) ?
		CurrentState.NumberOfCharsToRead :
		CurrentState.NumberOfCharsToRead * CharSize;

	/// <inheritdoc />
	public IRuntimeSettings RuntimeSettings { get; }

	/// <inheritdoc />
	public EngineState State => CurrentState.State;

	/// <inheritdoc />
	public int Decode(byte[] buffer, int length, string context = null)
	{
		// The state's own Decode may replace CurrentState, so the returned count belongs to the
		// state that is current afterwards.
		return CurrentState.Decode(buffer, length, context);
	}

	/// <inheritdoc />
	public void Reset()
	{
		CurrentState = HeaderState;
		HeaderState.Initialize(null);
	}
}
