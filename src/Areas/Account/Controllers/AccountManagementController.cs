/*
 * Issues signed JWTs for users who log in or impersonate another account, runs a mailed reset-code
 * flow for setting a new password, and lists the users of the caller's company. Authenticate and
 * Impersonate both look up an account by email or user name and reject locked accounts. They
 * verify the password against either an MD5 digest or a bcrypt hash, upgrading MD5 to bcrypt on
 * success, and write LoginLogs rows before answering. On success they check a yearly encryption
 * feature flag and pass any derived key to GenerateJwtToken, which also adds a timezone claim.
 * ResetPassword stores a random code and mails it; CreatePassword later consumes that code to
 * store a new bcrypt hash.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using Coravel.Mailer.Mail.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Helpers.Helper;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Services;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;

namespace WebApi.Areas.Account.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller unless it carries AllowAnonymous; Impersonate and
    /// GetAllUsers do not opt out, so they only run for a caller already holding a token.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/v1/[controller]")]
    public class AccountManagementController : Controller
    {
        protected readonly IConfiguration _configuration;
        private IUserService _userService;
        private IMapper _mapper;
        /// <summary>
        /// Holds Secret, JwtIssuer and JwtExpireDays for token signing, and MasterKey for deriving
        /// the per-user encryption key.
        /// </summary>
        private readonly AppSettings _appSettings;
        private readonly IWebHostEnvironment _hostingEnvironment;
        private ApplicationDbContext _context;
        /// <summary>
        /// Describes the caller of the current request; Impersonate and GetAllUsers read its UserId
        /// and company_key.
        /// </summary>
        private ActiveUser _activeUser;
        private IUsersRepository _usersRepository;
        private IEncryptionHelper _encryptionHelper;
        private readonly IMailer _mailer;

        public AccountManagementController
        (
            IConfiguration configuration,
            IUserService userService,
            IMapper mapper,
            IOptions<AppSettings> appSettings,
            IWebHostEnvironment hostingEnvironment,
            ApplicationDbContext context,
            ActiveUser activeUser,
            IUsersRepository userRepository,
            IEncryptionHelper encryptionHelper,
            IMailer mailer
        )
        {
            _configuration = configuration;
            _userService = userService;
            _mapper = mapper;
            // The options snapshot is read once here, so settings stay fixed for this controller
            // instance.
            _appSettings = appSettings.Value;
            _hostingEnvironment = hostingEnvironment;
            _context = context;
            _activeUser = activeUser;
            _usersRepository = userRepository;
            _encryptionHelper = encryptionHelper;
            _mailer = mailer;
        }

        /// <summary>
        /// Anonymous login: the user name may be either the email or the user name, and the
        /// response carries the token plus profile fields.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("authenticate")]
        public async Task<IActionResult> Authenticate([FromBody]AuthenticateModel model)
        {
            
            User user;

            // These defaults reach the token when the encryption flag is off: an empty
            // EncryptionKey claim and an EncryptionKeyId of "0".
            string encryptionKey = "";
            int encryptionKeyId = 0;

            // If several rows match the email or user name, FirstOrDefault takes whichever row the
            // database returns first.
            user = _context.Users.Where(u => u.user_email == model.username || u.user_name == model.username).FirstOrDefault();
            // An unknown user gets the same message as a wrong password, and no log row is written
            // because there is no user_id to record. A locked account answers 400 before any
            // password check.
            if (user == null)
                return Unauthorized(new { message = "Invalid email/password" });
            else if (user.is_locked == true)
                return BadRequest(new { message = "User Account Locked" });
            else
            {
                // A log row is prepared for each attempt on an existing, unlocked account; every
                // exit below sets its result and saves it.
                LoginLogs logs = new LoginLogs();
                logs.user_id = user.user_id;
                logs.login_attempt_value = user.user_email;
                logs.companY_key = user.company_key;
                logs.login_date_time = DateTime.Now;

                // validations Logic

                if (user.current_password_algo == "md5")
                {
                    // Auth based on old md5
                    if (utils.MD5(model.password) != user.user_password)
                    {
                        logs.result = "Failed";
                        logs.remarks = "Incorrect Password";
                        _context.LoginLogs.Add(logs);
                        _context.SaveChanges();
                        return Unauthorized(new { message = "Invalid email/password" });
                    }
                    // After an MD5 match the password is rehashed with bcrypt; the tracked entity
                    // is persisted by the SaveChanges that stores the success log.
                    user.user_password = BCrypt.Net.BCrypt.HashPassword(model.password);
                    user.current_password_algo = "bcrypt";
                }
                else
                {
                    // Auth based on bcrypt

                    bool isVerified = false;

                    // Verify throws when the stored value is not a valid bcrypt hash; that is
                    // treated as a failed login, with the exception message kept in remarks.
                    try
                    {
                        isVerified = BCrypt.Net.BCrypt.Verify(model.password, user.user_password);
                    }catch(Exception ex)
                    {
                        logs.result = "Failed";
                        logs.remarks = ex.Message;
                        _context.LoginLogs.Add(logs);
                        _context.SaveChanges();
                        return Unauthorized(new { message = "Invalid email/password" });
                    }


                    if (isVerified == false)
                    {
                        logs.result = "Failed";
                        logs.remarks = "Incorrect Password";
                        _context.LoginLogs.Add(logs);
                        _context.SaveChanges();
                        return Unauthorized(new { message = "Invalid email/password" });
                    }

                }
                // End of validations logic

                logs.result = "Success";
                // This single save commits both the success log and any MD5-to-bcrypt upgrade made
                // above.
                _context.LoginLogs.Add(logs);
                _context.SaveChanges();

                // Get encryption key

                //Check EFeature Flag
                Feature feature = _context.Features.Where(o => o.feature_name == EFeature.EncryptionFlag
                        && o.year == DateTime.Now.Year
                        && (o.feature_for == EFeatureFor.Global || ((o.feature_for == EFeatureFor.Company && o.company_key == user.company_key)
                        || (o.feature_for == EFeatureFor.Menu && o.company_key == 9999) || (o.feature_for == EFeatureFor.User && o.company_key == 9999)))).FirstOrDefault();

                // A match means the flag exists for the current calendar year as a Global row, a
                // Company row for this user's company, or a Menu or User row with company_key
                // 9999.
                if (feature != null)
                {
                    // The key is the master key encrypted with the user's rand_id, so it differs
                    // per user; its id is the user's own id.
                    encryptionKey = _encryptionHelper.Encrypt(Convert.ToString(_appSettings.MasterKey), user.rand_id);
                    encryptionKeyId = user.user_id;
                }

                // Awaiting the token here means a failure in the timezone lookup or signing
                // surfaces as an exception, after the success log is already saved.
                return Ok(new
                {
                    user_id = user.user_id,
                    token = await GenerateJwtToken(user, encryptionKey, encryptionKeyId),
                    office_id = user.office_id,
                    department_id = user.department_id,
                    username = user.user_name,
                    role_id = user.role_id,
                    backoffice = user.backoffice_access,
                    weekend_off = user.weekend_off,
                });
            }            
        }

        /// <summary>
        /// Lets an authenticated caller obtain a token for another account, but only by supplying
        /// that account's password; each attempt writes one log row for the caller and one for the
        /// target.
        /// </summary>
        [HttpPost("impersonate")]
        public async Task<IActionResult> Impersonate([FromBody]ImpersonationModel model)
        {
            User user;

            string encryptionKey = "";
            int encryptionKeyId = 0;

            // imp_log records the caller and user_log records the target; both get the same
            // result.
            LoginLogs imp_log = new LoginLogs();
            LoginLogs user_log = new LoginLogs();

            user = _context.Users.Where(u => u.user_email == model.impersonated_username || u.user_name == model.impersonated_username).FirstOrDefault();
            if (user == null)
                return Unauthorized(new { message = "Invalid email/password" });
            else if(user.is_locked == true)
                return BadRequest(new { message = "User Account Locked" });
            else
            {
                imp_log.user_id = _activeUser.UserId;
                // The caller's email is fetched by id for the log; it stays null if no row has
                // that id.
                imp_log.login_attempt_value = _context.Users.Where(u => u.user_id == _activeUser.UserId).Select(u => u.user_email).FirstOrDefault();
                imp_log.companY_key = _activeUser.company_key;
                imp_log.login_date_time = DateTime.Now;

                user_log.user_id = user.user_id;
                user_log.login_attempt_value = user.user_email;
                user_log.companY_key = user.company_key;
                user_log.login_date_time = DateTime.Now;

                if (user.current_password_algo == "md5")
                {
                    // Auth based on old md5
                    if (utils.MD5(model.impersonated_password) != user.user_password)
                    {
                        user_log.result = "Failed";
                        user_log.remarks = "Incorrect Password";
                        _context.LoginLogs.Add(user_log);

                        imp_log.result = "Failed";
                        imp_log.remarks = "Incorrect Impersonated Password";
                        _context.LoginLogs.Add(imp_log);

                        _context.SaveChanges();
                        return Unauthorized(new { message = "Invalid impersonated email/password" });
                    }
                    // Same upgrade as in Authenticate; it is persisted by the SaveChanges after
                    // both success logs are added.
                    user.user_password = BCrypt.Net.BCrypt.HashPassword(model.impersonated_password);
                    user.current_password_algo = "bcrypt";
                }
                else
                {
                    // Auth based on bcrypt

                    bool isVerified = false;
                    try
                    {
                         isVerified = BCrypt.Net.BCrypt.Verify(model.impersonated_password, user.user_password);
                    }
                    catch(Exception ex)
                    {
                        user_log.result = "Failed";
                        user_log.remarks = ex.Message;
                        _context.LoginLogs.Add(user_log);

                        imp_log.result = "Failed";
                        imp_log.remarks = "Incorrect Impersonated Password";
                        _context.LoginLogs.Add(imp_log);

                        _context.SaveChanges();
                        return Unauthorized(new { message = "Invalid impersonated email/password" });
                    }
                    if (isVerified == false)
                    {
                        user_log.result = "Failed";
                        user_log.remarks = "Incorrect Password";
                        _context.LoginLogs.Add(user_log);

                        imp_log.result = "Failed";
                        imp_log.remarks = "Incorrect Impersonated Password";
                        _context.LoginLogs.Add(imp_log);

                        _context.SaveChanges();
                        return Unauthorized(new { message = "Invalid impersonated email/password" });
                    }
                }


                // Both success rows and any hash upgrade are committed together by the save below.
                user_log.result = "Success";
                _context.LoginLogs.Add(user_log);

                imp_log.result = "Success";
                _context.LoginLogs.Add(imp_log);

                

                _context.SaveChanges();

                //Check EFeature Flag

                Feature feature = _context.Features.Where(o => o.feature_name == EFeature.EncryptionFlag
                        && o.year == DateTime.Now.Year
                        && (o.feature_for == EFeatureFor.Global || ((o.feature_for == EFeatureFor.Company && o.company_key == user.company_key)
                        || (o.feature_for == EFeatureFor.Menu && o.company_key == 9999) || (o.feature_for == EFeatureFor.User && o.user_id == 9999)))).FirstOrDefault();

                // The flag query matches Authenticate's except for User-scoped rows, which here
                // match on user_id 9999 instead of company_key 9999.
                if (feature != null)
                {
                    encryptionKey = _encryptionHelper.Encrypt(Convert.ToString(_appSettings.MasterKey), user.rand_id);
                    encryptionKeyId = user.user_id;
                }

                // The token is built from the target account, so every claim, including
                // NameIdentifier and CompanyKey, names the impersonated user, not the caller.
                return Ok(new
                {
                    user_id = user.user_id,
                    token = await GenerateJwtToken(user, encryptionKey, encryptionKeyId),
                    office_id = user.office_id,
                    department_id = user.department_id,
                    username = user.user_name,
                    role_id = user.role_id,
                    backoffice = user.backoffice_access,
                    weekend_off = user.weekend_off
                });
            }
        }

        /// <summary>
        /// With ApiController, the plain string email binds from the query string. An unknown email
        /// answers 400 before any code is created.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("ResetPassword")]
        public async Task<IActionResult> ResetPassword(string email)
        {
            User user = _context.Users.Where(u => u.user_email == email).FirstOrDefault();
            if (user == null)
            {
                return BadRequest("Invalid Email");
            }

            try
            {
                
                Save_Code rc = new Save_Code();
                rc.email = user.user_email;

                // Ten letters from RandomString give 26^10, about 1.4×10^14, possible codes.
                rc.code = RandomString(10);


                rc.created_date = DateTime.Now;
                // The code is saved before the mail is sent. If sending then throws, the stored
                // code remains, and the caller gets 400 with the exception message.
                _context.Entry(rc).State = EntityState.Added;
                await _context.SaveChangesAsync();


                ResetPasswordMailable_DTO rp = new ResetPasswordMailable_DTO();
                rp.user_email = user.user_email;
                rp.user_name = user.user_name;
                rp.code = rc.code;

                await _mailer.SendAsync(new ResetPasswordViewMailable(rp));

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }
            return Ok();
        }

        /// <summary>
        /// Both values come from form fields. A valid code lets the caller set the password of the
        /// account whose email the code was issued to.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("CreatePassword")]
        public async Task<IActionResult> CreatePassword([FromForm] string code, [FromForm] string password)
        {
            // Lookup is by code alone; earlier codes for the same email are not removed here, so
            // each stays usable on its own.
            var rec = _context.Save_Codes.Where(c => c.code == code).FirstOrDefault();
            if (rec == null)
            {
                return BadRequest("Invalid Code");
            }

            // A code without created_date skips the expiry test. Otherwise it lasts one day: a
            // code made at 10:00 is rejected after 10:00 the next day.
            if (rec.created_date != null)
            {
                if (rec.created_date < DateTime.Now.AddDays(-1))
                {
                    return BadRequest("Code is Expired");
                }
            }

            try
            {
                // The account is found by the email stored with the code; if none matches, the
                // null dereference is caught below and returned as 400.
                var acc = _context.Users.Where(u => u.user_email == rec.email).FirstOrDefault();
                // Reusing the current password is refused only for bcrypt accounts; an account
                // still on MD5 accepts any new password.
                if (acc.current_password_algo == "bcrypt" && BCrypt.Net.BCrypt.Verify(password, acc.user_password))
                {
                    return BadRequest("Old Password");
                }
                else
                {
                    acc.user_password = BCrypt.Net.BCrypt.HashPassword(password);
                    acc.current_password_algo = "bcrypt";
                    _context.Entry(acc).State = EntityState.Modified;
                    // Deleting the code makes it single-use; the deletion and the new hash commit
                    // in the same SaveChanges.
                    _context.Save_Codes.Remove(rec);
                    _context.SaveChanges();
                }
                return Ok();

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }
        }

        // helper methods
        [NonAction]
        private async Task<object> GenerateJwtToken(User user, string encryptionKey,int encryptionKeyId)
        {
            // The company's timezone is found through its timezone_id; company_id is compared with
            // the user's company_key.
            string timezone = (from c in _context.Companies
                               join t in _context.Timezones
                               on c.timezone_id equals t.timezone_id
                               where c.company_id == user.company_key
                               select new
                               {
                                   timezon_name = t.timezone_value
                               }

                               ).FirstOrDefault()?.timezon_name;
            // With no company timezone, the configured TimeZone value for the host OS is used,
            // under the Windows or Linux key.
            if(timezone == null || timezone == "")
            {
                var section = _configuration.GetSection("TimeZone");

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    timezone = section["Windows"];
                }
                else
                {
                    timezone = section["Linux"];
                }
            }
            

            // On Windows the configured Windows value always replaces whatever was found above; on
            // other platforms the company value, or the Linux fallback, is kept.
            var section1 = _configuration.GetSection("TimeZone");
            // Checking Environment
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                timezone = section1["Windows"];
            }

            // Claim rejects a null value, so the Timezone and EncryptionKey values must be
            // non-null by this point or token creation throws.
            var claims = new List<Claim>
            {
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(ClaimTypes.NameIdentifier, user.user_id.ToString()),
                new Claim("CompanyKey", user.company_key.ToString()),
                new Claim("Timezone", timezone),
                new Claim(ClaimTypes.UserData, user.user_name),
                new Claim("EncryptionKey", encryptionKey),
                new Claim("EncryptionKeyId", encryptionKeyId.ToString()),
                new Claim("UserId", user.user_id.ToString())

            };

            // The signing key is the UTF-8 bytes of Secret, used for HMAC-SHA256; the same secret
            // is needed to validate these tokens.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_appSettings.Secret));
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            // JwtExpireDays is converted to a double, so a setting of 7 makes the token expire
            // seven days after the current UTC time.
            var expires = DateTime.UtcNow.AddDays(Convert.ToDouble(_appSettings.JwtExpireDays));

            // JwtIssuer is passed as both issuer and audience.
            var token = new JwtSecurityToken(
            _appSettings.JwtIssuer,
                _appSettings.JwtIssuer,
                claims,
                expires: expires,
                signingCredentials: creds
            );

            // Returns the compact serialized token string, typed as object for the anonymous
            // response.
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        // admin methods

        [HttpGet]
        public IActionResult GetAllUsers()
        {
            // Requires permission entry 2 with read rights and access_level "All"; anything else,
            // including no entry, answers 403.
            var permission = _context.ActiveUserPermission(2);
            if (permission == null || !permission.read || permission.access_level != "All")
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { message = "Access denied" });
            }
            // AsNoTracking means clearing the passwords below changes only the returned objects
            // and is never saved back to the database.
            var res = _context.Users.Where(u => u.company_key == _activeUser.company_key).AsNoTracking().ToList();
            foreach (var u in res)
            {
                u.user_password = null;
            }
            return Ok(res);
        }

        /// <summary>
        /// Builds a string of size letters, uppercase by default, using a cryptographic random
        /// number generator.
        /// </summary>
        private string RandomString(int size = 10, bool lowerCase = false)
        {
            StringBuilder builder = new StringBuilder(size);

            char offset = lowerCase ? 'a' : 'A';
            const int lettersOffset = 26; // A...Z or a..z: length=26  

            for (var i = 0; i < size; i++)
            {
                // GetInt32's upper bound is exclusive, so with 'A' (65) the range is 65 to 90,
                // giving one of the 26 letters A to Z.
                var @char = (char)RandomNumberGenerator.GetInt32(offset, offset + lettersOffset);
                builder.Append(@char);
            }

            if (lowerCase)
                return builder.ToString().ToLower();

            return builder.ToString();
        }
    }
}
