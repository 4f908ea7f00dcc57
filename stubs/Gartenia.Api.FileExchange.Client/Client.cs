// Stand-in for the vendor's FileExchange client AND its web service, run in process: the real
// client and service cannot be had here. The service answers from the folder named by the
// environment variable FILEEXCHANGE_DATA:
//   <username>/password                 the account's password, one line
//   <username>/<ident>/token            a company: folder name = Ident, content = Token
//   <username>/<ident>/<name>.<FORMAT>  its containers (DDD, DLC, C1B, V1B or TGD)
// Without that folder nothing answers (status 0). BasePath, Proxy and Timeout are kept but not
// used: no request leaves this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Gartenia.Api.FileExchange.Client.Client
{
    public class Configuration
    {
        public string BasePath { get; set; }
        public string UserAgent { get; set; }
        public Dictionary<string, string> DefaultHeaders { get; set; } = new Dictionary<string, string>();
        public string Username { get; set; }
        public string Password { get; set; }
        public IWebProxy Proxy { get; set; }
        public int Timeout { get; set; }
    }

    public interface IApiResponse
    {
        HttpStatusCode StatusCode { get; }
    }

    public class ApiResponse<T> : IApiResponse
    {
        public ApiResponse(HttpStatusCode statusCode, T data = default(T))
        {
            StatusCode = statusCode;
            Data = data;
        }

        public HttpStatusCode StatusCode { get; }
        public T Data { get; }
    }

    public class ApiException : Exception
    {
        public ApiException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    /// <summary>
    /// Turns a response into the exception to throw, or null when there is none.
    /// </summary>
    public delegate Exception ExceptionFactory(string methodName, IApiResponse response);

    /// <summary>
    /// Base of the api classes: each call is checked against the account folder of
    /// Configuration.Username and Configuration.Password before it is served.
    /// </summary>
    public abstract class ApiAccessor
    {
        protected ApiAccessor(Configuration configuration)
        {
            Configuration = configuration;
        }

        public Configuration Configuration { get; set; }
        public ExceptionFactory ExceptionFactory { get; set; }

        protected ApiResponse<T> Call<T>(string methodName, Func<string, ApiResponse<T>> serve)
        {
            var response = Answer(serve);
            var status = (int)response.StatusCode;
            var exception = ExceptionFactory != null
                ? ExceptionFactory(methodName, response)
                : status >= 400 || status == 0 ? new ApiException(status, $"Error calling {methodName}: {status}") : null;

            if (exception != null)
                throw exception;

            return response;
        }

        private ApiResponse<T> Answer<T>(Func<string, ApiResponse<T>> serve)
        {
            var root = Environment.GetEnvironmentVariable("FILEEXCHANGE_DATA");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return new ApiResponse<T>(0);

            var username = Configuration?.Username;
            var passwordFile = IsName(username) ? Path.Combine(root, username, "password") : null;
            if (passwordFile == null || !File.Exists(passwordFile) || File.ReadAllLines(passwordFile).FirstOrDefault() != Configuration.Password)
                return new ApiResponse<T>(HttpStatusCode.Unauthorized);

            return serve(Path.Combine(root, username));
        }

        /// <summary>
        /// A plain file or folder name: nothing that leaves the folder it is looked up in.
        /// </summary>
        protected static bool IsName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && Path.GetFileName(name) == name
                && name.IndexOfAny(new[] { '/', '\\' }) < 0;
        }

        /// <summary>
        /// The account's companies, sorted by ident.
        /// </summary>
        protected static IEnumerable<Model.Company> Companies(string account)
        {
            return System.IO.Directory.GetDirectories(account)
                .Where(d => File.Exists(Path.Combine(d, "token")))
                .Select(d => new Model.Company { Ident = Path.GetFileName(d), Token = File.ReadAllText(Path.Combine(d, "token")).Trim() })
                .OrderBy(c => c.Ident, StringComparer.Ordinal);
        }

        /// <summary>
        /// Null when the ident names no company of the account.
        /// </summary>
        protected static string CompanyFolder(string account, string ident)
        {
            return IsName(ident) && File.Exists(Path.Combine(account, ident, "token")) ? Path.Combine(account, ident) : null;
        }

        protected static IEnumerable<T> Page<T>(IEnumerable<T> items, int? offset, int? limit)
        {
            return items.Skip(offset ?? 0).Take(limit ?? int.MaxValue);
        }
    }
}
