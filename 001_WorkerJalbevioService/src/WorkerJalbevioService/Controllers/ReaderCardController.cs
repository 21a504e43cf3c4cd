/*
 * Exposes three POST endpoints that drive a card reader through the Jalbevio API: one sends a
 * config message and returns the reply key, one asks for a card dump, and one writes a restore
 * message. Each endpoint first calls InitReader when the injected service reports the reader is
 * not ready. InitReader picks the reader type and port from configuration and hands AsyncNotify
 * and APILogNotify to the service as callbacks. AsyncNotify parses task_complete replies into
 * static fields, which CardRead and CardWrite read after API_Exectute returns. Because those
 * fields are static, every controller instance and every request shares them.
 */
using Microsoft.AspNetCore.Mvc;
using system.JALBEVIOKernel;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using WorkerJalbevioService.DataControllers;
using WorkerJalbevioService.Dtos.ReaderDto;
using WorkerJalbevioService.LoadFunctions;

namespace WorkerJalbevioService.Controllers
{
    /// <summary>
    /// Reader readiness is kept in the injected ICardReaderService, while card results are kept in
    /// the static fields below, so the reader callbacks and later requests see the same values.
    /// </summary>
    [ApiController]
    public class ReaderCardController : ControllerBase
    {
        private readonly ICardReaderService _cardService;
        /// <summary>
        /// Reset to zero by CleanVariables, and no other code in this file assigns it.
        /// </summary>
        static int m_LastTransactionId;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration; // Inject IConfiguration
        private int shiftStarted;
        /// <summary>
        /// InitReader and AsyncNotify append device and dump text to it; it starts as null, which
        /// string concatenation treats as empty.
        /// </summary>
        private string readerLog;
        /// <summary>
        /// Set by AsyncNotify on a successful dump and read by CardRead through the public getters
        /// below.
        /// </summary>
        static string m_DumpChip;
        static string m_DumpSN;
        static string m_DumpNetwork;
        static string m_DumpProvider;
        static string m_DumpInfo;
        /// <summary>
        /// Result code and text of the last dump notification, or of the last device listed by
        /// InitReader; CardRead returns SalesResultDsc as its error text when a read fails.
        /// </summary>
        static string SalesResultID;
        static string SalesResultDsc;
        /// <summary>
        /// Result code and text of the last restore notification, filled by AsyncNotify and checked
        /// by CardWrite.
        /// </summary>
        static string DetailsResultID;
        static string DetailsResultDsc;
        public static string DumpChip { get { return m_DumpChip; } }
        public static string DumpSN { get { return m_DumpSN; } }
        public static string DumpNetwork { get { return m_DumpNetwork; } }
        public static string DumpProvider { get { return m_DumpProvider; } }
        public static string DumpInfo { get { return m_DumpInfo; } }

        static icommonTools cmnTools = new commonTools();
        /// <summary>
        /// SetCommand, CardRead and CardWrite call this instance, while InitReader goes through
        /// _cardService.JalbevioAPI.
        /// </summary>
        static iwrapperJalbevioAPI jalbevioAPI = new wrapperJalbevioAPI();
        /// <summary>
        /// AsyncNotify and InitReader overwrite it with each deserialized reply; SetCommand and
        /// CardWrite use their own local msg of the same name.
        /// </summary>
        msg xmlMsg = new msg();

        // Constructeur avec injection de ICardReaderService
        public ReaderCardController(Microsoft.Extensions.Configuration.IConfiguration configuration, ICardReaderService cardService)
        {
            _configuration = configuration;
            _cardService = cardService;
        }

