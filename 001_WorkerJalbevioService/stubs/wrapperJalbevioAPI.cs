// Stand-in for the JALBEVIO reader API, a native library over a card-reader device, neither of which
// can be had here. It acts as one reader with one card slot. Its state is static, so every wrapper
// object shares it as they would share the native library's. Tasks sent by API_SetCommand (restore)
// and API_CardDump are queued and run by API_Exectute, which answers through the notify callback.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WorkerJalbevioService.DataControllers;

namespace system.JALBEVIOKernel
{
    public class wrapperJalbevioAPI : iwrapperJalbevioAPI
    {
        /// <summary>
        /// Dump result code used when the slot holds no card.
        /// </summary>
        const int CARD_NOT_DETECTED = -3997;
        /// <summary>
        /// Size of the argument block WriteLog hands to the log callback, in pointer-sized words;
        /// words with no argument stay zero.
        /// </summary>
        const int LOG_ARGS = 100;

        /// <summary>
        /// Guards the queue and the callbacks, and also the slot fields, since the queued tasks
        /// only run inside API_Exectute under this lock.
        /// </summary>
        static readonly object stateLock = new object();
        static readonly Queue<Func<msgTask_complete>> pendingTasks = new Queue<Func<msgTask_complete>>();
        static Action<int, string> notify;
        static Action<IntPtr, IntPtr> log;
        /// <summary>
        /// Empty until a queued restore has run; a dump before that answers CARD_NOT_DETECTED.
        /// </summary>
        static msgRestoreCard slotCard;
        static string slotDump;

        public void API_SetNotify(Action<int, string> notifyHandler, Action<IntPtr, IntPtr> logHandler)
        {
            lock (stateLock)
            {
                notify = notifyHandler;
                log = logHandler;
            }
        }

        public int API_ReaderInit(string readerType, string portName, ref string reply)
        {
            // Always succeeds, echoing the reader type and port in a one-device devices reply.
            msgDevice device = new msgDevice { type = readerType, result = 0, version = "stand-in 1.0 (" + portName + ")" };
            reply = XmlTools.CleanXmlJalbevioAPI(new msg { devices = new[] { device } });
            return 0;
        }

        public int API_SetCommand(string xml, ref string reply)
        {
            msg request = XmlTools.ConvertToXmlAPI(xml);
            // A config section is answered at once and wins over a restore in the same message; a
            // message with neither section returns -1.
            if (request.config != null)
            {
                string source = request.config.app_id + ":" + request.config.provider;
                // The key is the first 16 hex digits (8 bytes) of the SHA-256 of
                // "app_id:provider", in upper case, so the same pair always gets the same key;
                // app_id 7 and provider 3 hash the text "7:3".
                string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).Substring(0, 16);
                reply = XmlTools.CleanXmlJalbevioAPI(new msg { config_reply = new msgConfig_reply { key = key } });
                return 0;
            }
            if (request.restore != null)
            {
                msgRestore restore = request.restore;
                lock (stateLock)
                {
                    // Only queued here: the slot changes when API_Exectute runs.
                    pendingTasks.Enqueue(() => Restore(restore));
                }
                return 0;
            }
            return -1;
        }

        public int API_CardDump(uint port, ref string reply)
        {
            lock (stateLock)
            {
                // Queued behind any earlier restore, so the dump reads the slot as those restores
                // leave it.
                pendingTasks.Enqueue(() => Dump(port));
            }
            return 0;
        }

        public int API_Exectute()
        {
            lock (stateLock)
            {
                // Runs the tasks in the order they were sent, all under the lock, and reports each
                // through notify with its result code and a task_complete message; with no notify
                // set, the tasks still run and their reports are dropped.
                while (pendingTasks.Count > 0)
                {
                    msgTask_complete taskComplete = pendingTasks.Dequeue()();
                    notify?.Invoke(taskComplete.result, XmlTools.CleanXmlJalbevioAPI(new msg { task_complete = taskComplete }));
                }
            }
            return 0;
        }

        static msgTask_complete Restore(msgRestore restore)
        {
            slotCard = restore.card;
            slotDump = restore.dump;
            return new msgTask_complete { type = "restore", result = 0 };
        }

        static msgTask_complete Dump(uint port)
        {
            if (slotCard == null)
            {
                WriteLog("CardDump on port %u: no card detected (%d)", port, CARD_NOT_DETECTED);
                return new msgTask_complete { type = "dump", result = CARD_NOT_DETECTED };
            }
            return new msgTask_complete { type = "dump", result = 0, card = slotCard, dump = slotDump };
        }

        // As the native library does: a C format string and a block of argument words
        static void WriteLog(string format, params long[] arguments)
        {
            if (log == null)
            {
                return;
            }
            // The format goes over as ANSI text and each argument as one pointer-sized word, as in
            // a C varargs block; both blocks are freed when log returns, so the callback must copy
            // anything it keeps.
            IntPtr fmt = Marshal.StringToHGlobalAnsi(format);
            IntPtr args = Marshal.AllocHGlobal(LOG_ARGS * IntPtr.Size);
            try
            {
                IntPtr[] words = new IntPtr[LOG_ARGS];
                // At most LOG_ARGS arguments fit; more would index past the end of words.
                for (int i = 0; i < arguments.Length; i++)
                {
                    words[i] = new IntPtr(arguments[i]);
                }
                Marshal.Copy(words, 0, args, LOG_ARGS);
                log(fmt, args);
            }
            finally
            {
                Marshal.FreeHGlobal(args);
                Marshal.FreeHGlobal(fmt);
            }
        }
    }
}
