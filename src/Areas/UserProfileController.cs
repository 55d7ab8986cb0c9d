/*
 * Serves the signed-in caller's own profile over HTTP: reading it with department names, location
 * and photo, updating personal fields and the photo while logging old and new values, changing the
 * password, and returning profile images by file name. The user actions look up the user row by
 * the ActiveUser's UserId rather than by an id taken from the request. Photo and default-image
 * folders are read from the FilesDir section of appsettings.json on each call. The update and
 * image actions pass built file paths through IsPathInsideDir before writing, deleting or serving
 * a file.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebApi.DataAccess.Data;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Cors;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.SignalR;
using Coravel.Mailer.Mail;
using Coravel.Mailer.Mail.Interfaces;
using WebApi.Helpers;
using WebApi.Helpers.Helper;
using System.Drawing;
using System.IO;
using Microsoft.Extensions.Configuration;
namespace WebApi.Areas
{
    /// <summary>
    /// Authorize on the class covers every action; GetUserImage opts out with its own
    /// AllowAnonymous.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class UserProfileController : ControllerBase
    {
        private ApplicationDbContext _context;
        /// <summary>
        /// Supplies the caller's UserId, which every user lookup in this controller filters on.
        /// </summary>
        private ActiveUser _activeUser;

        public UserProfileController(ApplicationDbContext context, ActiveUser activeUser)
        {
            _activeUser = activeUser;
            _context = context;
        }

        [HttpGet("GetUserProfileData")]
        public async Task<IActionResult> GetUserProfileData()
        {
            try
            {
                var user = await _context.Users.Where(u => u.user_id == _activeUser.UserId).FirstOrDefaultAsync();
                if (user == null) { return BadRequest(); }
            
                var departments = await _context.User_Departments.Join(_context.Departments, ud => ud.depid,d => d.department_id,
                       (ud, d) => new
                       {
                           dep_id = d.department_id,
                           dep_name = d.department_name,
                           user_id = ud.uid
                       }).Where(ud => ud.user_id == _activeUser.UserId).ToListAsync();
                var location = _context.Locations.Where(l => l.location_id.ToString() == user.user_location).FirstOrDefault();
                
                //update last visit
                user.profile_updated_at = DateTime.Now;
                // Saves the timestamp on the tracked user before the response is built, so each
                // read of the profile is also a write.
                _context.SaveChanges();
                
                UserProfile up = new UserProfile();
                up.user_name = user.user_name;
                up.departments = string.Join(", ", departments.Select(row => row.dep_name.ToString()).ToArray());
                up.location = location?.location_name;
                up.user_id = user.user_id;
                up.personal_full_name = user.personal_full_name;
                up.user_position = user.user_position;
                up.personal_email = user.personal_email;
                up.user_doj = user.user_doj;
                up.user_gender = user.user_gender;
                up.user_type = user.user_type;
                up.personal_phone_number = user.personal_phone_number;
                up.user_dob = user.user_dob;
                up.personal_address = user.personal_address;
                up.emergency_contact_full_name = user.emergency_contact_full_name;
                up.emergency_contact_phone_number = user.emergency_contact_phone_number;
                up.emergency_contact_relationship = user.emergency_contact_relationship;
                up.emergency_contact_address = user.emergency_contact_address;
                //image 
                string dir = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("FilesDir")["UserProfileDir"];

                var fileContent = "";
                var ext = "";
                // When the photo file is missing, Content and ext stay unset on the response.
                if (System.IO.File.Exists(dir + "/" + user.user_photo))
                {
                    var fileByteArray = System.IO.File.ReadAllBytes(dir + "/" + user.user_photo);
                    var fileBase64String = System.Convert.ToBase64String(fileByteArray);
                    // The extension is the text after the last dot, so "7_ab.png" gives "png"; a
                    // name with no dot gives the whole name.
                    var fileExt = (user.user_photo).Split('.').LastOrDefault();
                    fileContent = fileBase64String; ext = fileExt;

                    up.Content = fileContent.ToString();
                    up.ext = ext.ToString();
                }


                return Ok(up);
            }
            catch (Exception ex)
            {
                // Any exception in the read path comes back as a 400 carrying its message.
                return BadRequest(ex.Message);
            }
            

        }

        [HttpPut("UpdateUserProfileData")]
        public async Task<IActionResult> UpdateProfileData([FromBody] UpdateUserProfile model)
        {
            var user = await _context.Users.Where(u => u.user_id == _activeUser.UserId).FirstOrDefaultAsync();
            if (user == null) { return BadRequest(); }

            string dir = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("FilesDir")["UserProfileDir"];
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // The photo is replaced only when both Content and ext are sent; otherwise user_photo
            // keeps its value.
            if (model.Content != null && model.ext != null)
            {
                string ext = model.ext;
                // For user 7 and ext "png" this builds "7_<new guid>.png", so each upload gets a
                // distinct name and never overwrites an earlier one.
                string fileName = _activeUser.UserId.ToString() + "_" + Guid.NewGuid() + "." + ext;
                string newFileDir = dir + "/" + fileName;
                // ext comes from the request body, so the resolved path is checked to stay under
                // the photo folder before anything is written.
                if (!IsPathInsideDir(dir, newFileDir))
                {
                    return BadRequest();
                }

                // The old photo is deleted only when it is not the shared "default.jpg", resolves
                // inside the folder and exists on disk.
                if (user.user_photo != "default.jpg" && IsPathInsideDir(dir, dir + "/" + user.user_photo) && System.IO.File.Exists(dir + "/" + user.user_photo))
                {
                    System.IO.File.Delete(dir + "/" + user.user_photo);
                }

                // FromBase64String throws FormatException on malformed input; this action has no
                // try, so the exception leaves the method.
                byte[] byteArray = System.Convert.FromBase64String(model.Content);

                System.IO.FileStream stream = System.IO.File.Create(newFileDir);
                stream.Read(byteArray);
                stream.Write(byteArray);
                stream.Close();
                user.user_photo = fileName;
            }

            UpdateUserProfile.Log_Update_User_Profile logs = new UpdateUserProfile.Log_Update_User_Profile()
            {
                old_personal_full_name = user.personal_full_name,
                old_user_position = user.user_position,
                old_personal_email = user.personal_email,
                old_user_doj = user.user_doj,
                old_user_gender = user.user_gender,
                old_user_type = user.user_type,
                old_personal_phone_number = user.personal_phone_number,
                old_user_dob = user.user_dob,
                old_personal_address = user.personal_address,
                old_emergency_contact_full_name = user.emergency_contact_full_name,
                old_emergency_contact_phone_number = user.emergency_contact_phone_number,
                old_emergency_contact_relationship = user.emergency_contact_relationship,
                old_emergency_contact_address = user.emergency_contact_address,
                new_personal_full_name = model.personal_full_name,
                new_user_position = model.user_position,
                new_personal_email = model.personal_email,
                new_user_doj = model.user_doj,
                new_user_gender = model.user_gender,
                new_user_type = model.user_type,
                new_personal_phone_number = model.personal_phone_number,
                new_user_dob = model.user_dob,
                new_personal_address = model.personal_address,
                new_emergency_contact_full_name = model.emergency_contact_full_name,
                new_emergency_contact_phone_number = model.emergency_contact_phone_number,
                new_emergency_contact_relationship = model.emergency_contact_relationship,
                new_emergency_contact_address = model.emergency_contact_address
            };
            _context.Log_Update_User_Profile.Add(logs);
            _context.Entry(logs).State = Microsoft.EntityFrameworkCore.EntityState.Added;

            // Only these ten fields are copied; position, date of joining and type appear in the
            // log but the user row keeps its current values for them.
            user.personal_full_name = model.personal_full_name;
            user.personal_email = model.personal_email;
            user.user_gender = model.user_gender;
            user.personal_phone_number = model.personal_phone_number;
            user.user_dob = model.user_dob;
            user.personal_address = model.personal_address;
            user.emergency_contact_full_name = model.emergency_contact_full_name;
            user.emergency_contact_phone_number = model.emergency_contact_phone_number;
            user.emergency_contact_relationship = model.emergency_contact_relationship;
            user.emergency_contact_address = model.emergency_contact_address;

            _context.Users.Update(user);
            _context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

            // One save commits the log insert and the user update together, while the photo file
            // was already written to disk above.
            await _context.SaveChangesAsync();
            return Ok("INFORMATION UPDATED SUCCESSFULLY");
        }

        [HttpPost("UpdateUserPassword")]
        public async Task<IActionResult> UpdateUserPassword([FromForm] string oldPassword, [FromForm] string newPassword)
        {
            try
            {
                var userDetails = _context.Users.Where(u => u.user_id == _activeUser.UserId).FirstOrDefault();

                // The stored algorithm picks the check: "md5" compares utils.MD5 of the input with
                // the stored value, and any other value uses BCrypt.Verify against the stored
                // hash.
                if (userDetails.current_password_algo == "md5" ? utils.MD5(oldPassword) != userDetails.user_password : !BCrypt.Net.BCrypt.Verify(oldPassword, userDetails.user_password))
                {
                    return BadRequest("Old Password Invalid");
                }

                // The new password is always hashed with BCrypt and the algorithm flag set to
                // "bcrypt", so an md5 account moves to bcrypt on its first change.
                userDetails.user_password = BCrypt.Net.BCrypt.HashPassword(newPassword);
                userDetails.current_password_algo = "bcrypt";
                userDetails.last_password_update_date = DateTime.Now;
                _context.Entry(userDetails).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                _context.SaveChanges();

                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Anonymous access lets image URLs load without a token; any file name that resolves
        /// inside the photo folder can be fetched.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("GetUserImage/{imgName}")]
        public async Task<IActionResult> GetUserImage(string imgName)
        {
            //user profile image
            string dir = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("FilesDir")["UserProfileDir"];
            string path = dir + "/" + imgName;

            // A file is served only when the name resolves inside the photo folder and exists; the
            // content type is fixed whatever the extension.
            if (IsPathInsideDir(dir, path) && System.IO.File.Exists(path))
            {
                var fileByteArray = System.IO.File.ReadAllBytes(path);
                return File(fileByteArray, "Image/jpeg");
            }

            //user default photo
            string dir2 = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("FilesDir")["UserDataDir"];
            string path2 = dir2 + "/UserDefaultImage";

            // Fallback returns the first file found in UserDataDir/UserDefaultImage;
            // Directory.GetFiles throws if that folder does not exist.
            string[] fileEntries = Directory.GetFiles(path2);
            if (fileEntries != null && fileEntries.Length > 0)
            {
                var fileByteArray = System.IO.File.ReadAllBytes(fileEntries[0]);
                return File(fileByteArray, "Image/jpeg");
            }

            // With neither a photo nor a default image the response is a 200 with an empty string
            // body.
            return Ok("");
        }

        /// <summary>
        /// Returns true when path, after full resolution, lies under dir; used by the update and
        /// image actions.
        /// </summary>
        private static bool IsPathInsideDir(string dir, string path)
        {
            // An empty or null dir is treated as the root "/".
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "/" : dir);
            // The trailing separator stops "/data/photos" from matching "/data/photos2/x", since
            // the prefix check then needs "/data/photos/".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves ".." segments, so "/data/photos/../secret" becomes
            // "/data/secret" and fails the case-sensitive ordinal prefix check.
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.Ordinal);
        }
    }
}
