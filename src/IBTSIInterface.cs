/*
 * Declares the COM-visible contract: IBTSI takes a Message call (no result) and a Command call
 * that returns bytes, both keyed by a uint code with a byte-array payload, while IBTSIEvents
 * carries the same two shapes back as dispatch-only events.
 */
using System.Runtime.InteropServices;

namespace RALVITEC
{
    /// <summary>
    /// Its signature matches IBTSIEvents.EventMessage, so a handler can back that event.
    /// </summary>
    public delegate void EventMessageHandler(uint Message, byte[] BytesArgs);

    public delegate byte[] EventCommandHandler(uint Command, byte[] BytesArgs);

    [ComVisibleAttribute(true), GuidAttribute("A7C39022-F566-4687-8FB7-0A3E58087E75"), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBTSIEvents
    {
        [DispId(1)]
        void EventMessage(uint Message, byte[] BytesArgs);

        /// <summary>
        /// DispId 2 keeps the reply-returning event distinct from EventMessage at DispId 1.
        /// </summary>
        [DispId(2)]
        byte[] EventCommand(uint Command, byte[] BytesArgs);
    }

    [ComVisibleAttribute(true), GuidAttribute("A1790E4B-67BB-49AD-8B69-0D85547A3DDF"), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBTSI
    {
        void Message(uint Message, byte[] BytesArgs);

        byte[] Command(uint Command, byte[] BytesArgs);
    }
}