        // Méthode pour définir une commande de configuration
        [HttpPost("SetCommand")]
        public SetCommandResponse SetCommand(SetCommandRequest request)
        {
            try
            {
                // S'assurer que le lecteur est initialisé et enregistré dans DI
                if (!_cardService.StateOfReader)
                {
                    try
                    {
                        // InitReader sets StateOfReader to true only after a non-empty init reply,
                        // so this re-check catches an empty reply; exceptions such as malformed
                        // reply XML are caught just below.
                        InitReader();
                        if (!_cardService.StateOfReader) 
                        {
                            return new SetCommandResponse { Success = false, ErrorMessage = "Reader initialization failed." };
                        }
                    }
                    catch (Exception ex)
                    {
                        return new SetCommandResponse { Success = false, ErrorMessage = $"Reader initialization error: {ex.Message}" };
                    }
                }

                string xmlAPI = string.Empty;
                string xmlIN_API = string.Empty;

                // app_id and provider carry the POS and company identifiers from the request, and
                // CleanXmlJalbevioAPI turns this msg into the XML string passed to the API.
                msgConfig msgConfig = new msgConfig
                {
                    app_id = request.PosId,
                    provider = request.CompanyId

                };


                msg msgAPI = new msg { config = msgConfig };

                try
                {
                    xmlAPI = XmlTools.CleanXmlJalbevioAPI(msgAPI);
                }
                catch (Exception ex)
                {
                    return new SetCommandResponse { Success = false, ErrorMessage = $"SetCommand - CleanXmlJalbevioAPI error: {ex.Message}" };
                }



                // Negative codes mean failure; zero or positive continues, and xmlIN_API then
                // holds the reply XML.
                int result = jalbevioAPI.API_SetCommand(xmlAPI, ref xmlIN_API);
                if (result < 0)
                {
                    return new SetCommandResponse { Success = false, ErrorMessage = $"SetCommand - API_SetCommand error: {result}" };
                }
                // If the reply has no config_reply element, reading key throws, and the outer
                // catch returns that message with Success false.
                msg xmlMsg = XmlTools.ConvertToXmlAPI(xmlIN_API);

                // Retourner la réponse
                return new SetCommandResponse
                {
                    Success = true,
                    PosKey = xmlMsg.config_reply.key
                };
            }
            catch (Exception ex)
            {
                // Retourner une erreur en cas d'exception
                return new SetCommandResponse { Success = false, ErrorMessage = ex.Message };
            }
        }

        // Méthode pour lire une carte
        [HttpPost("CardRead")]
        public CardReadResponse CardRead(BaseRequest request)
        {
            try
            {
                // S'assurer que le lecteur est initialisé et enregistré dans DI
                if (!_cardService.StateOfReader)
                {
                    try
                    {
                        InitReader();
                        if (!_cardService.StateOfReader)
                        {
                            return new CardReadResponse { Success = false, ErrorMessage = "Reader initialization failed." };
                        }
                    }
                    catch (Exception ex)
                    {
                        return new CardReadResponse { Success = false, ErrorMessage = $"Reader initialization error: {ex.Message}" };
                    }
                }

                string xmlIN_API = string.Empty;
                // CompanyId is passed as the port argument; a non-numeric or negative value makes
                // Convert.ToUInt32 throw, which lands in the outer catch.
                uint portA = Convert.ToUInt32(request.CompanyId);
                // The outcome is read from the static fields that AsyncNotify fills, not from
                // xmlIN_API, which is not read after this call.
                jalbevioAPI.API_CardDump(portA, ref xmlIN_API);
                // API_Execute here
                jalbevioAPI.API_Exectute();

                // Vérifier si la lecture a réussi
                if (DumpChip == "" || DumpNetwork == "" || DumpProvider == "" || DumpInfo == null)
                {
                    // A failed dump leaves SalesResultDsc as AsyncNotify set it, for example "Card
                    // not detected!" for -3997, and this path returns without calling
                    // CleanVariables.
                    return new CardReadResponse { Success = false, ErrorMessage = SalesResultDsc };
                }

                // Retourner les données lues
                var response = new CardReadResponse
                {
                    Success = true,
                    Chip = Convert.ToInt64(DumpChip),
                    Network = Convert.ToInt64(DumpNetwork),
                    Provider = Convert.ToInt64(DumpProvider),
                    Dump = DumpInfo,
                    ResultId = SalesResultID
                };
                
                // Clears the shared results only after the response has copied them, so the next
                // read starts from empty strings.
                CleanVariables();
                return response;
            }
            catch (Exception ex)
            {
                // Retourner une erreur en cas d'exception
                return new CardReadResponse { Success = false, ErrorMessage = ex.Message };
            }
        }

