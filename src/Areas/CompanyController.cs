/*
 * Serves and updates the signed-in user's own company record, which is found by the ActiveUser's
 * company_key rather than by any id in the request. GetCompaniesDetails reads the image files
 * listed in the comma-separated photos_path and video_thumbnail_path columns from the
 * CompanyDataDir folder. It returns them as base64 strings with a MIME prefix, together with all
 * timezones. UpdateCompany goes the other way: it decodes base64 uploads, writes them under a
 * per-company subfolder with GUID names and stores their relative paths in those same columns. It
 * saves, and only after the save deletes the files that the old paths named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using WebApi.DataAccess.Data;
using Microsoft.EntityFrameworkCore;
using WebApi.Models.DataModels;
using Microsoft.Extensions.Configuration;
using System.IO;
using WebApi.Models.ViewModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class CompanyController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        private ActiveUser _activeUser;
        public CompanyController(ApplicationDbContext context, ActiveUser activeUser)
        {
            _context = context;
            _activeUser = activeUser;
        }

        [HttpGet("GetCompaniesDetails")]
        public async Task<IActionResult> GetCompaniesDetails()
        {
            var company = await _context.Companies.Where(c => c.company_id == _activeUser.company_key).FirstOrDefaultAsync();
            if (company == null)
            {
                return NotFound();
            }
            var timezones = _context.Timezones.OrderBy(t => t.timezone_name).ToList();
            // The base folder is read from appsettings.json in the working directory on each call,
            // not from injected configuration.
            var pathSetting = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("FilesDir");
            var pathSet = pathSetting["CompanyDataDir"];
            var imageadd = new List<string>();
            string thumbnail = "";

            // A null column is set to empty so the serialized company shows "" instead of null;
            // nothing is saved here, so the database row keeps its null.
            if (company.photos_path == null) company.photos_path = string.Empty;
            else if (company.photos_path != "")
            {
                // Entries are relative paths such as "7/photo_<guid>.png" written by
                // UpdateCompany, so each is joined to the base folder.
                var images = company.photos_path.Split(",");
                foreach (var item in images)
                {
                    var filePath = pathSet + "/" + item;
                    // Missing files are skipped, so imageadd can hold fewer entries than
                    // photos_path lists.
                    if (System.IO.File.Exists(filePath))
                    {
                        var fileBytes = System.IO.File.ReadAllBytes(filePath);
                        var file = Convert.ToBase64String(fileBytes);
                        var extensions = item.Split(".").LastOrDefault();
                        // Only a lowercase "png" extension gets image/png; any other, e.g. "PNG"
                        // or "jpeg", is labelled image/jpg.
                        file = (extensions != null && extensions == "png" ? "image/png" : "image/jpg") + ";base64," + file;

                        imageadd.Add(file);
                    }
                }
            }

            if (company.video_thumbnail_path == null) company.video_thumbnail_path = string.Empty;
            else if (company.video_thumbnail_path != "")
            {
                var filePath = pathSet + "/" + company.video_thumbnail_path;
                var fileBytes = System.IO.File.ReadAllBytes(filePath);
                var file = Convert.ToBase64String(fileBytes);
                var extensions = company.video_thumbnail_path.Split(".").LastOrDefault();
                file = (extensions != null && extensions == "png" ? "image/png" : "image/jpg") + ";base64," + file;

                thumbnail = file;
            }

            // thumbnail stays "" when the company has no thumbnail path.
            return Ok(new { company, timezones, imageadd, thumbnail });
        }
        
        [HttpPut("UpdateCompany")]
        public async Task<IActionResult> UpdateCompany([FromBody] CompanyDTO model)
        {
            var company = await _context.Companies.Where(c => c.company_id == _activeUser.company_key).FirstOrDefaultAsync();

            if (company == null)
            {
                return NotFound();
            }
            else
            {
                // Each field is copied as sent, so a field missing from the body overwrites the
                // stored value with null.
                company.company_name = model.company_name;
                company.date_time_format = model.date_time_format;
                company.company_phone = model.company_phone;
                company.timezone_id = model.timezone_id;
                company.company_address = model.company_address;
                company.mailing_address = model.mailing_address;
                company.designations = model.designations;
                company.milestones = model.milestones;
                company.video_link = model.video_link;

                var pathSetting = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("FilesDir");
                var pathSet = pathSetting["CompanyDataDir"];
                // For company 7 files go to "<CompanyDataDir>/7/", while the paths stored in the
                // database leave out the base, e.g. "7/photo_<guid>.jpg".
                var pathToSave = pathSet + "/" + company.company_id.ToString() + "/";
                var comId = company.company_id;
                Directory.CreateDirectory(pathToSave);

                // The old paths are captured before the columns are overwritten so their files can
                // be deleted after the save.
                var oldImages = company.photos_path == null ? "" : company.photos_path;
                var oldImagesList = oldImages.Split(",");
                var oldthumbnailPath = pathSet + "/" + company.video_thumbnail_path;

                var newImage = "";
                var newThumbnail = "";

                if (model.photos != null)
                {
                    foreach (var item in model.photos)
                    {
                        // Invalid base64 makes FromBase64String throw a FormatException before any
                        // file for that item is written.
                        var byteEncoded = Convert.FromBase64String(item.content);
                        using (MemoryStream ms = new MemoryStream(byteEncoded))
                        {
                            var fileExt = item.ext == "image/png"? "png":"jpg";
                            // A fresh GUID in each name keeps an upload from overwriting an
                            // existing file.
                            var fileName = "photo_" + Guid.NewGuid().ToString() + "." + fileExt;
                            var newPath = pathToSave + fileName;
                            var dbPath = comId.ToString() + "/" + fileName;

                            // Loading through System.Drawing means bytes that do not decode as an
                            // image throw here, so they are never written to disk.
                            System.Drawing.Image img = System.Drawing.Image.FromStream(ms, true);

                            img.Save(newPath);
                            // Builds the comma-separated list; two uploads give
                            // "7/photo_a.png,7/photo_b.jpg".
                            newImage += newImage == "" ? dbPath : "," + dbPath;
                        }
                    }

                }

                if (model.video_thumbnail_path != null)
                {
                    var byteEncoded = Convert.FromBase64String(model.video_thumbnail_path.content);
                    using (MemoryStream ms = new MemoryStream(byteEncoded))
                    {
                        var fileExt = model.video_thumbnail_path.ext == "image/png" ? "png" : "jpg";
                        var fileName = "video_thumb_" + Guid.NewGuid().ToString() + "." + fileExt;
                        var newPath = pathToSave + fileName;
                        var dbPath = comId.ToString() + "/" + fileName;

                        System.Drawing.Image img = System.Drawing.Image.FromStream(ms, true);

                        img.Save(newPath);
                        newThumbnail = dbPath;
                    }
                }

                // Both columns are replaced, not appended to, with the paths of this request's
                // uploads.
                company.photos_path = newImage;
                company.video_thumbnail_path = newThumbnail;
                // Marking the whole entity Modified makes SaveChanges write every column.
                _context.Entry(company).State = EntityState.Modified;
                _context.SaveChanges();

                // Deletion runs only after SaveChanges returns, so the old files stay in place if
                // the save throws.
                foreach (var item in oldImagesList)
                {
                    var filePath = pathSet + "/" + item;
                    if (System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);
                }

                if(System.IO.File.Exists(oldthumbnailPath)) System.IO.File.Delete(oldthumbnailPath);

                return Ok();
            }
        }
    }
}
