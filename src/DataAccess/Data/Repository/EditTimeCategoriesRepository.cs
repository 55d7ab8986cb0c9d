using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class EditTimeCategoriesRepository : IEditTimeCategoriesRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public EditTimeCategoriesRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public Task<object> GetCategoriesList()
        {
            throw new NotImplementedException();
        }

        public Task<object> CreateCategory(int parentId, string categoryName)
        {
            throw new NotImplementedException();
        }

        public Task<object> UpdateCategory(int id, string categoryName)
        {
            throw new NotImplementedException();
        }

        public Task<object> DeleteCategory(int id)
        {
            throw new NotImplementedException();
        }
    }
}