        // Méthode pour écrire une carte
        [HttpPost("CardWrite")]
        public CardWriteResponse CardWrite(CardWriteRequest request)
        {
            try
            {
                // S'assurer que le lecteur est initialisé et enregistré dans DI
                if (!_cardService.StateOfReader)
                {
                    try
                    {
                        InitReader();
                        if (!_cardService.StateOfReader)
                        {
                            return new CardWriteResponse { Success = false, ErrorMessage = "Reader initialization failed." };
                        }
                    }
                    catch (Exception ex)
                    {
                        return new CardWriteResponse { Success = false, ErrorMessage = $"Reader initialization error: {ex.Message}" };
                    }
                }
                string xmlIN_API = string.Empty;
                msgRestoreCard restoreCard = new msgRestoreCard();
                // Convert.ToUInt32 and Convert.ToSByte throw on out-of-range values (network and
                // provider must fit -128 to 127), and the outer catch reports this as a write
                // failure.
                restoreCard.chip_low = Convert.ToUInt32(request.Chip);
                restoreCard.chip_lowSpecified = true;
                restoreCard.network_id = Convert.ToSByte(request.Network);
                restoreCard.network_idSpecified = true;
                restoreCard.provider = Convert.ToSByte(request.Provider);
                restoreCard.providerSpecified = true;
                // With sn marked unspecified, XmlSerializer leaves it out, while the other three
                // Specified flags make their values appear.
                restoreCard.snSpecified = false;



                msgRestore restore = new msgRestore();
                restore.card = restoreCard;
                restore.dump = request.Dump;

                msg xmlMsg = new msg();
                xmlMsg.restore = restore;
                string xmlAPI = XmlTools.CleanXmlJalbevioAPI(xmlMsg);

                // Utiliser JalbevioApi pour écrire sur la carte
                DetailsResultID = string.Empty;
                // Both are cleared right before the call, so TryParse below fails if no restore
                // notification arrives, and a value from an earlier write is not mistaken for this
                // one.
                DetailsResultDsc = string.Empty;
                // The restore message goes through API_SetCommand like the config message, and the
                // write result comes from AsyncNotify after API_Exectute.
                int result = jalbevioAPI.API_SetCommand(xmlAPI, ref xmlIN_API);

                // API_Execute here
                jalbevioAPI.API_Exectute();

                // Success needs all three of these: a non-negative call result, a numeric
                // DetailsResultID, and that number being non-negative; for example, result 0 with
                // DetailsResultID "-2" fails with ResultId "-2".
                if (result < 0 || !int.TryParse(DetailsResultID, out int detailsResult) || detailsResult < 0)
                {
                    return new CardWriteResponse { Success = false, ErrorMessage = $"Is not possible to Write Card {result} {DetailsResultDsc}", ResultId = DetailsResultID };
                }

                // Retourner la réponse
                return new CardWriteResponse
                {
                    Success = true,
                    Dump = xmlIN_API,
                    ResultId = DetailsResultID
                };
            }
            catch (Exception ex)
            {
                // Retourner une erreur en cas d'exception
                return new CardWriteResponse { Success = false, ErrorMessage = "Is not possible to Write Card " + ex };
            }
        }

        /// <summary>
        /// Resets the shared result fields to empty strings and the transaction id to zero;
        /// m_DumpChip and m_DumpSN keep their values.
        /// </summary>
        public static void CleanVariables()
        {
            SalesResultID = string.Empty;
            SalesResultDsc = string.Empty;
            DetailsResultID = string.Empty;
            DetailsResultDsc = string.Empty;
            m_DumpNetwork = string.Empty;
            m_DumpInfo = string.Empty;
            m_DumpProvider = string.Empty;
            m_LastTransactionId = 0;
        }

