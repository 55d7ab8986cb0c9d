/*
 * Serves an authorized HTTP API under api/v1/Location for listing, reading, creating, updating and
 * soft-deleting locations, and for creating, renaming and soft-deleting departments. Every query
 * is scoped to the caller's company through the injected ActiveUser, and deleted rows are kept
 * with is_deleted set rather than removed. Location photos and a video thumbnail arrive as base64
 * text, are written as files under the FilesDir:LocationDataDir folder from appsettings.json, and
 * their relative paths are stored comma-separated on the location row. GetSpeceficLocationDetails
 * reads those same files back and returns them as base64 strings. Users are tied to a location by
 * a string holding the location id, so counts and reassignments compare against
 * location_id.ToString().
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Models;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using Newtonsoft.Json;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;

namespace WebApi.Areas
{
    /// <summary>
    /// Every action needs an authenticated caller, and the [controller] token resolves the route
    /// prefix to api/v1/Location.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]

    public class LocationController : ControllerBase

    {
        /// <summary>
        /// EF Core context used directly by every action for all reads and writes.
        /// </summary>
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Supplies company_key, which scopes every query, and UserId, which the department delete
        /// uses for its permission check.
        /// </summary>
        private ActiveUser _activeUser;
        private ILocationRepository _locationRepository;

        private readonly ILoggingHelper _logger;


        /// <summary>
        /// All four dependencies come from dependency injection; nothing else sets these fields.
        /// </summary>
        public LocationController(ApplicationDbContext dbContext, ActiveUser activeUser, ILocationRepository locationRepository, ILoggingHelper logging)
        {
            _context = dbContext;

            _activeUser = activeUser;

            _locationRepository = locationRepository;

            _logger = logging;

        }


        /// <summary>
        /// With the default empty searchQuery, Contains("") matches every name, so the call lists
        /// all undeleted locations of the company, sorted by name.
        /// </summary>
        [HttpGet("LocationListing")]

        public async Task<IActionResult> LocationListing(string searchQuery = "")
        {
            // total_active_users runs as a correlated subquery per location and counts users with
            // status 1 whose user_location string equals the id; for location 7 it counts users
            // holding "7".
            List<LocationList_Dto> record = await _context.Locations
                 .Where(l => l.location_name.Contains(searchQuery) && l.is_deleted == false && l.company_key == _activeUser.company_key)
                 .Select(s => new LocationList_Dto()
                 {
                     location_id = s.location_id,

                     location_name = s.location_name,

                     manager = s.manager,

                     address = s.address,

                     timezone = s.timezone,

                     total_active_users = _context.Users.Where(u => u.user_location == s.location_id.ToString() && u.status == 1).Count()

                 })
                .OrderBy(e => e.location_name).ToListAsync();

            return Ok(record);
        }


        /// <summary>
        /// Names are compared case-insensitively within the company among undeleted departments, so
        /// "Sales" blocks "sales", while a deleted "Sales" does not block it.
        /// </summary>
        [HttpPost("CreateDepartment")]
        public async Task<IActionResult> CreateDepartment(string name)
        {
            var ret = _context.Departments.Where(e => e.department_name.ToLower() == name.ToLower() && e.company_key == _activeUser.company_key && e.is_deleted == false).FirstOrDefault();
            if (ret != null)
            {
                // Both outcomes return a JsonResult whose status sits only in the body; the HTTP
                // status code stays at its default.
                return new JsonResult(new
                {
                    status = 400,
                    message = "Department Already Exists"
                });
            }

            // New departments start with an empty location and a total_user of "0" held as a
            // string, and belong to the caller's company.
            var dep = new Department
            {
                department_name = name,
                is_deleted = false,
                location = "",
                total_user = "0",
                company_key = _activeUser.company_key
            };

            _context.Entry(dep).State = EntityState.Added;
            _context.SaveChanges();
            return new JsonResult(new
            {
                status = 200,
                message = "Department updated successfully"
            });

        }

        /// <summary>
        /// The duplicate check leaves out depId itself, so renaming a department to its own name,
        /// or only changing its case, is accepted.
        /// </summary>
        [HttpPut("UpdateDepartment")]
        public async Task<IActionResult> UpdateDepartment(int depId, string name)
        {
            var ret = _context.Departments.Where(e => e.department_name.ToLower() == name.ToLower() && e.department_id != depId && e.company_key == _activeUser.company_key && e.is_deleted == false).FirstOrDefault();
            if (ret != null)
            {
                return new JsonResult(new
                {
                    status = 400,
                    message = "Department exist with this name"
                });
            }

            // This lookup does not filter on is_deleted, so a soft-deleted department of the
            // company can still be renamed.
            var dep = _context.Departments.Where(e => e.department_id == depId && e.company_key == _activeUser.company_key).FirstOrDefault();
            if(dep== null)
            {
                return new JsonResult(new
                {
                    status = 404,
                    message = "Department Not Found"
                });
            }

            dep.department_name = name;

            // Marking the entry Modified makes SaveChanges write every column of the row, not only
            // department_name.
            _context.Entry(dep).State = EntityState.Modified;
            _context.SaveChanges();

            return new JsonResult(new
            {
                status = 200,
                message = "Department updated successfully"
            });

        }

        /// <summary>
        /// depId and altDepId default to 0; a zero depId finds no department and ends in the
        /// "Department Not Found" reply after the permission check passes.
        /// </summary>
        [HttpDelete("DeleteDepartment")]

        public async Task<IActionResult> DeleteDepartment(int depId=0,int altDepId=0)
        {
            // Joins the caller's role to its Role_Permissions row with permission_id 10, and lets
            // the delete flag of that row decide whether the caller may delete.
            var permission = _context.Users
               .Join(
                     _context.Role_Permissions,
                     u => new { roleid = u.role_id, permissionid = 10 },
                     r => new { roleid = r.role_id, permissionid = r.permission_id },
                     (u, r) => new { u, r })
                 .Where(x => x.u.user_id == _activeUser.UserId)
                 .Select(x => new {
                     create = x.r.create,
                     read = x.r.read,
                     update = x.r.update,
                     delete = x.r.delete
                 }).FirstOrDefault();

            // A caller with no matching permission row is refused the same way as one whose delete
            // flag is false, before any department is looked up.
            if (permission == null || permission.delete == false)
            {
                return new JsonResult(new
                {
                    status = 404,
                    message = "You don't have permission to delete"
                });
            }

            var ret = _context.Departments.Where(e => e.department_id == depId && e.company_key == _activeUser.company_key && e.is_deleted == false).FirstOrDefault();

            if (ret!=null)
            {
                // The soft delete is only tracked at this point; nothing is written until the
                // single SaveChanges below, so the early return for a missing alternate department
                // does not persist it in this call.
                ret.is_deleted = true;
                _context.Entry(ret).State = EntityState.Modified;
                // Without an alternate id (0 or negative), the User_Departments links keep
                // pointing at the deleted department.
                if (altDepId > 0)
                {
                    // The alternate only has to exist in the caller's company; its is_deleted flag
                    // is not checked here.
                    if (!_context.Departments.Any(e => e.department_id == altDepId && e.company_key == _activeUser.company_key))
                    {
                        // Unlike the other replies in this controller, this JsonResult also sets
                        // the HTTP status code to 404.
                        return new JsonResult(new { status = 404, message = "Alternate Department Not Found" }) { StatusCode = 404 };
                    }
                    // Links are selected by department id alone; since depId was already matched
                    // within the company, all of them belong to the department being deleted.
                    var usrs = _context.User_Departments.Where(e => e.depid == depId).ToList();
                    foreach (var d in usrs)
                    {
                        d.depid = altDepId;
                        _context.Entry(d).State = EntityState.Modified;
                    }
                }
                // One SaveChanges writes the soft delete and every reassigned link together.
                _context.SaveChanges();

                return new JsonResult(new
                {
                    status = 200,
                    message = "Department Deleted Successfully"
                });
            }
            else
            {

                return new JsonResult(new
                {
                    status = 404,
                    message = "Department Not Found"
                });
            }

        }

        [HttpGet("GetListOfLocations")]

        public async Task<IActionResult> GetListOfLocations()
        {
            // Builds the query lazily; it runs only at ToList below, with the active-user count
            // computed per location as in LocationListing, but without any name filter or
            // ordering.
            var loc = from l in _context.Locations
                      where l.is_deleted == false && l.company_key == _activeUser.company_key
                      select new
                      {
                          id = l.location_id,
                          name = l.location_name,
                          users = (from u in _context.Users
                                   where u.user_location == l.location_id.ToString() && u.status == 1
                                   select new
                                   {
                                       user_id = u.user_id
                                   }).Count()
                      };

            return new JsonResult(loc.ToList());
        }


        /// <summary>
        /// The route name GetLocationDetails maps to this method; soft-deleted or other-company
        /// locations return 404.
        /// </summary>
        [HttpGet("GetLocationDetails")]
        public async Task<IActionResult> GetSpeceficLocationDetails(int id)
        {
            var record = await _context.Locations.Where(l => l.location_id == id && l.company_key == _activeUser.company_key).Where(l => l.is_deleted == false).FirstOrDefaultAsync();
            if (record == null)
            {
                return NotFound();
            }

            // The settings file is read again on each call rather than through injected
            // configuration, so the folder comes from appsettings.json alone.
            string locpath = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .Build()
            .GetSection("FilesDir")["LocationDataDir"];


            List<string> imglist = new List<string>();
            string thumb = "";

            // photos_path holds relative paths such as
            // "5/12/photo_<guid>.jpg,5/12/photo_<guid>.png", which are joined to the configured
            // folder; files that no longer exist are skipped without error.
            if (record.photos_path != "" && record.photos_path != null)
            {
              
                var imagepathlist = record.photos_path.Split(",");
                foreach (var location in imagepathlist)
                {
                    var filePath = locpath + "/" + location;
                    if (System.IO.File.Exists(filePath))
                    {
                        byte[] b = System.IO.File.ReadAllBytes(filePath);
                        var imgBase64Data = Convert.ToBase64String(b);
                        var ext = location.Split(".").LastOrDefault();
                        // Only an extension of exactly "png" gives "image/png"; any other
                        // extension, such as "jpeg" or "PNG", is labeled "image/jpg". The value
                        // takes the form "image/png;base64,<data>" with no "data:" scheme.
                        imgBase64Data = (ext != null && ext == "png" ? "image/png" : "image/jpg") + ";base64," + imgBase64Data;
                        imglist.Add(imgBase64Data);
                    }
                }
            }

            // The thumbnail follows the same read and labeling rule as the photos; when it is
            // absent or missing on disk, thumbnail is returned as "".
            if (record.video_thumbnail_path != "" && record.video_thumbnail_path != null)
            {
                var filePath = locpath + "/" + record.video_thumbnail_path;
                if (System.IO.File.Exists(filePath))
                {
                    byte[] b = System.IO.File.ReadAllBytes(filePath);
                    var imgBase64Data = Convert.ToBase64String(b);
                    var ext = record.video_thumbnail_path.Split(".").LastOrDefault();
                    imgBase64Data = (ext != null && ext == "png" ? "image/png" : "image/jpg") + ";base64," + imgBase64Data;
                    thumb = imgBase64Data;
                }
            }


            // record is the full Location entity, so every stored column, including the stored
            // path strings, reaches the client.
            return Ok(new
            {
                record,
                images = imglist,
                thumbnail = thumb
            });


        }



        /// <summary>
        /// model.payroll, model.schedule, model.pvt, model.pst and model.photos are dereferenced
        /// without null checks, so the request body must supply all of them, even if photos is
        /// empty.
        /// </summary>
        [HttpPost("CreateLocation")]

        public async Task<IActionResult> CreateLocation([FromBody] CreateLocation_Dto model)
        {      
            // This duplicate check compares names with plain equality, so whether case matters
            // depends on the database collation, unlike the ToLower comparison used for
            // departments.
            var chcklocation = await _context.Locations.Where(l => l.location_name == model.location_name && l.company_key == _activeUser.company_key && l.is_deleted == false).FirstOrDefaultAsync();
            if (chcklocation != null)
            {
                return BadRequest("Location with such a name already exsists");
            }

            // timezone always starts as ""; neither create nor update sets it from the request.
            var location = new Location()
            {
                location_name = model.location_name,
                company_key = _activeUser.company_key,
                address = model.address,
                phone_number = model.phone_number,
                timezone = "",
                manager = model.manager,
                video_link = model.video_link,
              

                payroll_period = model.payroll.payroll_period,
                payroll_type = model.payroll.payroll_type,
                payroll_currency = model.payroll.payroll_currency,
                overtime_payrate = model.payroll.overtime_payrate,
                holiday_is_paid_on_probation = model.payroll.holiday_is_paid_on_probation,
                payroll_weekly_schedule = model.payroll.payroll_weekly_schedule,

                schedule_type = model.schedule.schedule_type,
                schedule_start_time = model.schedule.schedule_start_time,
                schedule_end_time = model.schedule.schedule_end_time,
                schedule_daily_limit = model.schedule.schedule_daily_limit,
                schedule_weekly_limit = model.schedule.schedule_weekly_limit,
                schedule_monthly_limit = model.schedule.schedule_monthly_limit,
                min_hours = model.schedule.min_hours,

                pvt_onoff = model.pvt.pvt_onoff,
                pvt_accrual_preload = model.pvt.pvt_accrual_preload,
                pvt_type = model.pvt.pvt_type,
                pvt_hrs = model.pvt.pvt_hrs,
                pvt_hrs_taken = model.pvt.pvt_hrs_taken,
                pvt_onoff_probation = model.pvt.pvt_onoff_probation,
                pvt_atof_hr = model.pvt.pvt_atof_hr,
                pvt_atof_every = model.pvt.pvt_atof_every,
                pvt_cf = model.pvt.pvt_cf,
                pvt_exp_timeframe = model.pvt.pvt_exp_timeframe,
                pvt_expire = model.pvt.pvt_expire,
                pvt_start_after_joining_days = model.pvt.pvt_start_after_joining_days,
                

                pst_onoff = model.pst.pst_onoff,
                pst_accrual_preload = model.pst.pst_accrual_preload,
                pst_type = model.pst.pst_type,
                pst_hrs = model.pst.pst_hrs,
                pst_hrs_taken = model.pst.pst_hrs_taken,
                pst_onoff_probation = model.pst.pst_onoff_probation,
                pst_atof_hr = model.pst.pst_atof_hr,
                pst_atof_every = model.pst.pst_atof_every,
                pst_cf = model.pst.pst_cf,
                pst_exp_timeframe = model.pst.pst_exp_timeframe,
                pst_expire = model.pst.pst_expire,
                pst_start_after_joining_days = model.pst.pst_start_after_joining_days

            };

         
            // The transaction spans both SaveChanges calls, so an early return disposes it
            // uncommitted and the newly inserted row is rolled back.
            using var transaction = _context.Database.BeginTransaction();
            _context.Entry(location).State = EntityState.Added;
          
            // This first save is needed to obtain the generated location_id, which names the
            // folder the images are written to.
            _context.SaveChanges();


          

            if (location == null)
            {
                return BadRequest();
            }

            string locpath = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .Build()
            .GetSection("FilesDir")["LocationDataDir"];

            // destpath is the absolute folder on disk, while savepath is the relative form stored
            // in the row; for company 5 and location 12 the stored prefix is "5/12/".
            var destpath = locpath+"/"+_activeUser.company_key.ToString()+"/"+ location.location_id.ToString()+"/";
            var savepath = _activeUser.company_key.ToString() + "/" + location.location_id.ToString() + "/";
            Directory.CreateDirectory(destpath);

            var locationphotos = "";
            var locationthumb = "";

            try
            {
                // Each photo gets a fresh GUID file name, so files never collide; its extension is
                // "png" only when photo.ext is exactly "image/png", and "jpg" otherwise.
                if (model.photos.Count>0)
                {
                    foreach (var photo in model.photos)
                    {
                        byte[] bytes = Convert.FromBase64String(photo.content);
                        using (MemoryStream ms = new MemoryStream(bytes))
                        {
                            var ext = photo.ext == "image/png" ? "png" : "jpg";
                            var fileName = "photo_" + Guid.NewGuid().ToString() + "." + ext;
                            var path = destpath + fileName;
                            var loadpath = savepath + fileName;
                            // FromStream with validation on throws for bytes that do not decode as
                            // an image, which the catch below turns into a 400 carrying the
                            // exception text.
                            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
                            image.Save(path);
                            // Builds the comma-separated list that GetSpeceficLocationDetails
                            // later splits; the first path is added without a leading comma.
                            locationphotos += locationphotos == "" ? loadpath : "," + loadpath;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                return BadRequest(ex.ToString());
            }

            try
            {
                // A null thumbnail object or empty content skips this step, and the row then
                // stores "" as its thumbnail path.
                if (model.video_thumbnail != null && model.video_thumbnail.content!="")
                {
                    byte[] bytes = Convert.FromBase64String(model.video_thumbnail.content);
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        var ext = model.video_thumbnail.ext == "image/png" ? "png" : "jpg";
                        var fileName = "video_thumb_" + Guid.NewGuid().ToString() + "." + ext;
                        var path = destpath + fileName;
                        var loadpath = savepath + fileName;
                        System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
                        image.Save(path);
                        locationthumb = loadpath;
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
                
            }

            location.photos_path = locationphotos;
            location.video_thumbnail_path = locationthumb;


            
            // The second save stores the image paths, and only the Commit after it makes the new
            // location permanent.
            _context.Entry(location).State = EntityState.Modified;
            _context.SaveChanges();
            transaction.Commit();

            return Ok(new
            {
                id = location.location_id
            });

        }


        /// <summary>
        /// Every field from the body overwrites the stored one, so the body must be complete; the
        /// lookup does not filter on is_deleted.
        /// </summary>
        [HttpPut("UpdateLocation")]

        public async Task<IActionResult> UpdateLocation(int locationId,[FromBody] CreateLocation_Dto model)
        {
            var location = await _context.Locations.Where(l => l.location_id == locationId && l.company_key == _activeUser.company_key).FirstOrDefaultAsync();
            if (location == null)
            {
                return NotFound();
            }


            location.location_name = model.location_name;
            location.address = model.address;
            location.phone_number = model.phone_number;
            location.manager = model.manager;
            location.video_link = model.video_link;

            location.payroll_period = model.payroll.payroll_period;
            location.payroll_type = model.payroll.payroll_type;
            location.payroll_currency = model.payroll.payroll_currency;
            location.overtime_payrate = model.payroll.overtime_payrate;
            location.holiday_is_paid_on_probation = model.payroll.holiday_is_paid_on_probation;
            location.payroll_weekly_schedule = model.payroll.payroll_weekly_schedule;

            location.schedule_type = model.schedule.schedule_type;
            location.schedule_start_time = model.schedule.schedule_start_time;
            location.schedule_end_time = model.schedule.schedule_end_time;
            location.schedule_daily_limit = model.schedule.schedule_daily_limit;
            location.schedule_weekly_limit = model.schedule.schedule_weekly_limit;
            location.schedule_monthly_limit = model.schedule.schedule_monthly_limit;
            location.min_hours = model.schedule.min_hours;

            location.pvt_onoff = model.pvt.pvt_onoff;
            location.pvt_accrual_preload = model.pvt.pvt_accrual_preload;
            location.pvt_type = model.pvt.pvt_type;
            location.pvt_hrs = model.pvt.pvt_hrs;
            location.pvt_hrs_taken = model.pvt.pvt_hrs_taken;
            location.pvt_onoff_probation = model.pvt.pvt_onoff_probation;
            location.pvt_atof_hr = model.pvt.pvt_atof_hr;
            location.pvt_atof_every = model.pvt.pvt_atof_every;
            location.pvt_cf = model.pvt.pvt_cf;
            location.pvt_exp_timeframe = model.pvt.pvt_exp_timeframe;
            location.pvt_expire = model.pvt.pvt_expire;
            location.pvt_start_after_joining_days = model.pvt.pvt_start_after_joining_days;

            location.pst_onoff = model.pst.pst_onoff;
            location.pst_accrual_preload = model.pst.pst_accrual_preload;
            location.pst_type = model.pst.pst_type;
            location.pst_hrs = model.pst.pst_hrs;
            location.pst_hrs_taken = model.pst.pst_hrs_taken;
            location.pst_onoff_probation = model.pst.pst_onoff_probation;
            location.pst_atof_hr = model.pst.pst_atof_hr;
            location.pst_atof_every = model.pst.pst_atof_every;
            location.pst_cf = model.pst.pst_cf;
            location.pst_exp_timeframe = model.pst.pst_exp_timeframe;
            location.pst_expire = model.pst.pst_expire;
            location.pst_start_after_joining_days = model.pst.pst_start_after_joining_days;


            // The same configured folder and company/location layout as in CreateLocation are
            // used, so old and new image paths share one directory.
            string locpath = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .Build()
            .GetSection("FilesDir")["LocationDataDir"];

            var destpath = locpath + "/" + _activeUser.company_key.ToString() + "/" + location.location_id.ToString() + "/";
            var savepath = _activeUser.company_key.ToString() + "/" + location.location_id.ToString() + "/";
            Directory.CreateDirectory(destpath);

            var locationphotos = "";
            var locationthumb = "";

            // New images are written before any old file is removed; if decoding fails, the 400
            // returns before the old files are deleted and before anything is saved.
            try
            {
                if (model.photos.Count>0)
                {
                    foreach (var photo in model.photos)
                    {
                        byte[] bytes = Convert.FromBase64String(photo.content);
                        using (MemoryStream ms = new MemoryStream(bytes))
                        {
                            var ext = photo.ext == "image/png" ? "png" : "jpg";
                            var fileName = "photo_" + Guid.NewGuid().ToString() + "." + ext;
                            var path = destpath + fileName;
                            var loadpath = savepath + fileName;
                            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
                            image.Save(path);
                            locationphotos += locationphotos == "" ? loadpath : "," + loadpath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }

            try
            {
                if (model.video_thumbnail!=null && model.video_thumbnail.content!="")
                {
                    byte[] bytes = Convert.FromBase64String(model.video_thumbnail.content);
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        var ext = model.video_thumbnail.ext == "image/png" ? "png" : "jpg";
                        var fileName = "video_thumb_" + Guid.NewGuid().ToString() + "." + ext;
                        var path = destpath + fileName;
                        var loadpath = savepath + fileName;
                        System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
                        image.Save(path);
                        locationthumb = loadpath;
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }

            // Old files are removed only after every new file has been written; because new names
            // carry fresh GUIDs, this loop cannot delete a file written by this request.
            if (location.photos_path != null)
            {
                var imagepathlist = location.photos_path.Split(",");
                foreach (var locphoto in imagepathlist)
                {
                    var filePath = locpath + "/" + locphoto;
                    if (System.IO.File.Exists(filePath))
                    {
                       
                        System.IO.File.Delete(filePath);
                    }
                }
            }

            // An empty stored thumbnail path resolves to the folder itself, which File.Exists
            // reports as absent, so nothing is deleted.
            if (location.video_thumbnail_path != null)
            {
               
                var filePath = locpath + "/" + location.video_thumbnail_path;
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }

            // The image set is always replaced as a whole; a request with no photos or thumbnail
            // clears the stored paths after deleting the old files.
            location.photos_path = locationphotos;
            location.video_thumbnail_path = locationthumb;
          
            // No transaction is used here; this single save writes the field changes and the new
            // paths together.
            _context.Entry(location).State = EntityState.Modified;
            _context.SaveChanges();


            return Ok("LOCATION UPDATED SUCCESSFULLY");

        }


        /// <summary>
        /// Soft-deletes a location of the caller's company and can first move its users to another
        /// location; altLocationId 0 leaves the users assigned to the deleted location.
        /// </summary>
        [HttpDelete("DeleteLocation")]


        public async Task<IActionResult> DeleteLocation(int locationId,int altLocationId)
        {            
            // The lookup does not filter on is_deleted, so deleting an already deleted location
            // succeeds again.
            var record = await _context.Locations.Where(l => l.location_id == locationId && l.company_key == _activeUser.company_key).FirstOrDefaultAsync();
            if (record == null)
            {
                return BadRequest("Location does not exsists");
            }

            if (altLocationId > 0)
            {
                // The alternate only has to exist in the caller's company; its is_deleted flag is
                // not checked.
                if (!_context.Locations.Any(l => l.location_id == altLocationId && l.company_key == _activeUser.company_key))
                {
                    return BadRequest("Location does not exsists");
                }
                // Users are matched by the string form of the id and are not filtered by company
                // or status, so a location id 12 moves every user holding "12".
                var users = _context.Users.Where(u => u.user_location == locationId.ToString()).ToList();
                if (users != null)
                {
                    foreach (var usr in users)
                    {
                        usr.user_location = altLocationId.ToString();
                    }
                    // The reassignment is saved separately, before the soft delete, so the users
                    // stay moved even if the later save fails.
                    _context.SaveChanges();
                }
                else
                {
                    return BadRequest("USER NOT FOUND");
                }
            }

            // The location row is kept with is_deleted set, so the listing and detail endpoints no
            // longer return it.
            record.is_deleted = true;
            _context.Entry(record).State = EntityState.Modified;
            await _context.SaveChangesAsync();

            return Ok();
        }

    }
}
