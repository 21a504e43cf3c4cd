/*
 * JSON bodies of the reader endpoints: each request names a POS and a company, each response
 * carries a success flag and an error message, and the card types add chip, network and provider
 * numbers, a dump string and a result id.
 */
namespace WorkerJalbevioService.Dtos.ReaderDto
{
    public class BaseRequest
    {
        public int PosId { get; set; }
        public int CompanyId { get; set; }
    }

    /// <summary>
    /// Adds no field; the command needs only the POS and the company.
    /// </summary>
    public class SetCommandRequest : BaseRequest
    {
    }

    public class CardWriteRequest : BaseRequest
    {
        public long Chip { get; set; }
        public long Network { get; set; }
        public long Provider { get; set; }
        public string Dump { get; set; }
    }

    public class BaseResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class SetCommandResponse : BaseResponse
    {
        public string PosKey { get; set; }
    }

    public class CardReadResponse : BaseResponse
    {
        public long Chip { get; set; }
        public long Network { get; set; }
        public long Provider { get; set; }
        public string Dump { get; set; }
        public string ResultId { get; set; }
    }

    public class CardWriteResponse : BaseResponse
    {
        public string Dump { get; set; }
        public string ResultId { get; set; }
    }
}
