using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using Xamarin.Essentials;
using File = System.IO.File;
using Path = System.IO.Path;

namespace DrataNix.Mobile.Core.Providers
{
    /// <summary>
    /// Downloads checklist documents through the file service and writes them as files under a
    /// caller-given root folder.
    /// </summary>
    public class ChecklistFileProvider : BaseProvider, IChecklistFileProvider
    {
        private readonly IChecklistFileService _checklistFileService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        public ChecklistFileProvider(IChecklistFileService checklistFileService, IUserProvider userProvider, IOrganisationProvider organisationProvider, ILogger logger)
            : base(logger)
        {
            _checklistFileService = checklistFileService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Call service method to create a list of HTTP contents for checklist files
        /// </summary>
        /// <param name="checklistFileUrls">List of checklist URLs with download tokens</param>
        /// <returns> List of KeyValue pairs - ID of the file and its HTTP content </returns>
        public List<KeyValuePair<int, HttpContent>> LoadDocumentHttpContentsWithIds(List<ChecklistFileUrl> checklistFileUrls)
        {
            return _checklistFileService.LoadDocumentHttpContentsWithIDs(checklistFileUrls);
        }

        /// <summary>
        /// Save a list of HTTP contents of the file to a given location
        /// </summary>
        /// <param name="rootFilePath">Root path to save files to</param>
        /// <param name="httpContentList">List of files which are HTTP contents</param>
        /// <param name="selectedChecklistFiles">Checklist files with file extension</param>
        /// <returns> Download success status </returns>
        public async Task<bool> SaveHttpsContentToPath(
            string rootFilePath,
            List<KeyValuePair<int, HttpContent>> httpContentList,
            List<ChecklistFile> selectedChecklistFiles)
        {
            try
            {
                foreach (var httpContent in httpContentList)
                {
                    // Content is matched to its file by ID. If no selected file has that ID, this
                    // is null, and the dereference below throws into the catch, which returns
                    // false.
                    var currentChecklistFile = selectedChecklistFiles.FirstOrDefault(a=> a.ChecklistFileId == httpContent.Key);

                    var fileExtension = GetFileExtension((ChecklistFileTypeEnum)currentChecklistFile.FileTypeId);

                    // Example: ID 12, name "Brakes", modified 1700000000, PDF gives
                    // "12-Brakes-1700000000.pdf". The name comes from file data, so the result is
                    // checked against the root below.
                    var filenameWithExtension = $"{currentChecklistFile.ChecklistFileId}-{currentChecklistFile.Name}-{currentChecklistFile.DateTimeModifiedUtcSeconds}{fileExtension}";

                    var path = Path.Combine(rootFilePath, filenameWithExtension);

                    // Stops at the first path outside the root. Files already written earlier in
                    // the loop stay on disk.
                    if (!IsInsideFolder(rootFilePath, path))
                    {
                        return false;
                    }

                    // File.Create overwrites an existing file with the same name.
                    using (var file = File.Create(path))
                    {
                        var stream = await httpContent.Value.ReadAsStreamAsync();

                        //Copy the stream to the file stream
                        await stream.CopyToAsync(file);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure returns false, and files already written remain.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if user is authenticated, organisation has been selected and the device is online before calling method
        /// Calls a service method to download checklist document URLs
        /// </summary>
        /// <param name="organisationId">Id of currently selected organisation</param>
        /// <param name="checklistFileIds">Id list of files to load</param>
        /// <returns> List of loaded checklist URLs</returns>
        public List<ChecklistFileUrl> LoadChecklistFileURLs(int organisationId, int[] checklistFileIds)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Only full internet access counts. Constrained, local or unknown access is treated as
            // offline.
            var hasNetwork = Connectivity.NetworkAccess == NetworkAccess.Internet;
            if (!hasNetwork)
            {
                throw new Exception("Cannot download documents while offline");
            }

            return _checklistFileService.LoadDocumentToken(organisationId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl(), checklistFileIds);
        }

        /// <summary>
        /// Compares absolute paths by ordinal, case-sensitive prefix. The trailing separator stops
        /// "/a/root" from matching "/a/rootx/f". An empty folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.Ordinal);
        }

        private string GetFileExtension(ChecklistFileTypeEnum documentType)
        {
            switch (documentType)
            {
                case ChecklistFileTypeEnum.JPG:
                    return ".jpg";
                case ChecklistFileTypeEnum.PNG:
                    return ".png";
                case ChecklistFileTypeEnum.PDF:
                    return ".pdf";
                // Unknown file types are saved with a .txt extension.
                default:
                    return ".txt";
            }
        }
    }
}
