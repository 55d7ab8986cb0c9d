/*
 * Exposes authenticated HTTP endpoints for managing approval workflows. Each workflow is a header
 * row plus ordered steps, and the steps point either at roles or at users depending on the
 * header's type. Reads page through non-archived workflows or return one workflow with its steps.
 * Writes save the header first so its generated id can key the step rows. Archive and delete both
 * soft-flag the workflow after moving the users that reference it, through any of five per-user
 * workflow fields, to a replacement flow that IsCompanyFlow confirms belongs to the active
 * company.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.ViewModels.ApprovalWorkFlow;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WebApi.Areas
{
    
    /// <summary>
    /// Every action needs an authenticated caller, and the controller name fills the route token,
    /// giving api/v1/ApprovalFlow. ApiController binds complex parameters from the body and rejects
    /// invalid models with 400 before an action runs.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class ApprovalFlowController: ControllerBase
    {
        
        private readonly ApplicationDbContext _context;
        private readonly ISP_Call _spCall;
        /// <summary>
        /// Supplies company_key, which scopes the user queries and the alternate-flow checks to the
        /// caller's company.
        /// </summary>
        private readonly ActiveUser _activeUser;
        public ApprovalFlowController(ApplicationDbContext context, ISP_Call spCall, ActiveUser activeUser)
        {
            _context = context;
            _spCall = spCall;
            _activeUser = activeUser;

        }
        /// <summary>
        /// Sorts by name before Skip/Take so that paging is deterministic across requests.
        /// </summary>
        [HttpGet]
        public IActionResult GetApprovalFlow(int pageSize = 10, int pageNo = 1, string queryString=null)
        {
            // Number of rows skipped before the requested page. For example, pageSize 10 and
            // pageNo 3 skip 20 rows and return rows 21 to 30 in name order.
            int excludeRecords = (pageSize * (pageNo - 1));
            // Archived flows are excluded here, and only header columns are projected, so steps
            // never appear in the list.
            var approval_flows = _context.Approval_Workflows.Where(s => !s.is_archived).Select(s => new {id = s.id,
                    name = s.name , created_by = s.created_by,created_by_name = s.created_by_name,created_date = s.created_date, 
                    modified_by   = s.modified_by, modified_by_name = s.modified_by_name, modified_date = s.modified_date});
            if(queryString != null)
            {
                // The name filter is applied before paging, so page numbers count only matching
                // flows.
                approval_flows = approval_flows.Where(s=>s.name.Contains(queryString)).OrderBy(ss => ss.name).Skip(excludeRecords).Take(pageSize);
            }else
            {
                approval_flows = approval_flows.OrderBy(ss => ss.name).Skip(excludeRecords).Take(pageSize);
            }
            // Lookup lists for building steps. Users are limited to the active company and to
            // status 1.
            var all_roles = _context.Roles.Select(s => new { id = s.id, name = s.name });
            var all_users = _context.Users.Where(u => u.status == 1 && u.company_key == _activeUser.company_key).Select(s => new { id = s.user_id, name = s.user_name});
            // The role and user lists go out only with the first page. On later pages both are set
            // to null and come back as null in the JSON.
            if (pageNo == 1)
            {
                all_users.ToList();
                all_roles = all_roles.OrderBy(r => r.name);

            }
            else
            {
                all_roles = null;
                all_users = null;
            }

            // Only this call runs the flow query. The users and roles queries are serialized from
            // the anonymous object when the result is written.
            var result = approval_flows.ToList();
            return new JsonResult(new { flows = result , users = all_users, roles = all_roles });
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<ApprovalFlowDTO>> GetApprovalFlowSetps(int id)
        {
            try
            {
                // Reads only the type column to choose which step table to query. If no flow has
                // this id, flowType is null.
                var flowType = _context.Approval_Workflows.Where(a => a.id == id).Select(s => s.type).FirstOrDefault();
                List<ApprovalFlowStepDTO> ApprovalSteps = new List<ApprovalFlowStepDTO>();
                // An exact match on "Role" reads role steps. Any other value, null included, reads
                // the user-step table, and each DTO then carries user_id in place of role_id.
                if (flowType == "Role")
                {
                    ApprovalSteps = _context.Approval_Workflow_Steps.Where(s => s.approval_workflow_id == id).Select(ws => new ApprovalFlowStepDTO { id = ws.id, approval_workflow_id = ws.approval_workflow_id, role_id = ws.role_id, sort_id = ws.sort_id }).ToList();
                }
                else
                {
                    ApprovalSteps = _context.Approval_Workflow_User_Steps.Where(s => s.approval_workflow_id == id).Select(ws => new ApprovalFlowStepDTO { id = ws.id, approval_workflow_id = ws.approval_workflow_id, user_id = ws.user_id, sort_id = ws.sort_id }).ToList();
                }

                // The step list is loaded before this query and attached to the projected DTO. An
                // unknown id gives a null DTO, which is returned as JSON null.
                var approval_flow = await _context.Approval_Workflows.Where(s => s.id == id).Select(s => new ApprovalFlowDTO { id = s.id, name = s.name, type = s.type, is_self = s.is_self,template_type = s.template_type, flow_type = s.flow_type,  created_by = s.created_by_name, modified_by = s.modified_by_name ,steps = ApprovalSteps}).FirstOrDefaultAsync();
                return new JsonResult(approval_flow);
            }
            catch (Exception)
            {
                // Any exception in the lookup still produces a 200 response whose body is an empty
                // string.
                return Ok("");
            }
        }


        [HttpPost]
        
        public ActionResult PostApprovalFlow([FromBody] ApprovalFlowDTO model)
        {
            var approvalFlow = new Approval_Workflow();
            approvalFlow.name = model.name;
            approvalFlow.type = model.type;
            approvalFlow.flow_type = model.flow_type;
            approvalFlow.is_self = model.is_self;
            approvalFlow.template_type = model.template_type;
            _context.Approval_Workflows.Add(approvalFlow);
            // This save must happen before the steps are built, because it assigns
            // approvalFlow.id, which every step row references.
            _context.SaveChanges();
            // The model's type decides the step table, using the same "Role" rule that
            // GetApprovalFlowSetps applies when reading.
            if(model.type == "Role")
            {
                
                // model.steps is used without a null check, so the body must include a steps list,
                // even an empty one. sort_id is stored exactly as sent.
                model.steps.ForEach(e =>
                {
                    var step = new Approval_Workflow_Step();
                    step.approval_workflow_id = approvalFlow.id;
                    step.role_id = e.role_id;
                    step.sort_id = e.sort_id;
                    _context.Approval_Workflow_Steps.Add(step);
                });
            }else
            {
                model.steps.ForEach(e =>
                {
                    var step = new Approval_Workflow_User_Steps();
                    step.approval_workflow_id = approvalFlow.id;
                    step.user_id = e.user_id;
                    step.sort_id = e.sort_id;
                    _context.Approval_Workflow_User_Steps.Add(step);
                });
            }
            // Second save, which persists all the queued step rows in one call.
            _context.SaveChanges();
            model.id = approvalFlow.id;
            // Steps are cleared from the echoed model, so the response carries only the header
            // fields and the new id.
            model.steps = null;
            model.created_by = approvalFlow.created_by_name;
            model.modified_by = approvalFlow.modified_by_name;
            return new JsonResult(model);
        }


        [HttpPut]
        public IActionResult PutApprovalFlow([FromBody] ApprovalFlowDTO model)
        {
            // Find looks the flow up by primary key. An unknown id ends the request with 404
            // before any change is made.
            var approvalFlow = _context.Approval_Workflows.Find(model.id);
            if(approvalFlow == null)
            {
                return NotFound();
            }
            approvalFlow.name = model.name;
            approvalFlow.type = model.type;
            approvalFlow.flow_type = model.flow_type;
            approvalFlow.is_self = model.is_self;
            approvalFlow.template_type = model.template_type;

            // Marking the entity Modified causes every mapped column to be written on save, not
            // just the ones assigned above.
            _context.Entry(approvalFlow).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            _context.SaveChanges();
            // Steps are replaced in full rather than merged. The existing rows in the table chosen
            // by the new type are removed and saved, then the posted steps are inserted.
            if (model.type == "Role")
            {
                var steps = _context.Approval_Workflow_Steps.Where(s => s.approval_workflow_id == model.id);
                foreach( var step in steps)
                {
                    _context.Approval_Workflow_Steps.Remove(step);
                }

                // Saving the removals first commits the old steps for this flow as deleted before
                // any new row is queued.
                _context.SaveChanges();

                model.steps.ForEach(e =>
                {
                    var step = new Approval_Workflow_Step();
                    step.approval_workflow_id = approvalFlow.id;
                    step.role_id = e.role_id;
                    step.sort_id = e.sort_id;
                    _context.Approval_Workflow_Steps.Add(step);
                });
            }
            else
            {
                var steps = _context.Approval_Workflow_User_Steps.Where(s => s.approval_workflow_id == model.id);
                foreach (var step in steps)
                {
                    _context.Approval_Workflow_User_Steps.Remove(step);
                }

                _context.SaveChanges();
                // As in the create path, model.steps has to be non-null, and each entry's user_id
                // and sort_id are copied as given.
                model.steps.ForEach(e =>
                {
                    var step = new Approval_Workflow_User_Steps();
                    step.approval_workflow_id = approvalFlow.id;
                    step.user_id = e.user_id;
                    step.sort_id = e.sort_id;
                    _context.Approval_Workflow_User_Steps.Add(step);
                });
            }
            _context.SaveChanges();
            // The audit fields are read from the tracked entity after saving and copied into the
            // echoed model.
            model.created_by = approvalFlow.created_by_name;
            model.modified_by = approvalFlow.modified_by_name;
            model.created_date = approvalFlow.created_date;
            model.modified_date = approvalFlow.modified_date;
            return Ok(model);
        }

        [HttpDelete]
        public IActionResult DeleteApprovalFlowTemplateAndUpdateForExistingUsers(int templateId, int alternateId)
        {
            // Rows already flagged is_deleted are skipped, so a second call with the same
            // templateId returns 404.
            var approvalFlow = _context.Approval_Workflows.Where(x=> x.id == templateId && x.is_deleted==false).FirstOrDefault();
            // A 404 is also returned when alternateId is not a flow of the active company, and in
            // that case nothing has been modified yet.
            if(approvalFlow == null || !IsCompanyFlow(alternateId))
            {
                return NotFound();
            }

            // A soft delete: the row stays in the table with is_deleted set.
            approvalFlow.is_deleted = true;
            _context.Entry(approvalFlow).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            _context.SaveChanges();

            // Each of the five workflow references on a user is redirected in its own pass, with
            // its own save. A user whose edit-time and overtime fields both hold 7, with
            // templateId 7 and alternateId 9, ends up with 9 in both.
            var allEditTimeRequestPolicy = _context.Users.Where(x => x.edit_time_request_workflow_id == templateId).ToList();
            foreach (var policy in allEditTimeRequestPolicy)
            {
                policy.edit_time_request_workflow_id = alternateId;
                _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }
            _context.SaveChanges();
            var allEvaluationPolicy = _context.Users.Where(x => x.evaluation_workflow_id == templateId).ToList();

            foreach (var policy in allEvaluationPolicy)
            {
                policy.evaluation_workflow_id = alternateId;
                _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }
            _context.SaveChanges();

            var allFlexTimeRequestPolicy =  _context.Users.Where(x => x.flex_time_request_workflow_id == templateId).ToList();

            foreach(var policy in allFlexTimeRequestPolicy)
            {
                policy.flex_time_request_workflow_id = alternateId;
                _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }
            _context.SaveChanges();
            var allOVertimerequestpolicy =  _context.Users.Where(x => x.over_time_request_workflow_id == templateId).ToList();


            foreach(var policy in allOVertimerequestpolicy)
            {
                policy.over_time_request_workflow_id = alternateId;
                _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }
            _context.SaveChanges();
            

            var allTimeoffRequestPolicy = _context.Users.Where(x => x.time_off_request_workflow_id == templateId).ToList();

            foreach(var policy in allTimeoffRequestPolicy)
            {
                policy.time_off_request_workflow_id = alternateId;
                _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }
            _context.SaveChanges();

            return Ok();
        }

        [HttpPost("GetAssignedUsers")]

        public async Task<IActionResult> GetAssignedUsers([FromBody] AWF_RequiredDataSetAssignedUsers request)
        {
            try
            {
                // Finds users of the active company that reference the flow in any of the five
                // workflow fields. Only name, status and id are projected.
                var usersWithThisApprovalFlow = _context.Users.Where(u => u.company_key == _activeUser.company_key && (u.edit_time_request_workflow_id == request.approval_flow_id || u.flex_time_request_workflow_id == request.approval_flow_id || u.over_time_request_workflow_id == request.approval_flow_id || u.time_off_request_workflow_id == request.approval_flow_id || u.evaluation_workflow_id == request.approval_flow_id)).Select(u => new { user_name = u.user_name, user_status = u.status, user_id = u.user_id }).ToList();
                if (usersWithThisApprovalFlow == null)
                {
                    return BadRequest();
                }
                else
                {
                    return Ok(usersWithThisApprovalFlow);
                }

            }
            catch (Exception d)
            {
                // Any failure is returned as a 400 response that carries the exception object.
                return BadRequest(d);
            }




        }

        [HttpPost]
        [Route("ArchiveApprovalFlow")]
        public async Task<IActionResult> Archive(AWF_RequiredDataSetArchive request)
        {
            //get all users with this approval flow and update to new approval flow
            var usersWithThisApprovalFlow = _context.Users.Where(u => u.company_key == _activeUser.company_key && (u.edit_time_request_workflow_id == request.approval_flow_id || u.flex_time_request_workflow_id == request.approval_flow_id || u.over_time_request_workflow_id == request.approval_flow_id || u.time_off_request_workflow_id == request.approval_flow_id || u.evaluation_workflow_id == request.approval_flow_id)).ToList();
            // Alternates are chosen per user from request.alt_ids, matched on user_id. A user
            // without an entry keeps the old flow reference, and if several entries match, the
            // first one is used.
            foreach (var user in usersWithThisApprovalFlow)
            {
                var altApprovalFlow = request.alt_ids.Where(u => u.user_id == user.user_id).FirstOrDefault();

                if (altApprovalFlow != null)
                {

                    // Each alternate is checked against the active company. The first one that
                    // fails ends the request with 400, before the save below runs.
                    if (!IsCompanyFlow(altApprovalFlow.alt_approval_flow_id))
                    {
                        return BadRequest("SUCH ALTERNATE FLOW DOES NOT EXIST");
                    }
                    // Only the fields that point at the flow being archived are changed. A user
                    // with time-off set to 5 and evaluation set to 8, archiving 5 with alternate
                    // 6, ends up with time-off 6 and evaluation still 8.
                    if (user.edit_time_request_workflow_id == request.approval_flow_id)
                    {
                        user.edit_time_request_workflow_id = altApprovalFlow.alt_approval_flow_id;

                    }
                    if (user.flex_time_request_workflow_id == request.approval_flow_id)
                    {
                        user.flex_time_request_workflow_id = altApprovalFlow.alt_approval_flow_id;
                   }
                    if (user.time_off_request_workflow_id == request.approval_flow_id)
                    {
                        user.time_off_request_workflow_id = altApprovalFlow.alt_approval_flow_id;

                    }
                    if (user.over_time_request_workflow_id == request.approval_flow_id)
                    {
                        user.over_time_request_workflow_id = altApprovalFlow.alt_approval_flow_id;

                    }
                    if (user.evaluation_workflow_id == request.approval_flow_id)
                    {
                        user.evaluation_workflow_id = altApprovalFlow.alt_approval_flow_id;
                    }
                    _context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                }

            }
            // The user reassignments are saved before the flow itself is looked up, so they are
            // committed even when the lookup below finds nothing.
            _context.SaveChanges();
            //archive approval flow
            var flow = _context.Approval_Workflows.Where(a => a.id == request.approval_flow_id).FirstOrDefault();
            if (flow == null)
            {
                return BadRequest("SUCH FLOW DOES NOT EXSISTS OR IS EITHER DELETED FROM THE DATABASE");
            }
            // An archived flow drops out of the GetApprovalFlow listing but can still be fetched
            // by id.
            flow.is_archived = true;
            _context.Entry(flow).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            _context.SaveChanges();
            return Ok("Approval Flow is Successfully");
        }
        [HttpDelete]
        [Route("DeleteApprovalFlow")]
        public async Task<IActionResult> Delete(AWF_RequiredDataSetDelete request)
        {
            //get all users with this approval flow and update to new approval flow
            var usersWithThisApprovalFlow = _context.Users.Where(u => u.company_key == _activeUser.company_key && (u.edit_time_request_workflow_id == request.approval_flow_id || u.flex_time_request_workflow_id == request.approval_flow_id || u.over_time_request_workflow_id == request.approval_flow_id || u.time_off_request_workflow_id == request.approval_flow_id || u.evaluation_workflow_id == request.approval_flow_id)).ToList();
            // Follows the same per-user reassignment as Archive. Only the final flag differs.
            foreach(var user in usersWithThisApprovalFlow)
            {
                var altApprovalFlow = request.alt_ids.Where(u => u.user_id == user.user_id).FirstOrDefault();
               
                if(altApprovalFlow != null)
                {
                    
                    // An alternate from another company, or one with an unknown id, stops the
                    // request with 400, and the changes tracked so far are not saved.
                    if (!IsCompanyFlow(altApprovalFlow.alt_approval_flow_id))
                    {
                        return BadRequest("SUCH ALTERNATE FLOW DOES NOT EXIST");
                    }
                    if(user.edit_time_request_workflow_id == request.approval_flow_id)
                    {
                        user.edit_time_request_workflow_id = altApprovalFlow.alt_approval_flow_id;
                        
                    }
                    if(user.flex_time_request_workflow_id == request.approval_flow_id)
                    {
                        user.flex_time_request_workflow_id  = altApprovalFlow.alt_approval_flow_id;
                    }
                    if (user.time_off_request_workflow_id == request.approval_flow_id)
                    {
                        user.time_off_request_workflow_id = altApprovalFlow.alt_approval_flow_id;
                        
                    }
                    if (user.over_time_request_workflow_id == request.approval_flow_id)
                    {
                        user.over_time_request_workflow_id = altApprovalFlow.alt_approval_flow_id;
                        
                    }
                    if (user.evaluation_workflow_id == request.approval_flow_id)
                    {
                        user.evaluation_workflow_id = altApprovalFlow.alt_approval_flow_id;
                    }
                    _context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                }
                
            }
            // The reassignments are committed here, before the flow lookup.
            _context.SaveChanges();
            //delete approval flow
            var flow = _context.Approval_Workflows.Where(a => a.id == request.approval_flow_id).FirstOrDefault();
            if(flow == null)
            {
                return BadRequest("SUCH FLOW DOES NOT EXSISTS OR IS EITHER DELETED FROM THE DATABASE");
            }
            // A soft delete: the row is flagged is_deleted, which also makes
            // DeleteApprovalFlowTemplateAndUpdateForExistingUsers return 404 for it later.
            flow.is_deleted = true;
            _context.Entry(flow).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            _context.SaveChanges();
            return Ok("Approval Flow is Deleted Successfully");
        }



        // Whether the flow is one of the active company's, archived or deleted ones included.
        private bool IsCompanyFlow(int id)
        {
            // IgnoreQueryFilters bypasses any global filters on the context, so the match depends
            // only on the id and on tenant_id equalling the caller's company_key.
            return _context.Approval_Workflows.IgnoreQueryFilters().Any(f => f.id == id && f.tenant_id == _activeUser.company_key);
        }
    }
}
