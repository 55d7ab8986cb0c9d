/*
 * Authenticates users by email and password against ApplicationDbContext, choosing the hash scheme
 * per user. Users with last_password_algo set are checked against a salted SHA-256 hash, with the
 * salt read from AppSettings:PasswordSalt in appsettings.json. All other users are checked against
 * an MD5 hex digest. HashPassword and encryptPassword expose the same two hashes, so stored
 * passwords can be produced in the matching form.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WebApi.DataAccess.Data;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Services
{
    public class UserService : IUserService
    {

        private ApplicationDbContext _context;
        public UserService(ApplicationDbContext context)
        {
            _context = context;
        }

        public User Authenticate(string userEmail, string password)
        {
            // A null or empty email or password returns null before any database query.
            if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(password))
                return null;

            string hashPassword = "";
            // This first lookup only decides which hash to use. SingleOrDefault throws if more
            // than one user has this email.
            var user = _context.Users.SingleOrDefault(x => x.user_email == userEmail);
            if (user == null)
                return null;
            if (user.last_password_algo != null)
            {
                var configBuilder = new ConfigurationBuilder();
                // appsettings.json is read from disk here on every such login, not taken from
                // injected configuration.
                configBuilder.AddJsonFile("appsettings.json");

                var config = configBuilder.Build();
                string PaswordSalt = config.GetSection("AppSettings")["PasswordSalt"];

                hashPassword = ComputeHash(PaswordSalt, password);
                
                // The second lookup matches email and hash together, so a wrong password gives
                // null.
                user = _context.Users.SingleOrDefault(x => x.user_email == userEmail && x.user_password == hashPassword);
            }
            else
            {
                // PasswordMd5 returns lowercase hex while ComputeHash returns uppercase hex, so
                // each stored value must match the case of its scheme.
                hashPassword = PasswordMd5(password);
                user = _context.Users.SingleOrDefault(x => x.user_email == userEmail && x.user_password == hashPassword);
            }
            // return null if user not found
            if (user == null)
                return null;

            // authentication successful
            return user;
        }

        public User GetById(int id)
        {

            // Find returns null when no user has this key.
            return _context.Users.Find(id);
        }

        private static string PasswordMd5(string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            // Authenticate lets whitespace-only passwords through, so on the MD5 path such a
            // password throws here instead of returning null.
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Value cannot be empty or whitespace only string.", "password");
            using (MD5 md5 = MD5.Create())
            {
                // ASCII encoding turns each non-ASCII character into '?' before hashing.
                byte[] data = Encoding.ASCII.GetBytes(password);
                byte[] hashData = md5.ComputeHash(data);
                StringBuilder hash = new StringBuilder();
                for (int i = 0; i < hashData.Length; i++)
                {
                    hash.Append(hashData[i].ToString("X2"));
                }

                string strHashData = hash.ToString();
                // The 16-byte digest gives 32 lowercase hex characters.
                return strHashData.ToLower();
            }

        }

        public string encryptPassword(string password)
        {
            return PasswordMd5(password);
        }

        public string HashPassword(string salt, string password)
        {
          return  ComputeHash(salt, password);
        }

        /// <summary>
        /// The layout is password bytes followed by the 32-byte SHA-256 digest of the salt, all
        /// hashed again. For example, a 3-byte password makes a 35-byte input. The output is 64
        /// uppercase hex characters.
        /// </summary>
        public static string ComputeHash(string salt, string password)
        {
            // Convert plain text into a byte array.

            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] saltBytes = Encoding.UTF8.GetBytes(salt);

            // Create SHA256Managed object (implements the SHA256 algorithm in managed code only)
            SHA256Managed hashstrings256 = new SHA256Managed();

            // Compute hash value of the salt.
            byte[] hashWithsaltBytes = hashstrings256.ComputeHash(saltBytes);

            // Create array which will hold password and salt hash bytes.
            byte[] passWithSaltBytes = new byte[passwordBytes.Length + hashWithsaltBytes.Length];

            // Copy password and salt hash into the new array
            Buffer.BlockCopy(passwordBytes, 0, passWithSaltBytes, 0, passwordBytes.Length);
            Buffer.BlockCopy(hashWithsaltBytes, 0, passWithSaltBytes, passwordBytes.Length, hashWithsaltBytes.Length);

            // Create hash value for the password that contains the salt
            byte[] passHashValue = hashstrings256.ComputeHash(passWithSaltBytes);

            StringBuilder sb = new StringBuilder();
            foreach (byte b in passHashValue)
                sb.AppendFormat("{0:X2}", b);

            return sb.ToString();


        }
    }
}
