// Stand-in for what cannot be had here: the CRM legacy API (crm.example), the new API
// (core.crm-delmar.example) and the sign-in page (keycloak.crm.example). It answers the endpoints
// that Renvetor.Crm.ApiClient calls, computed from the data file it loads and what was posted
// since. Plain http on loopback for `new CrmClient(url, url, proxy)`; https for the fixed host
// names with a self-signed certificate trusted for the current user while it runs, reached
// through a loopback CONNECT proxy.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace CrmServer;

public static class Server
{
  public static readonly string[] Hosts = ["crm.example", "core.crm-delmar.example", "keycloak.crm.example"];
  private const string SignInPath = "/realms/renvetor/protocol/openid-connect/auth";

  /// <summary>
  /// Starts the stand-in. Arguments: [data file] [--http-port N] [--https-port N] [--proxy-port N].
  /// </summary>
  public static WebApplication Start(string[] args)
  {
    var dataFile = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json");
    var builder = WebApplication.CreateBuilder(args.SkipWhile(a => !a.StartsWith("--")).ToArray());
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    var httpPort = builder.Configuration.GetValue("http-port", 5080);
    var httpsPort = builder.Configuration.GetValue("https-port", 5443);
    var proxyPort = builder.Configuration.GetValue("proxy-port", 5088);
    var certificate = TrustedCertificate.Create(Hosts);
    builder.WebHost.ConfigureKestrel(kestrel =>
    {
      kestrel.Listen(IPAddress.Loopback, httpPort);
      kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate.Certificate));
    });
    var app = builder.Build();
    var store = new Store(JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject());
    Map(app, store);
    var proxy = new ConnectProxy(proxyPort, httpsPort);
    app.Lifetime.ApplicationStopping.Register(() => { proxy.Dispose(); certificate.Dispose(); });
    app.Start();
    Console.WriteLine($"CRM stand-in: data {dataFile}; http://127.0.0.1:{httpPort}/ ; https {string.Join(", ", Hosts)} on port {httpsPort} through the proxy http://127.0.0.1:{proxyPort}");
    return app;
  }

  private static void Map(WebApplication app, Store store)
  {
    // Data endpoints need a live bearer token; the token endpoints and the sign-in page do not.
    string[] open = ["/api/v1/sso/code-exchange", "/api/v1/token/refresh", "/api/v1/token/verify"];
    app.Use(async (context, next) =>
    {
      var path = context.Request.Path.Value!.TrimEnd('/');
      if (path.StartsWith("/api/") && !open.Contains(path))
      {
        var user = store.UserOfToken(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
        if (user == null)
        {
          await Error(path, StatusCodes.Status401Unauthorized, "The access token is missing, invalid or expired.").ExecuteAsync(context);
          return;
        }
        context.Items["user"] = user;
      }
      await next();
    });

    // Legacy sign-in: refusals answer 200 with success false, as OAuthDto reads them.
    app.MapPost("/oauth/token", async (HttpRequest request) =>
    {
      var body = await Body(request);
      var user = store.SignIn(Str(body["username"]), Str(body["password"]));
      return Results.Json(user == null ? Refused("Invalid user name or password.") : LegacyTokens(store.Issue(user)));
    });
    app.MapPost("/oauth/refresh", async (HttpRequest request) =>
    {
      var tokens = store.Refresh(Str((await Body(request))["refreshToken"]));
      return Results.Json(tokens == null ? Refused("The refresh token is invalid or expired.") : LegacyTokens(tokens.Value));
    });

    // Sign-in page: a form; its answer redirects to redirect_uri with a one-time code or an error,
    // and the state that the page's address brought.
    app.MapGet(SignInPath, (string redirect_uri) => Results.Content(
      $"""
      <html><body><h1>CRM sign-in</h1>
      <form method="post"><input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}"/>
      <p>Login <input name="login"/></p><p>Password <input name="password" type="password"/></p>
      <p><button type="submit">Sign in</button></p></form></body></html>
      """, "text/html"));
    app.MapPost(SignInPath, (HttpRequest request) =>
    {
      var form = request.Form;
      var user = store.SignIn(form["login"].ToString(), form["password"].ToString());
      var query = user == null ? "error=invalid_credentials" : "code=" + store.IssueCode(user);
      var redirect = form["redirect_uri"].ToString();
      var state = request.Query["state"].ToString();
      query += state == "" ? "" : "&state=" + Uri.EscapeDataString(state);
      return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + query);
    }).DisableAntiforgery();

    // New API token endpoints.
    app.MapPost("/api/v1/sso/code-exchange/", async (HttpRequest request) =>
    {
      var tokens = store.ExchangeCode(Str((await Body(request))["code"]));
      return tokens == null ? Error("/api/v1/", 400, "The code is invalid or already used.") : NewTokens(tokens.Value);
    });
    app.MapPost("/api/v1/token/refresh/", async (HttpRequest request) =>
    {
      var tokens = store.Refresh(Str((await Body(request))["refreshToken"]));
      return tokens == null ? Error("/api/v1/", 401, "The refresh token is invalid or expired.") : NewTokens(tokens.Value);
    });
    app.MapPost("/api/v1/token/verify/", async (HttpRequest request) =>
      store.UserOfToken(Str((await Body(request))["accessToken"])) == null
        ? Error("/api/v1/", 401, "The access token is invalid or expired.")
        : Results.Json(new JsonObject()));
    app.MapGet("/api/v1/who-am-i/", (HttpContext context) => Results.Json(Store.PublicUser(Me(context))));

    // Legacy API.
    app.MapGet("/api/users", (string? pattern, int? departmentId, int? workTypeId, string? status) => Data(store.Users
      .Where(u => string.IsNullOrEmpty(pattern) || $"{u["firstName"]} {u["lastName"]} {u["login"]}".Contains(pattern, StringComparison.OrdinalIgnoreCase))
      .Where(u => departmentId == null || Int(u["departmentId"]) == departmentId)
      .Where(u => workTypeId == null || Int(u["workTypeId"]) == workTypeId)
      .Where(u => status == null || Str(u["status"]) == status)
      .Select(Store.PublicUser)));
    app.MapGet("/api/users/me", (HttpContext context) => Data(Store.PublicUser(Me(context))));
    app.MapGet("/api/users/EmployeesList", (string? statuses) => Data(store.Users
      .Where(u => statuses == null || statuses.Split(',').Contains(Str(u["status"])))
      .Select(u =>
      {
        var employee = Store.PublicUser(u);
        employee["fullName"] = $"{u["firstName"]} {u["lastName"]}";
        employee["primaryEmail"] = u["email"]?.DeepClone();
        return employee;
      })));
    app.MapGet("/api/users/{id:int}", (int id) => store.User(id) is { } user ? Data(Store.PublicUser(user)) : NotFound("User"));
    app.MapGet("/api/users/{userId:int}/supervisors", (int userId) => store.User(userId) is { } user
      ? Data(((JsonArray?)user["supervisorIds"] ?? []).Select(id => store.User(Int(id))).OfType<JsonObject>().Select(Store.PublicUser))
      : NotFound("User"));
    app.MapGet("/api/dailyreports", (DateTime start, DateTime finish, int userId, int? offset, int? limit) => Data(Page(store.DailyReports
      .Where(r => Int(r["userId"]) == userId && InRange(Date(r["date"]), start, finish)), offset, limit)));
    app.MapPost("/api/dailyreports", async (HttpRequest request) =>
      Data(store.PublishDailyReport(await Body(request), Int(Me(request.HttpContext)["userId"]))));
    app.MapGet("/api/calendar/users", (HttpContext context, DateTime start, DateTime finish, string? userID) =>
      store.User(string.IsNullOrEmpty(userID) ? Int(Me(context)["userId"]) : int.Parse(userID)) is { } user
        ? Data(Days(start, finish).Select(day => store.CalendarDay(user, day)))
        : NotFound("User"));
    app.MapGet("/api/calendar/branches", (DateTime start, DateTime finish) => Data(store.Branches
      .SelectMany(b => ((JsonArray?)b["holidays"] ?? []).Select(h => new JsonObject
      {
        ["date"] = h!["date"]!.DeepClone(), ["branchId"] = b["branchId"]!.DeepClone(), ["isHoliday"] = h["isHoliday"]!.DeepClone()
      }))
      .Where(h => InRange(Date(h["date"]), start, finish))));
    app.MapGet("/api/projects", (string? isActive, int? offset, int? limit) => Data(Page(store.Projects
      .Where(p => isActive == null || (Str(p["status"]) == "Active") == bool.Parse(isActive)), offset, limit)));
    app.MapGet("/api/projects/{id:int}", (int id) => Find(store.Projects, "id", id) is { } project ? Data(project) : NotFound("Project"));
    app.MapGet("/api/projectassigned/getbyweeks", (DateTime dateFrom, DateTime dateTo, int? userId, int? workTypeId, int? projectId) =>
      Data(store.AssignedByWeeks(dateFrom, dateTo, userId, workTypeId, projectId)));
    app.MapGet("/api/tasks", (string? isActive, int? pushedToId, int? offset, int? limit) => Data(Page(store.Tasks
      .Where(t => isActive == null || (bool)t["isActive"]! == bool.Parse(isActive))
      .Where(t => pushedToId == null || Int(t["pushedToId"]) == pushedToId), offset, limit)));
    app.MapGet("/api/tasks/{id:int}", (int id) => Find(store.Tasks, "taskId", id) is { } task ? Data(task) : NotFound("Task"));
    app.MapGet("/api/jobs", (DateTime start, DateTime finish, int? createdById, int? projectId, int? offset, int? limit) => Data(Page(store.Jobs
      .Where(j => InRange(Date(j["date"]), start, finish))
      .Where(j => createdById == null || Int(j["createdByUserId"]) == createdById)
      .Where(j => projectId == null || Int(j["projectId"]) == projectId), offset, limit)));
    app.MapPost("/api/jobs", async (HttpRequest request) => Data(store.AddJob(await Body(request), Int(Me(request.HttpContext)["userId"]))));
    app.MapGet("/api/jobs/{id:long}", (long id) => Find(store.Jobs, "jobId", id) is { } job ? Data(job) : NotFound("Job"));
    app.MapGet("/api/misc/branches", () => Data(store.Branches.Select(b =>
    {
      var branch = b.DeepClone().AsObject();
      branch.Remove("holidays");
      return branch;
    })));

    // New API: lists come as a paged envelope.
    app.MapGet("/api/v1/tasks/", (string? id__in, string? assignee__in, string? is_completed, int? offset, int? limit) => Paged(store.DelmarTasks
      .Where(t => In(t["id"], id__in) && In(t["assignee"], assignee__in))
      .Where(t => is_completed == null || (bool)t["is_completed"]! == bool.Parse(is_completed)), offset, limit));
    app.MapGet("/api/v1/jobs/", (DateTime date__gte, DateTime date__lte, string? billed_by__in, string? project__in, int? offset, int? limit) => Paged(store.Jobs
      .Where(j => InRange(Date(j["date"]), date__gte, date__lte))
      .Where(j => In(j["createdByUserId"], billed_by__in) && In(j["projectId"], project__in))
      .Select(j => new JsonObject
      {
        ["id"] = j["jobId"]!.DeepClone(), ["date"] = DateText(Date(j["date"])),
        ["billed_by"] = j["createdByUserId"]!.DeepClone(), ["project"] = j["projectId"]!.DeepClone()
      }), offset, limit));
    app.MapGet("/api/v1/search-periods/", (string period__overlap, string? user__in, string? user__work_type__in, string? user__branch__in) =>
    {
      var bounds = period__overlap.Trim('[', ']').Split(',').Select(d => DateTime.Parse(d, CultureInfo.InvariantCulture)).ToArray();
      return Data(store.Periods
        .Where(p => Date(p["from"]) <= bounds[1] && Date(p["to"]) >= bounds[0] && In(p["user"], user__in))
        .Where(p => store.User(Int(p["user"])) is { } user && In(user["workTypeId"], user__work_type__in) && In(user["branchId"], user__branch__in))
        .Select(p => new JsonObject
        {
          ["id"] = p["id"]!.DeepClone(), ["user"] = p["user"]!.DeepClone(), ["period"] = $"[{DateText(Date(p["from"]))},{DateText(Date(p["to"]))}]"
        }));
    });
  }

  private static JsonObject Me(HttpContext context) => (JsonObject)context.Items["user"]!;

  private static async Task<JsonObject> Body(HttpRequest request) => (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? [];

  private static JsonObject Refused(string error) => new() { ["success"] = false, ["error"] = error };

  private static JsonObject LegacyTokens((string Access, string Refresh) tokens) => new()
  {
    ["success"] = true, ["access_token"] = tokens.Access, ["refresh_token"] = tokens.Refresh,
    ["expires_in"] = (int)Store.TokenLifetime.TotalSeconds, ["require_ssl"] = false, ["scope"] = "crm"
  };

  private static IResult NewTokens((string Access, string Refresh) tokens) =>
    Results.Json(new JsonObject { ["accessToken"] = tokens.Access, ["refreshToken"] = tokens.Refresh });

  /// <summary>
  /// An error in the body of the API that the path belongs to: the new API under /api/v1/.
  /// </summary>
  private static IResult Error(string path, int status, string message) => Results.Json(path.StartsWith("/api/v1/")
    ? new JsonObject { ["errors"] = new JsonArray(message) }
    : new JsonObject { ["message"] = message }, statusCode: status);

  private static IResult NotFound(string what) => Error("/api/", 404, $"{what} not found.");

  private static IResult Data(JsonNode? data) => Results.Json(new JsonObject { ["data"] = data?.DeepClone() });

  private static IResult Data(IEnumerable<JsonNode> items) =>
    Results.Json(new JsonObject { ["data"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) });

  private static IEnumerable<JsonNode> Page(IEnumerable<JsonNode> items, int? offset, int? limit) =>
    items.Skip(offset ?? 0).Take(limit ?? int.MaxValue);

  private static IResult Paged(IEnumerable<JsonNode> items, int? offset, int? limit)
  {
    var all = items.ToList();
    var page = Page(all, offset, limit).Select(i => i.DeepClone()).ToArray();
    return Results.Json(new JsonObject { ["count"] = all.Count, ["results"] = new JsonArray(page) });
  }

  private static JsonObject? Find(IEnumerable<JsonObject> items, string idName, long id) =>
    items.FirstOrDefault(i => (long)i[idName]! == id);

  /// <summary>
  /// True when no comma-separated filter is given or the value is in it.
  /// </summary>
  private static bool In(JsonNode? value, string? filter) =>
    string.IsNullOrEmpty(filter) || filter.Split(',').Contains(value?.ToString());

  private static IEnumerable<DateTime> Days(DateTime start, DateTime finish)
  {
    for (var day = start.Date; day <= finish.Date; day = day.AddDays(1))
      yield return day;
  }

  /// <summary>
  /// Date ranges are inclusive at both ends and compare dates only.
  /// </summary>
  internal static bool InRange(DateTime date, DateTime start, DateTime finish) => date.Date >= start.Date && date.Date <= finish.Date;

  internal static int Int(JsonNode? node) => node!.GetValue<int>();

  internal static string Str(JsonNode? node) => node?.GetValue<string>() ?? string.Empty;

  internal static DateTime Date(JsonNode? node) => DateTime.Parse(Str(node), CultureInfo.InvariantCulture);

  internal static string DateText(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
