/*
 * Declares asynchronous list, create, update and delete operations on time categories; creating a
 * category takes a parent id and a name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface IEditTimeCategoriesRepository
    {
        Task<object> GetCategoriesList();
        Task<object> CreateCategory(int parentId, string categoryName);
        Task<object> UpdateCategory(int id, string categoryName);
        Task<object> DeleteCategory(int id);
    }
}
