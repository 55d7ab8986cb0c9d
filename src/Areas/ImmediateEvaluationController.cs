using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.Logging;
using WebApi.Helpers;
using WebApi.Models.ViewModels;
using WebApi.Models.DataModels.UserModels;
using Coravel.Mailer.Mail.Interfaces;
using Dapper;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;

namespace WebApi.Areas
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class ImmediateEvaluationController : ControllerBase
    {
        private readonly IMapper _mapper;
        private readonly ApplicationDbContext _context;
        private ActiveUser _activeUser;
        private IImmediateEvaluationRepository _evaluationRepository;
        public ImmediateEvaluationController(ApplicationDbContext context, IMapper mapper, ActiveUser activeUser, IImmediateEvaluationRepository evaluationRepository)
        {
            _context = context;
            _mapper = mapper;
            _activeUser = activeUser;
            _evaluationRepository = evaluationRepository;

        }
    }
}