        /// <summary>
        /// Parses msg_input as a msg XML document; only the "dump" and "restore" task types change
        /// the static fields, and any other reply just replaces xmlMsg.
        /// </summary>
        private void AsyncNotify(int in_result, string msg_input)
        {
            // Deserialize results
            XmlSerializer serializer = new XmlSerializer(typeof(msg));
            using (StringReader reader = new StringReader(msg_input))
            {
                xmlMsg = (msg)serializer.Deserialize(reader);
                if (xmlMsg.task_complete != null)
                {
                    // Dump Result
                    if (xmlMsg.task_complete.type == "dump" && xmlMsg.task_complete.result >= 0)
                    {
                        readerLog += "Chip Number: " + xmlMsg.task_complete.card.chip_low.ToString() + "\n";
                        readerLog += "Network: " + xmlMsg.task_complete.card.network_id.ToString() + "\n";
                        readerLog += "Provider: " + xmlMsg.task_complete.card.provider.ToString() + "\n";
                        readerLog += "Dump: " + xmlMsg.task_complete.dump.ToString() + "\n";

                        // m_DumpSN gets the same chip_low value as m_DumpChip.
                        m_DumpChip = xmlMsg.task_complete.card.chip_low.ToString();
                        m_DumpSN = xmlMsg.task_complete.card.chip_low.ToString();
                        m_DumpNetwork = xmlMsg.task_complete.card.network_id.ToString();
                        // Provider 0 falls back to the network id, so network 5 with provider 0
                        // gives DumpProvider "5".
                        if (xmlMsg.task_complete.card.provider == 0) { m_DumpProvider = DumpNetwork; } else { m_DumpProvider = xmlMsg.task_complete.card.provider.ToString(); }
                        m_DumpInfo = xmlMsg.task_complete.dump.ToString();

                        SalesResultID = xmlMsg.task_complete.result.ToString();
                        SalesResultDsc = "Card read correctly";
                    }
                    else if (xmlMsg.task_complete.type == "dump" && xmlMsg.task_complete.result < 0)
                    {
                        SalesResultID = xmlMsg.task_complete.result.ToString();
                        // Only -3997 and -3996 get a text, and any other negative code keeps
                        // whatever SalesResultDsc held before.
                        if (xmlMsg.task_complete.result == -3997)
                        {
                            SalesResultDsc = "Card not detected!";
                        }
                        if (xmlMsg.task_complete.result == -3996)
                        {
                            SalesResultDsc = "DETECT_WRONG_CARD!";
                        }

                    }
                    // Restore Result
                    else if (xmlMsg.task_complete.type == "restore")
                    {
                        // Any non-negative result counts as a successful write, the same sign rule
                        // CardWrite applies to this string.
                        DetailsResultID = xmlMsg.task_complete.result.ToString();
                        if (xmlMsg.task_complete.result >= 0)
                        {
                             DetailsResultDsc = "Write card successfully";
                        }
                        else
                        {
                            DetailsResultDsc = "Write card NOT successfully";
                        } 
                    }
                }
            }
        }

        /// <summary>
        /// Takes a printf-style format pointer and a pointer to an array of argument slots,
        /// rebuilds the text in C# and writes it to the console with an "Error: " prefix.
        /// </summary>
        private void APILogNotify(IntPtr fmtAux, IntPtr argsAddress)
        {
            string string_aux = null;
            // Hope maximum number of parameters won't exceed this value 
            int MAX_ARGS = 100;
            IntPtr arg_addr_aux = IntPtr.Zero;

            // Copy args from unmanaged to a a managed array 
            IntPtr[] arguments = new IntPtr[MAX_ARGS];
            // Copies 100 pointer-sized slots from argsAddress regardless of what the format needs;
            // each conversion below consumes the next slot in order.
            Marshal.Copy(argsAddress, arguments, 0, MAX_ARGS);

            /////////// format string -> c# string
            string fmtString = cmnTools.IntPtrToString(fmtAux);
            /////////////////////////////////

            // process each argument into output string
            int iParams = 0;
            for (int jj = 0; jj < fmtString.Length; jj++)
            {
                if (fmtString[jj] != '%')
                {
                    string_aux = string_aux + fmtString[jj];
                    continue;
                }
                // The character after '%' selects the conversion, and jj++ in each case skips it;
                // an unrecognized character consumes no slot and is appended as plain text on the
                // next pass, so "%f" prints "f".
                char fmt = fmtString[jj + 1];
                switch (fmt)
                {
                    case 'd':
                        // %d prints the slot's raw value in decimal, so a slot holding -5 prints
                        // "-5", while %u and %x go through IntPtrToUInt32.
                        string_aux = string_aux + arguments[iParams].ToString();
                        iParams++;
                        jj++;
                        break;

                    case 'u':
                        string_aux = string_aux + cmnTools.IntPtrToUInt32(arguments[iParams]).ToString();
                        iParams++;
                        jj++;
                        break;

                    case 'x':
                        string_aux = string_aux + cmnTools.IntPtrToUInt32(arguments[iParams]).ToString("x");
                        iParams++;
                        jj++;
                        break;

                    case 's':
                        // %s treats the slot as a pointer to an ANSI string.
                        string_aux = string_aux + Marshal.PtrToStringAnsi(arguments[iParams]);
                        iParams++;
                        jj++;
                        break;
                }
            }
            Console.WriteLine("Error: " + string_aux + Environment.NewLine);
        }

