/*
 * Lists the active company's users in one query, sorted by name and narrowed by the shared
 * location, department, user and status filters. Each user comes with its location name and its
 * counts of archived folders and files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class DocumentArchivingRepository : IDocumentArchivingRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public DocumentArchivingRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public object GetListOfUsers(string _location, string _departments, string _users, string _user_status)
        {
            // The location name is found by comparing the location id as text with user_location;
            // a user with no match gets null.
            return _db.Users.Where(u => u.company_key == _activeUser.company_key)
                .Filter(_db, _location, _departments, _users, _user_status)
                .OrderBy(u => u.user_name)
                .Select(u => new
                {
                    u.user_id,
                    u.user_name,
                    u.user_email,
                    u.user_photo,
                    u.user_position,
                    u.status,
                    location_name = _db.Locations.Where(l => l.location_id.ToString() == u.user_location).Select(l => l.location_name).FirstOrDefault(),
                    total_folders = _db.Document_Archiving_Folders.Count(f => f.user_id == u.user_id),
                    total_files = _db.Document_Archiving_Files.Count(f => f.user_id == u.user_id)
                }).ToList();
        }
    }
}
