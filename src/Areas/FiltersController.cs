/*
 * Stores and reads per-user quick filters through the EF Core context, scoping every query to the
 * injected ActiveUser. Saving caps each user and feature at five by deleting one existing row
 * before inserting the new one.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.Logging;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using Microsoft.AspNetCore.Mvc;
using System;
using WebApi.Helpers;
using System.Threading.Tasks;
using Coravel.Mailer.Mail.Interfaces;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace WebApi.Areas
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class FiltersController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        private ActiveUser _activeUser;

        public FiltersController(ApplicationDbContext context, ActiveUser activeUser)
        {
            _context = context;
            _activeUser = activeUser;
        }

        [HttpGet]
        public async Task<IActionResult> GetFilter(int filterId)
        {
            // Matching both id and user_id makes another user's filter id return 404 like a
            // missing one; only the children column is returned, so a null children value also
            // gives 404.
            var filter = _context.Quick_Filters.Where(s => s.id == filterId && s.user_id == _activeUser.UserId).Select(s => s.children).FirstOrDefault();
            if (filter == null)
            {
                return NotFound();
            }

            return Ok(filter);
        }
        [HttpPost]
        public async Task<IActionResult> PostFilter([FromBody] QuickFilterDTO model)
        {
            var quickFilters = _context.Quick_Filters.Where(s => s.user_id == _activeUser.UserId && s.feature == model.feature).ToList();
            // With five rows for this feature, the first row the query returned is deleted and
            // saved, so the insert below brings the count back to five.
            if (quickFilters.Count() >= 5)
            {
                var firstFilter = quickFilters.FirstOrDefault();
                _context.Quick_Filters.Remove(firstFilter);
                _context.SaveChanges();

            }
            // Name, feature and children come from the body; user_id always comes from the
            // signed-in user.
            var quickFilter = new Quick_Filter();
            quickFilter.name = model.name;
            quickFilter.feature = model.feature;
            quickFilter.user_id = _activeUser.UserId;
            quickFilter.children = model.children;

            _context.Quick_Filters.Add(quickFilter);
            _context.SaveChanges();


            return Ok();
        }
    }
}
