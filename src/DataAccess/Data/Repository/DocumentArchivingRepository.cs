using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }
    }
}
