/*
 * Contract for the shared reader state: a readiness flag, the API wrapper, and registration of the
 * notify and log callbacks.
 */
using system.JALBEVIOKernel;
using System;

namespace WorkerJalbevioService.LoadFunctions
{
    public interface ICardReaderService
    {
        bool StateOfReader { get; set; }
        iwrapperJalbevioAPI JalbevioAPI { get; }
        void EnsureInitialized(Action<int, string> notifyHandler, Action<IntPtr, IntPtr> logHandler);
    }
}