        /// <summary>
        /// Chooses the reader type and port from AppSettings, registers the callbacks, initializes
        /// the reader if it is not ready, and parses the device list in the reply; it sets
        /// StateOfReader and returns true only after a non-empty reply.
        /// </summary>
        private bool InitReader()
        {
            string readerType = string.Empty;
            string portName = string.Empty;
            string sReply = string.Empty;

            // Our Code or Jalbevio Code
            if (_configuration["AppSettings:LoGo"] == "1")
            {
                readerType = "LOGO";
                portName = "LoGO";
            }
            else if (_configuration["AppSettings:ASK"] != "0")
            {
                readerType = "ASK";
                // ASK = "COM3" gives "\\.\COM3,115200", while jalbevioLEITORA = "4" gives
                // "\\.\COM4,115200" because the COM prefix is added in that branch.
                portName = "\\\\.\\" + _configuration["AppSettings:ASK"] + ",115200";
            }
            else if (_configuration["AppSettings:jalbevioLEITORA"] != "0")
            {
                readerType = "JALBEVIO_LEITORA";
                portName = "\\\\.\\COM" + _configuration["AppSettings:jalbevioLEITORA"] + ",115200";
            }
            else
            {
                readerType = "LOGO";
                portName = "SpringCard";
            }


            // Pass the callbacks to the service instead of the controller creating them
            _cardService.EnsureInitialized(AsyncNotify, APILogNotify);

            // API_Init here
            if (!_cardService.StateOfReader)
            {
                // EnsureInitialized runs first so the callbacks are in place before
                // API_ReaderInit; if StateOfReader is already true, sReply stays empty and the
                // method returns false.
                _cardService.JalbevioAPI.API_ReaderInit(readerType, portName, ref sReply);
            }
            Console.WriteLine(sReply);

            // Deserialize results
            if (sReply == "")
            {
                // An empty reply leaves StateOfReader unchanged, and callers report that as an
                // initialization failure.
                return false;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(msg));
            using (StringReader reader = new StringReader(sReply))
            {
                xmlMsg = (msg)serializer.Deserialize(reader);
                if (xmlMsg.devices != null)
                {
                    if (xmlMsg.devices.Length != 0)
                    {
                        // With several devices, the last one's result and version end up in
                        // SalesResultID and SalesResultDsc.
                        foreach (var xmlaux in xmlMsg.devices)
                        {
                            readerLog += "\"TYPE\": " + xmlaux.type + " - " + "\"RESULT\": " + xmlaux.result.ToString() + " - " + "\"VERSION\": " + xmlaux.version;
                            SalesResultID = xmlaux.result.ToString();
                            SalesResultDsc = xmlaux.version.ToString();
                        }
                    }
                }
            }
            
            // Set after parsing, so an exception from Deserialize leaves the reader marked not
            // ready and the next request tries again.
            _cardService.StateOfReader = true;

            return true;
        }

    }
}
