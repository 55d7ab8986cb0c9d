/*
 * Serves lookup data and exports for the signed-in user under api/v1/Miscellaneous: locations,
 * departments at a location, a filtered user list, saved quick filters, notification counts and an
 * Excel download. Most actions read the caller's identity or company from the injected ActiveUser.
 * They then query either EF Core through ApplicationDbContext or stored procedures through
 * ISP_Call with Dapper parameters. The export action turns posted JSON into dynamic dictionaries
 * and passes them to the static Write method, which builds an XLSX workbook with NPOI and returns
 * its bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using System.Data;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.Util;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using Nancy.Json;
using WebApi.Services;

namespace WebApi.Areas
{
	[Route("api/v1/[controller]")]
	[ApiController]
	[Authorize]
	public class MiscellaneousController : ControllerBase
	{
		private readonly ApplicationDbContext _context;
		private ActiveUser _activeUser;
		private ISP_Call _sp_Call;

		/// <summary>
		/// All three services come from dependency injection; ActiveUser supplies the caller's user
		/// id and company key for every tenant-scoped query below.
		/// </summary>
		public MiscellaneousController(ApplicationDbContext context, ActiveUser activeUser, ISP_Call sp_Call)
		{
			_context = context;
			_activeUser = activeUser;
			_sp_Call = sp_Call;
		}

		[HttpGet("Locations")]
		public async Task<IActionResult> GetLocation(int rolePermissionId = 0, int tenantId = 0)
		{
			// The user's own record is loaded so the join filters below can match on its user_id.
			var UserRecord = _context.Users.Find(_activeUser.UserId);

			// A rolePermissionId of 0 leaves the access level null; otherwise it is read from the
			// role permission row, restricted to the caller's company.
			string accessLevel = rolePermissionId == 0 ? null :
				_context.Role_Permissions.Where(x => x.id == rolePermissionId && x.tenant_id == _activeUser.company_key)
				.FirstOrDefault().access_level;
			List<Location> locations = new List<Location>();
			// A null access level and any level other than "all" both return only the location
			// assigned to the user, joined by comparing location_id as text with user_location.
			// The level "all", matched case-insensitively, returns every location of the company.
			if (accessLevel == null)
			{
				locations = _context.Locations.Join(_context.Users, loc => loc.location_id.ToString(), us => us.user_location,
					(loc, us) => new { loc, us }).Where(s => s.us.user_id == UserRecord.user_id).Select(s => s.loc)
					.OrderBy(l => l.location_name).ToList();
			}
			else if (accessLevel.ToLower() == "all")
			{
				locations = _context.Locations.Where(l => l.company_key == _activeUser.company_key).OrderBy(l => l.location_name).ToList();
			}
			else
			{
				locations = _context.Locations.Join(_context.Users, loc => loc.location_id.ToString(), us => us.user_location,
					(loc, us) => new { loc, us }).Where(s => s.us.user_id == UserRecord.user_id).Select(s => s.loc)
					.OrderBy(l => l.location_name).ToList();
			}
			return Ok(locations);
		}


		[HttpGet("Location/{id}/Departments")]
		public async Task<IActionResult> GetByLocation([FromRoute] int id,
			int rolePermissionId = 0, int tenantId = 0)
		{
			var UserRecord = _context.Users.Find(_activeUser.UserId);
			// Department ids are collected from the company's users at this location, skipping
			// users whose user_cd is "SA". Duplicates are removed before each value is converted
			// to an int.
			var deptFromUsers = _context.Users.Where(x => x.user_location == id.ToString() && x.company_key == _activeUser.company_key && x.user_cd != "SA")
				.Select(x => x.user_department)
				.Distinct().ToList().Select(x => new { id = Convert.ToInt32(x), name = "" });

			// The inner join attaches department names, so ids with no matching department drop
			// out, and the result is sorted by name.
			deptFromUsers = deptFromUsers.Join(_context.Departments,
				user => user.id, dept => dept.department_id,
				(user, dept) => new { id = user.id, name = dept.department_name })
				.OrderBy(x => x.name).ToList();
			return Ok(deptFromUsers);
		}

		[HttpGet("Users")]
		public async Task<IActionResult> GetUser(string departmentIds = null,
			string userIds = null,
			string searchQuery = null,
			int rolePermissionId = 0, int tenantId = 0)
		{
			// The permission id comes from the caller's tenant-scoped role permission; with
			// rolePermissionId 0 it stays 0 and an empty array is returned at once.
			int permission = rolePermissionId == 0 ? 0 : _context.Role_Permissions.Where(x => x.id == rolePermissionId && x.tenant_id == _activeUser.company_key)
				.FirstOrDefault().permission_id;
			if (permission == 0) return Ok(Array.Empty<object>());
			DynamicParameters parameters = new DynamicParameters();
			parameters.Add("ActiveUserId", _activeUser.UserId);
			// Location and status filters are always passed as null, and the page size is fixed at
			// 5 rows.
			parameters.Add("locationIds", null);
			parameters.Add("departmentIds", departmentIds);
			parameters.Add("userStatus", null);
			parameters.Add("userIds", userIds);
			parameters.Add("permissionId", permission);
			parameters.Add("searchQuery", searchQuery);
			parameters.Add("pageSize", 5);
			var users = _sp_Call.ReturnList<UsersFilterDTO>(SPName.GetFilterUsers, parameters);
			return Ok(users);
		}




		[HttpGet("QuickFilters")]
		public async Task<IActionResult> QuickFilters(string feature)
		{
			// Only filters saved by the current user for the requested feature name are returned.
			var response = _context.Quick_Filters.Where(s => s.user_id == _activeUser.UserId && s.feature == feature)
				.Select(s => new { id = s.id, name = s.name, children = s.children }).ToList();
			return Ok(response);
		}

		[HttpGet("GetRequestNotification")]
		public async Task<IActionResult> GetRequestNotiFications()
		{
			try
			{
				var parameters = new DynamicParameters();
				parameters.Add("activeUserId", _activeUser.UserId);
				// Only the first row of the counts procedure is used.
				var NotificationSummary = _sp_Call.ReturnList<GetAllNotificationsCount>(SPName.GetNotificationsCount, parameters).FirstOrDefault();
				var BirthDayNotificationList = _sp_Call.ReturnList<UsersBirthdayList>(SPName.Get_BirthDayNotification, null);
				var BirthDayNotification = new BirthDayNotificationModel();
				// When the birthday procedure yields no list, the empty default model is kept.
				if (BirthDayNotificationList != null)
				{
					BirthDayNotification = new BirthDayNotificationModel
					{
						total_counts = BirthDayNotificationList.Count(),
						users = BirthDayNotificationList.ToList()
					};
				}
				try
				{
					#region  For Calendar Event
					List<CalendarEvent_DTO> calendar = new List<CalendarEvent_DTO>();
					#endregion

					// upcomingBirthDay is serialized into a JSON string inside the JSON response,
					// so a client must parse it a second time; holidayList is fixed at 0 and
					// calendarEvents is an empty list.
					var responseResult = new
					{
						edit_time_count = NotificationSummary.edit_time_count,
						flex_time_count = NotificationSummary.flex_time_count,
						over_time_count = NotificationSummary.over_time_count,
						time_off_count = NotificationSummary.time_off_count,
						evaluations_count = NotificationSummary.evaluations_count,
						late_time_count = NotificationSummary.late_time_count,
						other_count = NotificationSummary.other_count,
						calendarEvents = calendar,
						holidayList = 0,
						upcomingBirthDay = JsonConvert.SerializeObject(BirthDayNotification)
					};
					return Ok(responseResult);
				}
				catch (Exception e)
				{
				}
				// Reached only when building the response throws; the exception is discarded.
				return StatusCode(500, "NOTIFICATIONS COULD NOT BE LOADED");
			}
			catch (Exception e)
			{
				
				return StatusCode(500, "NOTIFICATIONS COULD NOT BE LOADED");
			}
		}

		[HttpPost("ExportDatatoExcel")]
		public async Task<IActionResult> ExportDatatoExcel([FromBody] JObject data)
		{
			try
			{
				// The file name joins a fixed prefix with the current local time.
				string fileName = "ReportExport" + "_" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
				var js = new JavaScriptSerializer();
				// The serializer turns the posted JSON into nested dynamic dictionaries and
				// arrays, which Write indexes by the keys "headers" and "data".
				var list = js.Deserialize<dynamic>(data.ToString());
				byte[] Content = Write(list, true, "AttendenceSummary");
				return File(Content, "application/excel", fileName + ".xlsx");
			}
			catch (Exception ex) { }
			// Any failure while deserializing or building the workbook ends here as a 400 with no
			// body.
			return BadRequest();
		}

		public static byte[] Write(dynamic list, bool xlsxExtension, string sheetName = "ExportData")
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}


			dynamic headers = null;
			dynamic headers2 = null;
			// With two header rows, entry 0 becomes a grouping row on sheet row 0, and entry 1
			// becomes the column row beneath it.
			if (list["headers"].Count > 1)
			{
				headers = list["headers"][1];
				headers2 = list["headers"][0];
			}
			else
			{
				headers = list["headers"][0];
			}
			dynamic data = list["data"];
			XSSFWorkbook workbook = new XSSFWorkbook();
			// Records are split across sheets of 15000 rows. The loop is inclusive, so 100 records
			// give one sheet, while 30000 give sheets _0, _1 and _2, the last holding only
			// headers.
			int maxLimit = 15000;
			int totalrecords = Convert.ToInt32(data.Count);
			int availablerecords = totalrecords / maxLimit;
			for (int c = 0; c <= availablerecords; c++)
			{
				NPOI.SS.UserModel.ISheet sheet1 = workbook.CreateSheet(sheetName + "_" + c);
				IRow headerRow = sheet1.CreateRow(0);
				int rowIndex = 0;
				int cellPosition = 0;
				if (headers2 != null)
				{
					// The group row occupies row 0, so the column headers start on row 1.
					rowIndex = 1;
					foreach (var h in headers2)
					{
						ICellStyle style = workbook.CreateCellStyle();
						IFont headerFont = workbook.CreateFont();
						headerFont.Boldweight = (short)FontBoldWeight.Bold;
						style.SetFont(headerFont);
						NPOI.SS.UserModel.ICell headerCell = headerRow.CreateCell(cellPosition);
						int colspan = Convert.ToInt32(h.colspan);
						if (colspan > 1)
						{
							// A header with colspan 3 at position 2 merges cells 2 to 4 of row 0
							// and is centered.
							CellRangeAddress cra = new CellRangeAddress(0, 0, cellPosition, cellPosition + colspan - 1);
							sheet1.AddMergedRegion(cra);
							style.Alignment = HorizontalAlignment.Center;
						}
						headerCell.CellStyle = style;
						sheet1.AutoSizeColumn(cellPosition);
						// The position advances by the full colspan, so the next header starts
						// after the merged range.
						cellPosition = cellPosition + colspan;
						headerCell.SetCellValue(h.title);

					}
				}
				cellPosition = 0;
				// Each column header's key and colspan are recorded so data cells can be laid out
				// with the same widths.
				List<Tuple<string, int>> colspans = new List<Tuple<string, int>>();
				headerRow = sheet1.CreateRow(rowIndex);
				if (headers != null)
				{
					foreach (var h in headers)
					{
						ICellStyle style = workbook.CreateCellStyle();
						IFont headerFont = workbook.CreateFont();
						headerFont.Boldweight = (short)FontBoldWeight.Bold;
						style.SetFont(headerFont);
						NPOI.SS.UserModel.ICell headerCell = headerRow.CreateCell(cellPosition);
						int colspan = Convert.ToInt32(h.colspan);
						if (colspan > 1)
						{
							CellRangeAddress cra = new CellRangeAddress(rowIndex, rowIndex, cellPosition, cellPosition + colspan - 1);
							sheet1.AddMergedRegion(cra);
							style.Alignment = HorizontalAlignment.Center;
						}
						headerCell.CellStyle = style;
						colspans.Add(new Tuple<string, int>(h.key, colspan));
						sheet1.AutoSizeColumn(cellPosition);
						cellPosition = cellPosition + colspan;
						headerCell.SetCellValue(h.title);
					}
					rowIndex++;
				}
				int iteratecolumns = 0;
				// For 20000 records, sheet 1 covers indexes 15000 to min(20000, 30000) - 1 =
				// 19999.
				int lastrecord = Math.Min(totalrecords, (c + 1) * maxLimit) - 1;
				for (int r = c * maxLimit; r <= lastrecord; r++)
				{
					cellPosition = 0;
					headerRow = sheet1.CreateRow(rowIndex);
					// Cells follow the order of entries in each data object, not the order of the
					// headers.
					foreach (var d in data[r])
					{
						iteratecolumns = cellPosition;
						int colspan = 1;
						if (colspans.Count > 0)
						{
							// Each entry's span is looked up by matching its key to a header key.
							colspan = colspans.Where(x => x.Item1 == d.Key).Select(x => x.Item2).FirstOrDefault();
						}
						if (colspan > 1)
						{
							CellRangeAddress cra = new CellRangeAddress(rowIndex, rowIndex, cellPosition, cellPosition + colspan - 1);
							sheet1.AddMergedRegion(cra);
						}
						NPOI.SS.UserModel.ICell dataCell = headerRow.CreateCell(cellPosition);
						dataCell.SetCellValue(Convert.ToString(d.Value));
						// Columns are auto-sized once per sheet, on its last data row, after all
						// values are in place.
						if (r == lastrecord) sheet1.AutoSizeColumn(iteratecolumns);
						cellPosition = cellPosition + colspan;
					}
					rowIndex++;
				}

			}
			// The finished workbook is written to memory, and its bytes become the response body.
			MemoryStream ms = new MemoryStream();
			workbook.Write(ms);
			return ms.ToArray();
		}
	}
}
