/*
 * Maintains a tree of edit-time categories, each row pointing at its parent through parent_id.
 * Create and update reject bad input by returning null rather than throwing, and delete removes a
 * whole subtree in one save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WebApi.Models.DataModels.TimeRequests;

namespace WebApi.DataAccess.Data.Repository
{
    public class EditTimeCategoriesRepository : IEditTimeCategoriesRepository
    {
        private readonly ApplicationDbContext _db;

        public EditTimeCategoriesRepository(ApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<object> GetCategoriesList()
        {
            // Sorted by parent id, then name. parent_name comes from a subquery and is null when
            // no row has that parent id.
            return await _db.Edit_Time_Categories.OrderBy(c => c.parent_id).ThenBy(c => c.name)
                .Select(c => new { c.id, c.parent_id, c.name, parent_name = _db.Edit_Time_Categories.Where(p => p.id == c.parent_id).Select(p => p.name).FirstOrDefault() })
                .ToListAsync();
        }

        // parentId 0: a top-level category; null when the parent does not exist.
        public async Task<object> CreateCategory(int parentId, string categoryName)
        {
            // A blank or whitespace name also yields null, and nothing is saved.
            if (string.IsNullOrWhiteSpace(categoryName) || (parentId != 0 && !await _db.Edit_Time_Categories.AnyAsync(c => c.id == parentId)))
            {
                return null;
            }
            var category = new Edit_Time_Category { parent_id = parentId, name = categoryName };
            _db.Edit_Time_Categories.Add(category);
            await _db.SaveChangesAsync();
            return category;
        }

        public async Task<object> UpdateCategory(int id, string categoryName)
        {
            // FindAsync looks the category up by key. A missing id or a blank name yields null and
            // nothing is saved.
            var category = await _db.Edit_Time_Categories.FindAsync(id);
            if (category == null || string.IsNullOrWhiteSpace(categoryName))
            {
                return null;
            }
            category.name = categoryName;
            await _db.SaveChangesAsync();
            return category;
        }

        // Removes the category and every category below it; returns the removed ids.
        public async Task<object> DeleteCategory(int id)
        {
            // Every category is loaded so the subtree can be walked in memory.
            var all = await _db.Edit_Time_Categories.ToListAsync();
            var removed = all.Where(c => c.id == id).ToList();
            if (removed.Count == 0)
            {
                return null;
            }
            // removed grows while it is walked, so each newly added category is visited in turn,
            // and Contains stops a category being added twice. Example: deleting 1, whose children
            // are 2 and 3, with 4 under 3, removes 1, 2, 3 and 4.
            for (int i = 0; i < removed.Count; i++)
            {
                removed.AddRange(all.Where(c => c.parent_id == removed[i].id && !removed.Contains(c)));
            }
            _db.Edit_Time_Categories.RemoveRange(removed);
            await _db.SaveChangesAsync();
            return removed.Select(c => c.id).ToList();
        }
    }
}
