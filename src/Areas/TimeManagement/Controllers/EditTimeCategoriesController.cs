/*
 * EXPOSES HTTP ENDPOINTS UNDER api/v1/EditTimeCategories THAT LIST, CREATE, RENAME AND DELETE TIME
 * CATEGORIES FOR AUTHENTICATED CALLERS. EACH ACTION PASSES ITS ARGUMENTS STRAIGHT TO THE INJECTED
 * REPOSITORY AND TREATS A NULL RESULT AS FAILURE, WITH EACH ACTION CHOOSING ITS OWN STATUS CODE
 * FOR THAT CASE.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels.TimeRequests;

namespace WebApi.Areas.TimeManagement.Controllers
{
    /// <summary>
    /// [controller] RESOLVES TO THE CLASS NAME WITHOUT ITS CONTROLLER SUFFIX, SO RENAMING THE CLASS
    /// CHANGES EVERY ROUTE HERE.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    public class EditTimeCategoriesController : ControllerBase
    {
        private readonly IEditTimeCategoriesRepository _repo;

        public EditTimeCategoriesController(IEditTimeCategoriesRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// GET LIST OF CATEGORIES WITH PARENT IDS
        /// </summary>
        [HttpGet("GetListOfCategories")]
        public async Task<IActionResult> GetCategories()
        {
            var res = await _repo.GetCategoriesList();

            if (res != null)
            {
                return Ok(res);
            }

            // A NULL LIST STILL ANSWERS 200, WITH THIS MESSAGE STRING AS THE BODY INSTEAD OF A
            // LIST, SO CALLERS GET THE SAME STATUS EITHER WAY.
            return Ok("SOMETHING WENT WRONG");
        }

        /// <summary>
        /// CREATE EDIT TIME CATEGORY
        /// </summary>
        /// <param name="parentId">PARNET ID OF THE CATEGORY > THIS MUST BE 0 IF NO PARENT</param>
        /// <param name="categoryName">CATEGORY NAME</param>
        [HttpPost("CreateEditTimeCategory")]
        public async Task<IActionResult> CreateCategory(int parentId, string categoryName)
        {
            // PARENTID AND CATEGORYNAME ARE SIMPLE TYPES WITHOUT [FromBody], SO UNDER
            // [ApiController] THEY ARE BOUND FROM THE QUERY STRING, NOT A JSON BODY.
            var res = await _repo.CreateCategory(parentId, categoryName);

            if (res != null)
            {
                return Ok(res);
            }

            return BadRequest("SOMETHING WENT WRONG");
        }

        [HttpPut("UpdateEditTimeCategory")]
        public async Task<IActionResult> UpdateCategory(int id, string categoryName)
        {
            var res = await _repo.UpdateCategory(id, categoryName);

            if (res != null)
            {
                return Ok(res);
            }

            return BadRequest("SOMETHING WENT WRONG");
        }

        /// <summary>
        /// DELETE EDIT TIME CATEGORY
        /// </summary>
        /// <param name="id">ID OF THE CATEGORY (INCLUDING THE CHILD)</param>
        [HttpDelete("EditTimeDelete")]
        public async Task<IActionResult> DeleteCategory(int id)
        {
            var res = await _repo.DeleteCategory(id);

            if (res != null)
            {
                // ONLY NULL VERSUS NON-NULL MATTERS HERE; THE REPOSITORY RESULT ITSELF IS NOT
                // RETURNED TO THE CALLER.
                return Ok("CATEGORY DELETED SUCCESSFULLY");
            }

            return NotFound("SOMETHING WENT WRONG");
        }
    }
}
