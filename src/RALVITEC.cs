/*
 * Exposes a COM object whose Message and Command calls carry raw byte arguments. Each call wraps
 * those bytes in a RALVITECMessageBlockRead and hands them to a RALVITECConnection that holds a
 * reference back to this object. For Command, the bytes the connection writes into a fresh
 * RALVITECMessageBlockWrite are returned. The DoEvent methods go the other way and raise the COM
 * events declared through IBTSIEvents.
 */
using System;
using System.Runtime.InteropServices;

namespace RALVITEC
{
    [ComVisible(true)]
    [ProgId("RALVITEC.RALVITEC")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IBTSIEvents))]
    [Guid("AE77481E-BF28-4E03-A2A4-9B127A5DAFE3")]
    public class RALVITEC : IBTSI
    {
        public RALVITECConnection obConnection;

        public event EventMessageHandler EventMessage;
        public event EventCommandHandler EventCommand;

        public RALVITEC()
        {
            obConnection = new RALVITECConnection(this);
        }
        
        ~RALVITEC()
        {
            obConnection = null;
        }

        public void Message(uint Message, byte[] BytesArgs)
        {
            RALVITECMessageBlockRead obArgs = new RALVITECMessageBlockRead(BytesArgs);

            obConnection.Message(Message, obArgs);
        }

        public byte[] Command(uint Command, byte[] BytesArgs)
        {
            RALVITECMessageBlockRead obArgs = new RALVITECMessageBlockRead(BytesArgs);
            RALVITECMessageBlockWrite obResult = new RALVITECMessageBlockWrite();

            obConnection.Command(Command, obArgs, obResult);

            return obResult.Bytes;
        }

        public void DoEventMessage(uint Message)
        {
            // Raised with null bytes when the caller supplies no argument block.
            if (EventMessage != null) EventMessage(Message, null);
        }

        public void DoEventMessage(uint Message, RALVITECMessageBlockWrite Args)
        {
            if (EventMessage != null) EventMessage(Message, Args.Bytes);
        }

        public void DoEventCommand(uint Command, RALVITECMessageBlockRead Result)
        {
            // With no EventCommand subscriber, Result is initialised with null, so its length is
            // zero and every read from it fails.
            Result.Init((EventCommand != null) ? EventCommand(Command, null) : null);
        }

        public void DoEventCommand(uint Command, RALVITECMessageBlockWrite Args, RALVITECMessageBlockRead Result)
        {
            Result.Init((EventCommand != null) ? EventCommand(Command, Args.Bytes) : null);
        }
    }
}
