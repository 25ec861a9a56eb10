/*
 * How the last request of a SOLNOTECHttp ended, as the callers sort it: a success, a failure worth
 * retrying later, a refusal of the credentials, or any other failure.
 */
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Outcome of the last HTTP request.
    /// </summary>
    public enum HttpOutcome
    {
        /// <summary>2xx answer</summary>
        Success,
        /// <summary>No answer, timeout, 5xx or 429: worth retrying later</summary>
        Later,
        /// <summary>401 or 403: the credentials were refused</summary>
        Refused,
        /// <summary>Any other answer</summary>
        Failed
    }
}
