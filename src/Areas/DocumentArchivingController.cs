/*
 * Serves HTTP endpoints under api/v1/DocumentArchiving for listing users, managing per-user
 * archive folders and files, and keeping a list of document types, using the EF context and a
 * directory tree on disk. Disk locations are built as the configured DocumentArchivingDir, then
 * the user id, then folder category and name, while folder rows store the same path without the
 * root. Every folder and file endpoint resolves the owning user and passes it to MayAccessUser
 * before acting, and every built disk path goes through IsInsideFolder before the file system is
 * touched. Deleting a folder, file or type sets is_deleted instead of removing the row, and folder
 * and type deletions first move dependent files to an alternative record.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models;
using WebApi.Models.DataModels.DocumentArchiving;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas
{
  /// <summary>
  /// Applied at class level, this covers every action below.
  /// </summary>
  [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class DocumentArchivingController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Its UserId is compared with the target user in MayAccessUser, so callers can always
        /// reach their own data.
        /// </summary>
        private readonly ActiveUser _activeUser;
        /// <summary>
        /// Used only by GetUsersData; the other actions query _context directly.
        /// </summary>
        private IDocumentArchivingRepository _documentArchivingRepository;
        public DocumentArchivingController(
            ApplicationDbContext context,
            ActiveUser activeUser,
            IDocumentArchivingRepository documentArchivingRepository
        )
        {
            _context = context;
            _activeUser = activeUser;
            _documentArchivingRepository = documentArchivingRepository;

        }

        #region DOCUMENT MANAGEMENT

        [HttpGet("GetUsersData")]

        public async Task<IActionResult> GetUsersData(string _location = null, string _departments = null, string _users = null, string _user_status = null )
        {
            try
            {
                // All four filters are optional query strings and are forwarded unchanged to the
                // repository.
                var result = _documentArchivingRepository.GetListOfUsers(_location, _departments, _users, _user_status);

                // A null result becomes 400, while any non-null result, even an empty one, is
                // serialized as JSON.
                if (result != null)
                {
                    return new JsonResult(result);
                }

                return BadRequest();
            }
            catch(System.Exception Ex)
            {
                // Any exception maps to 500 with a fixed message, so no exception detail reaches
                // the client.
                return StatusCode(500, new {result = "USERS COULD NOT BE LISTED"});

            }
        }

        #endregion

        #region FOLDER CONTROLLER
        [HttpGet("GetFolders")]
        public async Task<IActionResult> GetFolders(int user_id)
        {
            // Listing needs only read permission, so update is left false.
            if (!MayAccessUser(user_id)) return StatusCode(403, "ACCESS DENIED");
            // Only the requested user's folders without the is_deleted flag are returned,
            // projected onto a DTO so other columns stay out of the response.
            var result = await _context.Document_Archiving_Folders.Where(doc => doc.user_id == user_id && doc.is_deleted == false).Select(item => new Document_Archiving_Folders_GetFolder
            {
                id = item.id,
                folder_name = item.folder_name,
                folder_category = item.folder_category,
                folder_path = item.folder_path,
            }).ToListAsync();
            return Ok(result);
        }

        [HttpPost("CreateFolder")]
        public async Task<IActionResult> CreateFolder([FromBody] Document_Archiving_Folders_CreateDto model)
        {
            // Creating a folder for another user needs update permission, not just read.
            if (!MayAccessUser(model.user_id, true)) return StatusCode(403, "ACCESS DENIED");
            var user = _context.Users.Where(u => u.user_id == model.user_id).FirstOrDefault();
            if (user == null)
            {
                return NotFound();
            }
            // Settings are read from appsettings.json on each call rather than through injected
            // configuration.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();

            String filesPath = configuration.GetSection("FilesDir")["DocumentArchivingDir"];

            // With DocumentArchivingDir set to /data, user 7, category Invoices and name Archive,
            // this gives /data/7/Invoices/Archive, and pathToDb keeps 7/Invoices/Archive.
            string path = filesPath + "/" + model.user_id.ToString() + "/" + model.folder_category + "/" + model.folder_name;

            string pathToDb = model.user_id.ToString() + "/" + model.folder_category + "/" + model.folder_name;

            // Category and name come from the request body; a category of "../8" would resolve to
            // /data/8/..., which is outside /data/7, so the request is rejected.
            if (!IsInsideFolder(filesPath + "/" + model.user_id.ToString(), path))
            {
                return BadRequest("INVALID FOLDER NAME");
            }

            var folder = new DirectoryInfo(path);

            // Only the disk is checked for duplicates, so an existing directory gives 400 even if
            // no row refers to it.
            if (!folder.Exists)
            {
                // DirectoryInfo.Create also creates the missing user and category directories
                // above the folder.
                folder.Create();

                var newFolder = new Document_Archiving_Folders
                {
                    user_id = model.user_id,
                    folder_name = model.folder_name,
                    folder_category = model.folder_category,
                    folder_path = pathToDb
                };

                // The directory already exists on disk when the row is inserted by
                // SaveChangesAsync.
                _context.Entry(newFolder).State = EntityState.Added;
                await _context.SaveChangesAsync();
                return Ok("FOLDER CREATED SUCCESSFULLY");
            }
                return BadRequest("FOLDER ALREADY EXSISTS");
        }

        [HttpDelete("DeleteFolder")]
        public async Task<IActionResult> DeleteFolder(int id, int alternativeFolderId)
        {
            // Both rows are loaded by id; both must exist and belong to the same user, otherwise
            // 404.
            var folderToBeDeleted = _context.Document_Archiving_Folders.Where(f => f.id == id).FirstOrDefault();
            var destinationFolder = _context.Document_Archiving_Folders.Where(f => f.id == alternativeFolderId).FirstOrDefault();
            if (folderToBeDeleted == null || destinationFolder == null || destinationFolder.user_id != folderToBeDeleted.user_id)
            {
                return NotFound();
            }
            // Permission is checked against the owner of the folder being deleted, so an unknown
            // id gives 404 before any 403.
            if (!MayAccessUser(folderToBeDeleted.user_id, true)) return StatusCode(403, "ACCESS DENIED");

            var filepath = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build()
                .GetSection("FilesDir")["DocumentArchivingDir"];

            // Both paths are rebuilt from the stored category and name under the owner's
            // directory, not from folder_path.
            string deletedFolderPath = filepath + "/" + folderToBeDeleted.user_id.ToString() + "/" + folderToBeDeleted.folder_category + "/" + folderToBeDeleted.folder_name;
            string destinationFolderPath = filepath + "/" + folderToBeDeleted.user_id.ToString() + "/" + destinationFolder.folder_category + "/" + destinationFolder.folder_name;

            string userFolderPath = filepath + "/" + folderToBeDeleted.user_id.ToString();
            // Stored names are checked again, so a row holding "../" segments cannot move files
            // outside the owner's directory.
            if (!IsInsideFolder(userFolderPath, deletedFolderPath) || !IsInsideFolder(userFolderPath, destinationFolderPath))
            {
                return BadRequest("INVALID FOLDER NAME");
            }

            if (deletedFolderPath != null || destinationFolderPath != null)
            {
                try
                {
                    // Directory.GetFiles lists only top-level files, and each is moved under its
                    // own name. A missing directory or a same-named file at the destination
                    // throws, giving 400 with the exception message, and files moved before the
                    // failure stay moved.
                    var files = Directory.GetFiles(deletedFolderPath);
                    foreach (var file in files)
                    {
                        string dest = destinationFolderPath + "/" + Path.GetFileName(file);
                        System.IO.File.Move(file, dest);
                    }
                }
                catch (System.Exception error)
                {
                    return BadRequest(error.Message);
                }
            }
            else
            {
                return NotFound();
            }

            // Rows follow the disk move: every file row of the deleted folder, flagged or not,
            // points to the alternative folder, and the folder flag is saved in the same
            // SaveChangesAsync.
            foreach (var item in _context.Document_Archiving_Files.Where(f => f.document_folder_id == id).ToList())
            {
                item.document_folder_id = alternativeFolderId;
            }
            folderToBeDeleted.is_deleted = true;
            await _context.SaveChangesAsync();
            return Ok("FOLDER DELETED SUCCESSFULLY");
        }

        #endregion

        #region FILE CONTROLLER 
        [HttpGet("GetFiles")]
        public async Task<ActionResult> GetFiles(int user_id, int document_type_id)
        {
            // Reading files needs only read permission.
            if (!MayAccessUser(user_id)) return StatusCode(403, "ACCESS DENIED");

            // The inner join leaves out files whose document_type_id has no Document_Types row.
            // The filter runs after projection, and a document_type_id of 0 returns all the user's
            // files of every type.
            var result = await _context.Document_Archiving_Files
                                            .Join(_context.Document_Types,
                                                  files => files.document_type_id,
                                                  filesType => filesType.id,
                                                  (files, filesType) => new Document_Archiving_Files_GetFiles
                                                  {
                                                      file_id = files.id,
                                                      document_name = files.document_name,
                                                      file_name = files.file_name,
                                                      document_type_id = files.document_type_id,
                                                      document_type_name = filesType.Type_name,
                                                      document_date = files.document_date,
                                                      document_folder_id = files.document_folder_id,
                                                      user_id = files.user_id
                                                  }).Where(u => u.user_id == user_id && (document_type_id == 0 || u.document_type_id == document_type_id)).ToListAsync();

            return Ok(result);

        }

        [HttpPost("CreateFile")]
        public async Task<IActionResult> CreateFile([FromBody] Document_Archiving_Files_CreateDTO model)
        {
            // Uploading for another user needs update permission.
            if (!MayAccessUser(model.user_id, true)) return StatusCode(403, "ACCESS DENIED");

            var user = _context.Users.Where(u => u.user_id == model.user_id).FirstOrDefault();
            if (user == null)
            {
                return NotFound("NO SUCH USER EXSISTS");
            }

            var folder = _context.Document_Archiving_Folders.Where(folder => folder.id == model.document_folder_id).FirstOrDefault();
            // A folder id of 0, an unknown folder, or a folder owned by another user all give 404.
            if (model.document_folder_id == 0 || folder == null || folder.user_id != model.user_id)
            {
                return NotFound("FOLDER NOT FOUND");
            }
            var configuration = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();

            String basePath = configuration.GetSection("FilesDir")["DocumentArchivingDir"];
            // The file is written into the category directory, not the folder_name subdirectory;
            // the folder row supplies only the category and the id stored on the file row.
            string path = basePath + "/" + model.user_id.ToString() + "/" + folder.folder_category;

            if (!IsInsideFolder(basePath + "/" + model.user_id.ToString(), path))
            {
                return BadRequest("INVALID FOLDER NAME");
            }

            var directoryInfo = new DirectoryInfo(path);

            // The category directory is created if it is missing, together with any missing
            // parents.
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }

            // Both base64 content and extension are needed; if either is null the action returns
            // 404 with a message.
            if (model.folder.content != null && model.folder.ext != null)
            {
                // Convert.FromBase64String throws FormatException on malformed input, and this
                // action does not catch it.
                var bytes = Convert.FromBase64String(model.folder.content);
                string ext = model.folder.ext;
                // The stored name is a new GUID plus the client extension, so only ext comes from
                // the request; the check below rejects an ext such as "/../../x" that would
                // resolve outside the category directory.
                string fileName = Guid.NewGuid().ToString() + "." + ext;
                string filePath = path + "/" + fileName;
                if (!IsInsideFolder(path, filePath))
                {
                    return BadRequest("INVALID FILE TYPE");
                }
                // The GUID name makes this a new file rather than an overwrite of an existing one.
                var writer = System.IO.File.Create(filePath);

                writer.Read(bytes);
                writer.Write(bytes);
                writer.Close();

                // document_date is the server's local time at upload, not a value from the
                // request.
                var createFileModel = new Document_Archiving_Files
                {
                    user_id = model.user_id,
                    file_name = fileName,
                    document_name = model.document_name,
                    document_type_id = model.document_type_id,
                    document_folder_id = model.document_folder_id,
                    document_date = DateTime.Now,
                };

                // The row is inserted only after the bytes are written and the file is closed.
                _context.Entry(createFileModel).State = EntityState.Added;
                await _context.SaveChangesAsync();
            }
            else
            {
                return NotFound("CONTENT OR TYPE MAYBE EMPTY"); ;
            }
            return Ok("FILE SUCCESSFULLY CREATED");
        }

        [HttpPut("UpdateFile")]
        public async Task<IActionResult> UpdateFile(int file_id, [FromBody] Document_Archiving_Update model)
        {

            // The file is looked up by id alone, so flagged rows can still be updated.
            var result = await _context.Document_Archiving_Files.Where(file => file.id == file_id).FirstOrDefaultAsync();
            if (result == null)
            {
                return NotFound("NO SUCH FILE EXSISTS");
            }
            // Permission is checked against the file's owner, not a user id from the request.
            if (!MayAccessUser(result.user_id, true)) return StatusCode(403, "ACCESS DENIED");
            // Only name and type change; folder, stored file name and date stay as they were.
            result.document_name = model.document_name;
            result.document_type_id = model.document_type_id;

            await _context.SaveChangesAsync();

            return Ok("DATA SUCCESSFULLY UPDATE");
        }

        [HttpDelete("DeleteFile")]
        public async Task<IActionResult> DeleteFile(int id)
        {

            // Found by id alone; a file already flagged as deleted is flagged again and still
            // returns 200.
            var result = _context.Document_Archiving_Files.Where(f => f.id == id).FirstOrDefault();
            if (result == null)
            {
                return BadRequest("NO SUCH FILE EXSISTS");
            }
            if (!MayAccessUser(result.user_id, true)) return StatusCode(403, "ACCESS DENIED");
            // Only the row is flagged; the stored file stays on disk.
            result.is_deleted = true;
            await _context.SaveChangesAsync();

            return Ok("FILE DELETED SUCESSFULLY");
        }

        [HttpGet("GetFileByName/{user_id}/{imgName}")]
        public async Task<IActionResult> GetFileByName(int user_id, string imgName)
        {
            // Viewing a file needs only read permission for its user.
            if (!MayAccessUser(user_id)) return StatusCode(403, "ACCESS DENIED");
            var configuration = new ConfigurationBuilder()
        .AddJsonFile("appsettings.json")
        .Build();

            String basePath = configuration.GetSection("FilesDir")["DocumentArchivingDir"];
            // Files are looked up under a fixed Workforce category of the user's directory.
            string path = basePath + "/" + user_id.ToString() + "/Workforce/" + imgName;
            // imgName comes from the route, so the containment check stops it from resolving
            // outside Workforce; a missing file then gives 404.
            if (IsInsideFolder(basePath + "/" + user_id.ToString() + "/Workforce", path) && System.IO.File.Exists(path))
            {
                var bytes = System.IO.File.ReadAllBytes(path);
                // The content type is image/jpeg whatever the file's extension.
                return File(bytes, "Image/jpeg");
            }
            return NotFound("NO SUCH FILE EXSISTS");
        }

        #endregion

        #region TYPES

        ///GET
        [HttpGet("GetTypes")]
        public async Task<IActionResult> GetTypes()
        {
            // Types with the is_deleted flag set are excluded.
            var result = await _context.Document_Types
                                                    .Where(t => t.is_deleted == false)
                                                    .Select(s => new Document_Types_Get
                                                    {
                                                        Id = s.id,
                                                        Type_name = s.Type_name
                                                    }).ToListAsync();
            // An empty list returns 200 with a text message instead of an empty array, so clients
            // must handle two body shapes.
            if (result.Count > 0)
            {
                return Ok(result);
            }
            return Ok("NO TYPES FOUND");
        }
        ///CREATE
        [HttpPost("CreateType")]
        public async Task<IActionResult> CreateType([FromBody] Documemt_Type_Create model)
        {
            // The new type takes only the name from the request.
            var result = new Document_Types
            {
                Type_name = model.Type_name
            };
            if (result == null)
            {
                return BadRequest();
            }
            // Marking the entity Added inserts it on SaveChangesAsync.
            _context.Entry(result).State = EntityState.Added;
            await _context.SaveChangesAsync();
            return Ok("TYPE CREATED SUCCESSFULLY");
        }
        ///DELETE
        [HttpDelete("DeleteGroup")]
        public async Task<IActionResult> DeleteType(int id, int alternativeTypeId)
        {

            // Routed as DeleteGroup; both the type to delete and its replacement must exist,
            // otherwise 404.
            var deleteType = _context.Document_Types.Where(t => t.id == id).FirstOrDefault();
            var alternativeType = _context.Document_Types.Where(t => t.id == alternativeTypeId).FirstOrDefault();

            if (deleteType == null || alternativeType == null)
            {
                return NotFound();
            }
            // Every file of the deleted type, flagged or not, moves to the alternative type, and
            // the type flag is saved in the same SaveChangesAsync.
            var document = _context.Document_Archiving_Files.Where(f => f.document_type_id == id).ToList();
            if (document != null)
            {
                foreach (var item in document)
                {
                    item.document_type_id = alternativeTypeId;
                }

            }

            deleteType.is_deleted = true;
            await _context.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Both paths are resolved with Path.GetFullPath, which collapses "." and ".." segments,
        /// and the candidate must start with the root plus one trailing separator. The added
        /// separator stops /data/70 from passing for root /data/7. The comparison is ordinal, so
        /// case matters, and a path equal to the root itself fails.
        /// </summary>
        private static bool IsInsideFolder(string folderPath, string path)
        {
            string root = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// The caller may always reach their own user id. For other users,
        /// _context.ActiveUserPermission(2) must return a permission that grants update or read, as
        /// the flag asks, with an access_level other than "Self", and
        /// _context.InActiveCompany(user_id) must be true. Example: caller 5 with read but no
        /// update who creates a file for user 9 gets false, and the action returns 403.
        /// </summary>
        private bool MayAccessUser(int user_id, bool update = false)
        {
            var permission = _context.ActiveUserPermission(2);
            return user_id == _activeUser.UserId || (permission != null && (update ? permission.update : permission.read) && permission.access_level != "Self"
                && _context.InActiveCompany(user_id));
        }


        #endregion
    }
}
