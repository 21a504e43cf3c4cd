/*
 * Reader API contract exposed to COM as a dispatch interface: callback registration, reader
 * opening, XML commands, card dump requests and an execute step, answering with int codes and ref
 * reply text.
 */
using System;
using System.Runtime.InteropServices;

namespace system.JALBEVIOKernel
{
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface iwrapperJalbevioAPI
    {
        [ComVisible(true)]
        void API_SetNotify(Action<int, string> notifyHandler, Action<IntPtr, IntPtr> logHandler);

        [ComVisible(true)]
        int API_ReaderInit(string readerType, string portName, ref string reply);

        [ComVisible(true)]
        int API_SetCommand(string xml, ref string reply);

        [ComVisible(true)]
        int API_CardDump(uint port, ref string reply);

        [ComVisible(true)]
        int API_Exectute();
    }
}
