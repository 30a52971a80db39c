/*
 * Terminal state of the decoder. Decode reads nothing and returns zero, DecodedObject is always
 * null, and Initialize ignores its argument. The engine stays here until another state is made
 * current.
 */
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

public class ErrorState : ProtocolStateBase, IProtocolState
{
    public ErrorState(ProtocolEngineReference engineReference)
        : base(engineReference)
    {
    }

    public IMilanixBase DecodedObject => null;

    public EngineState State => EngineState.Error;

    public int Decode(byte[] buffer, int length, string context = null)
    {
        return 0;
    }

    public void Initialize(IMilanixBase lastUsed)
    {
    }
}
