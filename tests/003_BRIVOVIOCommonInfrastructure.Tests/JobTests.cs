using BRIVOVIO.Common.Infrastructure;
using BRIVOVIO.Common.Model;
using DotNetCore.CAP;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BRIVOVIO.Common.Infrastructure.Tests
{
    [Collection("AppHost")]
    public class JobTests
    {
        private readonly AppHost host;

        public JobTests(AppHost host)
        {
            this.host = host;
        }

        private async Task<JToken> GetJsonAsync(string uri)
        {
            var response = await host.Client.GetAsync(uri);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ActionResultFilter_wraps_replies_in_the_envelope()
        {
            var person = await GetJsonAsync("api/envelope/person");
            Assert.Equal(200, (int)person["code"]);
            Assert.Equal("Ann", (string)person["data"]["name"]);

            var nothing = await GetJsonAsync("api/envelope/nothing");
            Assert.Equal(404, (int)nothing["code"]);
            Assert.Equal("未找到资源", (string)nothing["message"]);

            var text = await GetJsonAsync("api/envelope/text");
            Assert.Equal("plain text", (string)text["data"]);
        }

        [Fact]
        public async Task GlobalExceptionsFilter_gives_400_for_a_user_error_and_500_for_any_other()
        {
            var user = await host.Client.GetAsync("api/jobs/fail?user=true");
            Assert.Equal(HttpStatusCode.BadRequest, user.StatusCode);
            Assert.Equal("名称不能为空", (string)JToken.Parse(await user.Content.ReadAsStringAsync())["message"]);

            var other = await host.Client.GetAsync("api/jobs/fail?user=false");
            Assert.Equal(HttpStatusCode.InternalServerError, other.StatusCode);
            var body = await other.Content.ReadAsStringAsync();
            Assert.Equal("发生了未知内部错误", (string)JToken.Parse(body)["message"]);
            Assert.DoesNotContain("secret detail", body);
        }

        [Fact]
        public async Task ConfigureJwt_accepts_the_token_AuthHelper_issues_and_refuses_none()
        {
            var token = AuthHelper.GetToken("u1", "login1", "User 1", "org1", "Org 1", "r1", 2);
            Assert.Equal(1800, token.expires_in);
            Assert.NotNull(AuthHelper.SerializeToken(token.access_token));

            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("api/jobs/secure")).StatusCode);

            var request = new HttpRequestMessage(HttpMethod.Get, "api/jobs/secure");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
            var response = await host.Client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("u1", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AddCorsPolicy_answers_an_allowed_origin_only()
        {
            async Task<HttpResponseMessage> FromOrigin(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "api/jobs/mqconn?setting=MQ");
                request.Headers.Add("Origin", origin);
                return await host.Client.SendAsync(request);
            }

            var allowed = await FromOrigin("http://also-allowed.test");
            Assert.Equal("http://also-allowed.test", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
            var other = await FromOrigin("http://other.test");
            Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task AddSwagger_documents_the_api_under_the_configured_title()
        {
            var document = await GetJsonAsync("swagger/V1/swagger.json");
            Assert.Equal("BRIVOVIO Test Api V1 文档", (string)document["info"]["title"]);
            Assert.NotNull(document["paths"]["/api/jobs/Map"]);
            Assert.NotNull(document["components"]["securitySchemes"]["Bearer"]);
        }

        [Fact]
        public async Task AddAutoMapperAndMappings_maps_with_the_profiles_found()
        {
            Assert.Equal("Ann (30)", (string)(await GetJsonAsync("api/jobs/map"))["displayName"]);
        }

        [Fact]
        public void AddCapMQ_registers_CAP_with_the_settings_and_the_host_runs()
        {
            var services = host.App.Services;
            Assert.NotNull(services.GetService<ICapPublisher>());
            Assert.True(services.GetRequiredService<IBootstrapper>().IsStarted);
            var rabbit = services.GetRequiredService<IOptions<RabbitMQOptions>>().Value;
            Assert.Equal(("rabbit.test", 5673, "cap", "/cap"), (rabbit.HostName, rabbit.Port, rabbit.UserName, rabbit.VirtualHost));
            Assert.Equal("SqlServer", services.GetRequiredService<CapStorageMarkerService>().Name);
            Assert.Equal("Server=cap.test;Database=cap", services.GetRequiredService<IOptions<SqlServerOptions>>().Value.ConnectionString);
            Assert.True(services.GetRequiredService<IOptions<SqlServerOptions>>().Value.IsSqlServer2008);
        }

        [Fact]
        public async Task MQHelper_builds_the_connection_string_from_settings()
        {
            Assert.Equal("host=mq.test:5672;virtualHost=vh;username=user;password=pass", await host.Client.GetStringAsync("api/jobs/mqconn?setting=MQ"));
            Assert.Equal("host=mq.test;virtualHost=vh;username=user;password=pass", await host.Client.GetStringAsync("api/jobs/mqconn?setting=MQNoPort"));
        }

        [Fact]
        public async Task AddIdGenerator_gives_unique_increasing_ids()
        {
            var ids = (await GetJsonAsync("api/jobs/ids?count=500")).Select(t => (long)t).ToList();
            Assert.Equal(500, ids.Distinct().Count());
            Assert.Equal(ids.OrderBy(i => i), ids);
            Assert.All(ids, id => Assert.Equal(3, (id >> 8) & 0xFFFF));
        }

        [Fact]
        public async Task AddCache_keeps_a_value_from_one_request_to_the_next()
        {
            (await host.Client.PostAsync("api/jobs/cacheset?key=k1&value=v1", null)).EnsureSuccessStatusCode();
            Assert.Equal("v1", await host.Client.GetStringAsync("api/jobs/cacheget?key=k1"));
        }

        [Fact]
        public async Task Session_Set_and_Get_round_trip_an_object()
        {
            using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = host.Client.BaseAddress };
            var set = await client.PostAsync("api/jobs/sessionset", new StringContent("{\"name\":\"Eve\",\"age\":52}", Encoding.UTF8, "application/json"));
            set.EnsureSuccessStatusCode();
            var person = JToken.Parse(await client.GetStringAsync("api/jobs/sessionget"));
            Assert.Equal(("Eve", 52), ((string)person["name"], (int)person["age"]));
        }

        [Fact]
        public async Task JQWebApi_gets_a_token_from_the_gateway_and_calls_with_it()
        {
            var factory = host.App.Services.GetRequiredService<IHttpClientFactory>();
            var api = new JQWebApi(factory, host.BaseAddress, "org7", "u7");

            Assert.False(string.IsNullOrEmpty((await api.GetToken()).access_token));

            var get = await api.GetAsync(new { name = "a b" }, "api/gateway/echo/");
            Assert.Equal(("200", "u7", "a b"), (get.Code, get.Message, (string)get.Data));

            var post = await api.PostAsync(new Person { Name = "Ann", Age = 30 }, "api/gateway/echo");
            Assert.Equal(("200", "org7", "Ann/30"), (post.Code, post.Message, (string)post.Data));

            var anonymous = await new JQWebApi(factory, host.BaseAddress).GetAsync("api/gateway/echo");
            Assert.Equal("-1", anonymous.Code);
            Assert.StartsWith("401", anonymous.Message);
        }

        [Fact]
        public async Task ApiTokenFilter_passes_the_callers_Authorization_header_on()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/jobs/forward");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "caller-token");
            var response = await host.Client.SendAsync(request);
            Assert.Equal("Bearer caller-token", await response.Content.ReadAsStringAsync());
            Assert.Equal("", await host.Client.GetStringAsync("api/jobs/forward"));
        }

        [Fact]
        public async Task Query_building_filters_sorts_and_writes_the_where_clause()
        {
            var names = (await GetJsonAsync("api/jobs/query?name=n&dept=IT&orderBy=-Age,name")).Select(t => (string)t);
            Assert.Equal(new[] { "Dan", "Hannah", "Ann" }, names);
            names = (await GetJsonAsync("api/jobs/query?minAge=31&notDept=HR&orderBy=-age,-name")).Select(t => (string)t);
            Assert.Equal(new[] { "Dan", "Bob", "Hannah" }, names);
            names = (await GetJsonAsync("api/jobs/query?minAge=31&orderBy=%2Bage,-name")).Select(t => (string)t);
            Assert.Equal(new[] { "Hannah", "Dan", "Bob" }, names);

            var sql = await host.Client.GetStringAsync("api/jobs/wheresql?name=O'Ne&age=30&code=A1&begCreateTime=2024-05-01&endCreateTime=2024-05-10&databaseType=MySql");
            Assert.Equal("1=1 AND Name like '%O''Ne%' AND IFNULL(Age,0)='30' AND Code='A1' AND CREATETIME >= '2024-05-01' AND CREATETIME < '2024-05-11'", sql);
            sql = await host.Client.GetStringAsync("api/jobs/wheresql?age=30&begCreateTime=2024-05-01&databaseType=Oracle");
            Assert.Equal("1=1 AND NVL(Age,0)='30' AND CREATETIME >= TO_DATE('2024-05-01','YYYY-MM-DD')", sql);
            sql = await host.Client.GetStringAsync("api/jobs/wheresql?age=30&day=2024-05-01T08:30:00&databaseType=Oracle");
            Assert.Equal("1=1 AND NVL(Age,0)='30' AND Day=TO_DATE('2024-05-01','YYYY-MM-DD')", sql);
            Assert.Equal("1=1 AND ISNULL(Age,0)='30'", await host.Client.GetStringAsync("api/jobs/wheresql?age=30&databaseType=SqlServer"));
        }

        [Fact]
        public async Task Conversions_read_values_and_fall_back_on_a_bad_one()
        {
            var good = await GetJsonAsync("api/jobs/convert?value=1005.204");
            Assert.Equal((0, -1, 1005.20m), ((int)good["int"], (int)good["intOr"], (decimal)good["money"]));
            Assert.Equal("壹仟零伍圆贰角整", (string)good["chineseMoney"]);
            Assert.Equal("名称", (string)good["desc"]);

            var bad = await GetJsonAsync("api/jobs/convert?value=abc");
            Assert.Equal((0, -1, 0m, false, "2000-01-01", false), ((int)bad["int"], (int)bad["intOr"], (decimal)bad["money"], (bool)bad["bool"], (string)bad["date"], (bool)bad["isDate"]));

            var date = await GetJsonAsync("api/jobs/convert?value=2024-05-10");
            Assert.Equal(("2024-05-10", true), ((string)date["date"], (bool)date["isDate"]));

            Assert.Equal(12345m, 12345.ObjToDecimal(4, 2));
            var model = ConvertExtensions.ObjectToModal(new Person(), new { name = 42, dept = "2024-05-01", age = "7" });
            Assert.Equal(("42", "2024-05-01", 7), (model.Name, model.Dept, model.Age));
        }
    }
}
