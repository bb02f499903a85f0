/*
 * Downloads a remote file into the configured file-server folder. It returns the server's base URL
 * plus the saved file's path relative to that folder, or null when nothing was saved. The work is
 * synchronous and wrapped in a completed task.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Soda.Http.Core;
using Volo.Abp.Application.Services;
using QuaviNia.XTime.Site.File.Admin.Dtos;

namespace QuaviNia.XTime.Site.File.Admin.Dtos
{
    public class DownloadRemoteFileTenantRequestDto
    {
        public string RemoteFileUrl { get; set; }
        /// <summary>保存的相对路径(不含扩展名，扩展名取自远程地址)</summary>
        public string FileName { get; set; }
    }

    public class DownloadRemoteFileResponseDto
    {
        public string FileServerUrl { get; set; }
        /// <summary>相对于文件服务器的路径(含扩展名)</summary>
        public string FileName { get; set; }
    }
}

namespace QuaviNia.XTime.Site.File
{
    public interface IFileServersAdminAppService : IApplicationService
    {
        Task<DownloadRemoteFileResponseDto> DownloadRemoteFile(DownloadRemoteFileTenantRequestDto input);
    }

    /// <summary>
    /// 文件服务：下载远程文件到文件服务器目录(FileServer:Folder)，由 FileServer:Url 对外提供
    /// </summary>
    public class FileServersAdminAppService : ApplicationService, IFileServersAdminAppService
    {
        private readonly IConfiguration _configuration;

        public FileServersAdminAppService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// 下载远程文件，失败返回 null
        /// </summary>
        public Task<DownloadRemoteFileResponseDto> DownloadRemoteFile(DownloadRemoteFileTenantRequestDto input)
        {
            // Without FileServer:Folder, the folder is "files" resolved against the current
            // working directory, not against the content root.
            var folder = Path.GetFullPath(_configuration["FileServer:Folder"] ?? "files");
            // FileName may contain subfolders: "avatars/u1" creates folder/avatars first; a null
            // FileName throws at Path.Combine.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, input.FileName)));
            var path = QSodaHttp.Url(input.RemoteFileUrl).DownloadAndReturn(folder, input.FileName);
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new DownloadRemoteFileResponseDto
            {
                FileServerUrl = _configuration["FileServer:Url"]?.TrimEnd('/'),
                FileName = Path.GetRelativePath(folder, path).Replace('\\', '/')
            });
        }
    }
}
