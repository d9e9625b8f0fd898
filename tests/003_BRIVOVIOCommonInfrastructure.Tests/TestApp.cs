using AutoMapper;
using BRIVOVIO.Common.Helpers;
using BRIVOVIO.Common.Model;
using LinqKit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using WebApiClient.Contexts;
using Yitter.IdGenerator;

namespace BRIVOVIO.Common.Infrastructure.Tests
{
    // The test app's own models and controllers, as an app using 003 would write them.

    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public string Dept { get; set; }
    }

    public class PersonDto
    {
        public string DisplayName { get; set; }
    }

    public class PersonProfile : Profile
    {
        public PersonProfile()
        {
            CreateMap<Person, PersonDto>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.Name + " (" + s.Age + ")"));
        }
    }

    public class PersonQuery
    {
        [BinaryExpression(EnumBinaryExpression.Contains)]
        public string Name { get; set; }
        public string Dept { get; set; }
    }

    public class PersonSqlQuery
    {
        [BinaryExpression(EnumBinaryExpression.Contains)]
        public string Name { get; set; }
        public int? Age { get; set; }
        public string Code { get; set; }
        [BinaryExpression(EnumBinaryExpression.GreaterThanOrEqual)]
        public DateTime? BegCreateTime { get; set; }
        [BinaryExpression(EnumBinaryExpression.LessThanAdd)]
        public DateTime? EndCreateTime { get; set; }
        public DateTime? Day { get; set; }
    }

    [ApiController, Route("api/envelope/[action]"), ActionResultFilter]
    public class EnvelopeController : ControllerBase
    {
        [HttpGet] public Person Person() => new Person { Name = "Ann", Age = 30 };
        [HttpGet] public IActionResult Nothing() => new EmptyResult();
        [HttpGet] public IActionResult Text() => Content("plain text");
    }

    [ApiController, Route("api/jobs/[action]")]
    public class JobsController : ControllerBase
    {
        private static readonly List<Person> People = new List<Person>
        {
            new Person { Name = "Ann", Age = 30, Dept = "IT" },
            new Person { Name = "Bob", Age = 41, Dept = "IT" },
            new Person { Name = "Dan", Age = 41, Dept = "IT" },
            new Person { Name = "Anna", Age = 25, Dept = "HR" },
            new Person { Name = "Hannah", Age = 35, Dept = "IT" },
        };

        [HttpGet] public string Fail(bool user) => user ? throw new UserOperationException("名称不能为空") : throw new InvalidOperationException("secret detail");

        [HttpGet, Authorize] public string Secure() => User.FindFirst("uid")?.Value;

        [HttpGet] public PersonDto Map([FromServices] IMapper mapper) => mapper.Map<PersonDto>(People[0]);

        [HttpGet] public long[] Ids(int count) => Enumerable.Range(0, count).Select(_ => YitIdHelper.NextId()).ToArray();

        [HttpPost] public void CacheSet([FromServices] ICaching cache, string key, string value) => cache.Set(key, value);

        [HttpGet] public object CacheGet([FromServices] ICaching cache, string key) => cache.Get(key);

        [HttpPost] public void SessionSet([FromBody] Person person) => HttpContext.Session.Set("person", person);

        [HttpGet] public Person SessionGet() => HttpContext.Session.Get<Person>("person");

        [HttpGet] public string MqConn(string setting) => MQHelper.GetMQConn(setting);

        [HttpGet] public string Authorization() => Request.Headers.Authorization.ToString();

        [HttpGet]
        public async Task<string> Forward([FromServices] IHttpClientFactory factory)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(Request.Scheme + "://" + Request.Host), "api/jobs/authorization"));
            var context = new ApiActionContext(HttpContext.RequestServices, request);
            await new ApiTokenFilter().OnBeginRequestAsync(context);
            var response = await factory.CreateClient().SendAsync(context.RequestMessage);
            return await response.Content.ReadAsStringAsync();
        }

        [HttpGet]
        public string[] Query([FromQuery] PersonQuery query, int? minAge, string notDept, string orderBy)
        {
            var where = PredicateBuilder.New<Person>(true).GetWhereExpression(query).AndIF(minAge.HasValue, p => p.Age >= minAge);
            return People.AsQueryable().Where(where).WhereIf(notDept != null, p => p.Dept != notDept).Order(orderBy).Select(p => p.Name).ToArray();
        }

        [HttpGet] public string WhereSql([FromQuery] PersonSqlQuery query, DatabaseType databaseType) => "1=1".GetWhereSql(query, databaseType);

        [HttpGet]
        public object Convert(string value) => new
        {
            @int = value.ObjToInt(),
            intOr = value.ObjToInt(-1),
            money = value.ObjToDecimal(2),
            @bool = value.ObjToBool(),
            date = value.ObjToDate(new DateTime(2000, 1, 1)).ToString("yyyy-MM-dd"),
            isDate = value.IsDate(),
            chineseMoney = value.ObjToDecimal().ToChineseMoney(),
            desc = typeof(Described).GetEntityDescription(nameof(Described.Name)),
        };

        public class Described
        {
            [System.ComponentModel.Description("名称")]
            public string Name { get; set; }
        }
    }

    [ApiController, Route("api/gateway/[action]")]
    public class GatewayController : ControllerBase
    {
        [HttpPost]
        public ApiTokenSingle Token([FromForm] string oid, [FromForm] string uid, [FromForm] string username, [FromForm] string password)
        {
            if (username != "gateway" || password != "gateway-secret") throw new UserOperationException("bad gateway login");
            return AuthHelper.GetToken(uid, "login-" + uid, "User " + uid, oid, "Org " + oid);
        }

        [HttpGet, Authorize]
        public ApiResult Echo(string name) => new ApiResult { Code = "200", Message = User.FindFirst("uid").Value, Data = name };

        [HttpPost, Authorize]
        public ApiResult Echo([FromBody] Person person) => new ApiResult { Code = "200", Message = User.FindFirst("orid").Value, Data = person.Name + "/" + person.Age };
    }
}
