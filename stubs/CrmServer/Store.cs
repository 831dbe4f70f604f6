// Part of the CRM stand-in (see Server.cs): the loaded data, what was posted since, and the tokens
// and sign-in codes it issued.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static CrmServer.Server;

namespace CrmServer;

public sealed class Store
{
  public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

  private readonly JsonObject _data;
  private readonly ConcurrentDictionary<string, (int User, DateTime Expires)> _accessTokens = new();
  private readonly ConcurrentDictionary<string, int> _refreshTokens = new();
  private readonly ConcurrentDictionary<string, int> _codes = new();

  public Store(JsonObject data)
  {
    _data = data;
    RelativeDates(data);
  }

  /// <summary>
  /// A date in the data file ("date", "week", "from", "to") is "yyyy-MM-dd" or a number of days
  /// from today; numbers become dates here.
  /// </summary>
  private static void RelativeDates(JsonNode? node)
  {
    if (node is JsonArray array)
      foreach (var item in array)
        RelativeDates(item);
    if (node is JsonObject entry)
      foreach (var (key, value) in entry.ToList())
        if (key is "date" or "week" or "from" or "to" && value?.GetValueKind() == JsonValueKind.Number)
          entry[key] = DateText(DateTime.Today.AddDays(value.GetValue<int>()));
        else
          RelativeDates(value);
  }

  private IEnumerable<JsonObject> List(string name)
  {
    lock (_data)
      return ((JsonArray?)_data[name] ?? []).Cast<JsonObject>().ToList();
  }

  public IEnumerable<JsonObject> Users => List("users");
  public IEnumerable<JsonObject> Branches => List("branches");
  public IEnumerable<JsonObject> Projects => List("projects");
  public IEnumerable<JsonObject> Tasks => List("tasks");
  public IEnumerable<JsonObject> Jobs => List("jobs");
  public IEnumerable<JsonObject> DelmarTasks => List("delmarTasks");
  public IEnumerable<JsonObject> Assignments => List("assignments");
  public IEnumerable<JsonObject> DailyReports => List("dailyReports");
  public IEnumerable<JsonObject> Periods => List("periods");

  public JsonObject? User(int id) => Users.FirstOrDefault(u => Int(u["userId"]) == id);

  /// <summary>
  /// The user as the API shows it: everything but the password.
  /// </summary>
  public static JsonObject PublicUser(JsonObject user)
  {
    var copy = user.DeepClone().AsObject();
    copy.Remove("password");
    return copy;
  }

  public JsonObject? SignIn(string login, string password) =>
    Users.FirstOrDefault(u => Str(u["login"]) == login && Str(u["password"]) == password);

  public (string Access, string Refresh) Issue(JsonObject user)
  {
    var userId = Int(user["userId"]);
    var tokens = (NewToken(), NewToken());
    _accessTokens[tokens.Item1] = (userId, DateTime.Now + TokenLifetime);
    _refreshTokens[tokens.Item2] = userId;
    return tokens;
  }

  public string IssueCode(JsonObject user)
  {
    var code = NewToken();
    _codes[code] = Int(user["userId"]);
    return code;
  }

  /// <summary>
  /// A code and a refresh token are good once.
  /// </summary>
  public (string Access, string Refresh)? ExchangeCode(string code) =>
    _codes.TryRemove(code, out var userId) ? Issue(User(userId)!) : null;

  public (string Access, string Refresh)? Refresh(string refreshToken) =>
    _refreshTokens.TryRemove(refreshToken, out var userId) ? Issue(User(userId)!) : null;

  public JsonObject? UserOfToken(string accessToken) =>
    _accessTokens.TryGetValue(accessToken, out var token) && token.Expires > DateTime.Now ? User(token.User) : null;

  private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

  public JsonObject AddJob(JsonObject job, int userId)
  {
    lock (_data)
    {
      var jobs = (JsonArray)_data["jobs"]!;
      job.Remove("id");
      job["jobId"] = Jobs.Select(j => (long)j["jobId"]!).DefaultIfEmpty().Max() + 1;
      job["createdByUserId"] ??= userId;
      jobs.Add(job);
      return job;
    }
  }

