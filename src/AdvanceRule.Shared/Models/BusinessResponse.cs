/*
 * Carries an operation's outcome: success flag, HTTP status, keyed error list, payload and paging
 * fields matching PaginatedQueryDataModel. Adding an error always sets Success false and status
 * 500, and there is no way to clear errors.
 */
using System.Net;

namespace AdvanceRule.Shared.Models
{
    public class BusinessResponse
    {
        public bool Success { get; set; } = true;
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public List<ErrorMessage> ErrorMessages { get; private set; } = new();
        public Object Data { get; set; }

        public void AddErrorMessage(string key, string message)
        {
            ErrorMessages ??= new List<ErrorMessage>();
            var error = new ErrorMessage
            {
                Key = key,
                Message = message
            };
            ErrorMessages.Add(error);
            Success = false;
            StatusCode = HttpStatusCode.InternalServerError;
        }

        public int TotalCount { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public int TotalPage { get; set; }
        public int From { get; set; }
        public int To { get; set; }
    }

    public class BusinessResponse<T> : BusinessResponse
    {
        /// <summary>
        /// Hides the base Data; code typed as the base class reads the untyped property, which this
        /// one never sets.
        /// </summary>
        public T Data { get; set; }
    }
}
