using system.JALBEVIOKernel;
using System;

namespace WorkerJalbevioService.LoadFunctions
{
    public class CardReaderService : ICardReaderService
    {
        private bool callbacksSet;

        public bool StateOfReader { get; set; }

        public iwrapperJalbevioAPI JalbevioAPI { get; } = new wrapperJalbevioAPI();

        // The callbacks are handed to the API once, for the whole life of the service
        public void EnsureInitialized(Action<int, string> notifyHandler, Action<IntPtr, IntPtr> logHandler)
        {
            if (!callbacksSet)
            {
                JalbevioAPI.API_SetNotify(notifyHandler, logHandler);
                callbacksSet = true;
            }
        }
    }
}