  /// <summary>
  /// Replaces the report with the same id, or else the user's report of that day; adds it when
  /// there is none.
  /// </summary>
  public JsonObject PublishDailyReport(JsonObject report, int userId)
  {
    lock (_data)
    {
      var reports = (JsonArray)(_data["dailyReports"] ??= new JsonArray());
      var old = DailyReports.FirstOrDefault(r => report["dailyReportId"] is { } id
        ? Int(r["dailyReportId"]) == Int(id)
        : Int(r["userId"]) == userId && Date(r["date"]) == Date(report["date"]).Date);
      report["dailyReportId"] = old?["dailyReportId"]?.DeepClone() ?? DailyReports.Select(r => Int(r["dailyReportId"])).DefaultIfEmpty().Max() + 1;
      report["userId"] = old?["userId"]?.DeepClone() ?? userId;
      if (old != null)
        reports.Remove(old);
      reports.Add(report);
      return report;
    }
  }

  /// <summary>
  /// A branch's exception days say whether a day is a holiday; other days are work days on
  /// weekdays. The user's periods mark absences.
  /// </summary>
  public JsonObject CalendarDay(JsonObject user, DateTime day)
  {
    var exception = Branches.Where(b => Int(b["branchId"]) == Int(user["branchId"]))
      .SelectMany(b => ((JsonArray?)b["holidays"] ?? []).Cast<JsonObject>())
      .FirstOrDefault(h => Date(h["date"]) == day);
    var period = Periods.FirstOrDefault(p => Int(p["user"]) == Int(user["userId"]) && InRange(day, Date(p["from"]), Date(p["to"])));
    var kind = Str(period?["kind"]);
    return new JsonObject
    {
      ["date"] = DateText(day),
      ["userId"] = user["userId"]!.DeepClone(),
      ["isVacation"] = kind == "vacation",
      ["isSick"] = kind == "sick",
      ["isPersonalHoliday"] = kind == "personal",
      ["isWorkDay"] = exception != null ? !(bool)exception["isHoliday"]! : day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
      ["description"] = Str(exception?["name"]) is { Length: > 0 } name ? name : kind
    };
  }

  /// <summary>
  /// Weeks run Monday to Sunday. Spent minutes are the user's jobs on the project in that week.
  /// </summary>
  public IEnumerable<JsonObject> AssignedByWeeks(DateTime dateFrom, DateTime dateTo, int? userId, int? workTypeId, int? projectId)
  {
    var projects = Projects.ToList();
    var allJobs = Jobs.ToList();
    for (var week = Monday(dateFrom); week <= dateTo.Date; week = week.AddDays(7))
    {
      var weekEnd = week.AddDays(6);
      var resources = Assignments
        .Where(a => Monday(Date(a["week"])) == week)
        .Where(a => userId == null || Int(a["userId"]) == userId)
        .Where(a => projectId == null || Int(a["projectId"]) == projectId)
        .Where(a => workTypeId == null || Int(User(Int(a["userId"]))?["workTypeId"]) == workTypeId)
        .Select(a =>
        {
          var project = projects.First(p => Int(p["id"]) == Int(a["projectId"]));
          var user = User(Int(a["userId"]))!;
          var jobs = allJobs.Where(j => Int(j["createdByUserId"]) == Int(a["userId"]) && Int(j["projectId"]) == Int(a["projectId"])
            && InRange(Date(j["date"]), week, weekEnd)).ToList();
          return new JsonObject
          {
            ["id"] = a["id"]!.DeepClone(),
            ["projectId"] = a["projectId"]!.DeepClone(),
            ["projectName"] = project["name"]!.DeepClone(),
            ["clientId"] = project["clientId"]!.DeepClone(),
            ["clientName"] = project["clientName"]!.DeepClone(),
            ["userId"] = a["userId"]!.DeepClone(),
            ["userName"] = $"{user["firstName"]} {user["lastName"]}",
            ["worktypeId"] = user["workTypeId"]!.DeepClone(),
            ["assignedHours"] = a["assignedHours"]!.DeepClone(),
            ["spentMinutes"] = jobs.Sum(j => Int(j["duration"])),
            ["spentBillableMinutes"] = jobs.Where(j => (bool?)j["billable"] == true).Sum(j => Int(j["duration"])),
            ["period"] = new JsonObject { ["dateFrom"] = DateText(week), ["dateTo"] = DateText(weekEnd) },
            ["projectHoursAssignmentNotes"] = a["notes"]?.DeepClone() ?? new JsonArray()
          };
        });
      yield return new JsonObject
      {
        ["week"] = new JsonObject { ["dateFrom"] = DateText(week), ["dateTo"] = DateText(weekEnd) },
        ["resources"] = new JsonArray(resources.ToArray<JsonNode>())
      };
    }
  }

  private static DateTime Monday(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
}
