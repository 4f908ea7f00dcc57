// Part of the FileExchange client and service stand-in: see Client.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Gartenia.Api.FileExchange.Client.Client;
using Gartenia.Api.FileExchange.Client.Model;

namespace Gartenia.Api.FileExchange.Client.Api
{
    public class CompanyApi : ApiAccessor
    {
        public CompanyApi(Configuration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// The account's companies sorted by ident, optionally only those with the given ident or
        /// token, paged by offset and limit.
        /// </summary>
        public ApiResponse<List<Company>> GetCompaniesWithHttpInfo(string ident, string token, int? offset, int? limit)
        {
            return Call(nameof(GetCompaniesWithHttpInfo), account => new ApiResponse<List<Company>>(HttpStatusCode.OK,
                Page(Companies(account).Where(c => (ident == null || c.Ident == ident) && (token == null || c.Token == token)), offset, limit).ToList()));
        }

        public List<string> GetCompanyIdents()
        {
            return Call(nameof(GetCompanyIdents), account => new ApiResponse<List<string>>(HttpStatusCode.OK,
                Companies(account).Select(c => c.Ident).ToList())).Data;
        }
    }

    public class ContainerApi : ApiAccessor
    {
        public ContainerApi(Configuration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// The company's containers of the given format in the order they arrived, optionally only
        /// those that arrived from/before the given times, paged by offset and limit.
        /// </summary>
        public ContainerSet GetCompaniesContainer(string ident, int? offset, int? limit, DateTime? from, DateTime? to, string format)
        {
            return Call(nameof(GetCompaniesContainer), account =>
            {
                var folder = CompanyFolder(account, ident);
                if (folder == null)
                    return new ApiResponse<ContainerSet>(HttpStatusCode.Forbidden);

                var files = new DirectoryInfo(folder).GetFiles()
                    .Where(f => f.Extension.Equals("." + format, StringComparison.OrdinalIgnoreCase)
                        && (from == null || f.LastWriteTimeUtc >= from) && (to == null || f.LastWriteTimeUtc < to))
                    .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal);
                var containers = Page(files, offset, limit)
                    .Select(f => new Container { Filename = f.Name, BinaryData = File.ReadAllBytes(f.FullName) })
                    .ToList();

                return new ApiResponse<ContainerSet>(HttpStatusCode.OK, new ContainerSet { Containers = containers, Offset = (offset ?? 0) + containers.Count });
            }).Data;
        }

        /// <summary>
        /// Stores the container with the company of the given ident, or unassigned when the ident
        /// is null.
        /// </summary>
        public void UploadContainer(string ident, Container container)
        {
            Call(nameof(UploadContainer), account =>
            {
                var folder = ident == null ? Path.Combine(account, "unassigned") : CompanyFolder(account, ident);
                if (folder == null)
                    return new ApiResponse<object>(HttpStatusCode.Forbidden);
                if (!IsName(container?.Filename) || container.BinaryData == null)
                    return new ApiResponse<object>(HttpStatusCode.BadRequest);

                System.IO.Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, container.Filename), container.BinaryData);
                return new ApiResponse<object>(HttpStatusCode.Created);
            });
        }
    }

    public class HealthApi : ApiAccessor
    {
        public HealthApi(Configuration configuration) : base(configuration)
        {
        }

        public void Health()
        {
            Call(nameof(Health), account => new ApiResponse<object>(HttpStatusCode.OK));
        }

        public ApiResponse<string> VersionWithHttpInfo()
        {
            return Call(nameof(VersionWithHttpInfo), account => new ApiResponse<string>(HttpStatusCode.OK, typeof(HealthApi).Assembly.GetName().Version.ToString()));
        }
    }
}
