/*
 * Each test signs in as alice through the fixture with its own client and checks one area of the
 * client library against fixed ids, names, texts and minute sums that the server's data is
 * expected to hold. Dates are always taken relative to today, so the expectations hold on any day
 * the tests run. Two tests write to the server (a daily report and an added job), and the server
 * lives once for the whole run, so those writes stay visible to the tests that run after them.
 */
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Tests;

/// <summary>
/// The data jobs of the client library against the stand-in's data.json.
/// </summary>
public class ClientDataTests
{
  /// <summary>
  /// Read once for the class, so every test here measures its dates from the same day.
  /// </summary>
  private static readonly DateTime Today = DateTime.Today;

  [Fact]
  public async Task Users()
  {
    using var client = await CrmServerFixture.SignInAsync();
    // The order of ids is part of each check. The three-null search gives only users 1 and 2,
    // while user 3, the contractor, is reached only through the four-argument overload.
    Assert.Equal([1, 2], (await client.Users.SearchUsersAsync(null, null, null)).Select(u => u.UserId));
    Assert.Equal([3], (await client.Users.SearchUsersAsync("whi", 2, null, null)).Select(u => u.UserId));
    Assert.True((await client.Users.GetUserAsync(3))!.IsContractor);
    Assert.Equal(1, (await client.Users.GetLoggedUserAsync()).UserId);
    // Supervisors come in a fixed order: user 3 gets 2 then 1, and null gets just user 2.
    Assert.Equal([2, 1], (await client.Users.GetUserSupervisorsAsync(3)).Select(u => u.UserId));
    Assert.Equal([2], (await client.Users.GetUserSupervisorsAsync(null)).Select(u => u.UserId));
    Assert.Equal(["Alice Smith", "Bob Jones"], (await client.Users.SearchEmployeesAsync()).Select(e => e.FullName));
  }

  [Fact]
  public async Task DailyReportsArePublishedAndUpdated()
  {
    using var client = await CrmServerFixture.SignInAsync();
    await client.Users.UpdateDailyReportAsync(new DailyReportDto { Date = Today, Text = "Draft" });
    // Both calls use the same date. The second replaces the first, so "Draft" must not be among
    // the texts below.
    await client.Users.UpdateDailyReportAsync(new DailyReportDto { Date = Today, Text = "Wrote the tests.", NotifyUserIds = [2] });

    var reports = await client.Users.GetDailyReportsAsync(Today.AddDays(-2), Today, null);
    // Sorted before comparing, so the order the server returns does not matter.
    Assert.Equal(["Finished the API design.", "Started the API design.", "Wrote the tests."], reports.Select(r => r.Text).Order());
    // Of the three reports, offset 1 with limit 1 must return exactly one.
    Assert.Single(await client.Users.GetDailyReportsAsync(Today.AddDays(-2), Today, null, offset: 1, limit: 1));
  }

  [Fact]
  public async Task Calendars()
  {
    using var client = await CrmServerFixture.SignInAsync();
    // Both ends are included: Today through Today+4 gives 5 days, with index 1 being tomorrow and
    // index 3 being three days ahead.
    var days = (await client.Users.GetUserCalendarAsync(Today, Today.AddDays(4), 1)).ToList();
    Assert.Equal(5, days.Count);
    Assert.False(days[1].IsWorkDay);
    Assert.Equal("Founders' Day", days[1].Description);
    Assert.True(days[3].IsVacation);
    // The signed-in user is 1 (see Users), so the caller's own calendar must match user 1's
    // calendar day by day.
    Assert.Equal(days.Select(d => d.IsVacation), (await client.GetMyCalendarAsync(Today, Today.AddDays(4))).Select(d => d.IsVacation));

    var holidays = await client.GetBranchHolidaysAsync(Today, Today.AddDays(30));
    // Within the next 30 days, branch 1 has two entries, one of them not a holiday, and branch 2
    // has one, in this order.
    Assert.Equal([(1, true), (1, false), (2, true)], holidays.Select(h => (h.BranchId, h.IsHoliday)));
  }

  [Fact]
  public async Task Projects()
  {
    using var client = await CrmServerFixture.SignInAsync();
    // Project 12 exists (GetProjectAsync below returns it as Closed), yet the call without
    // arguments returns only 10 and 11.
    Assert.Equal([10, 11], (await client.Projects.SearchProjectsAsync()).Select(p => p.Id));
    Assert.Equal([11], (await client.Projects.SearchProjectsAsync(null, 1, 1)).Select(p => p.Id));
    Assert.Equal(ProjectStatus.Closed, (await client.Projects.GetProjectAsync(12)).Status);
  }

  [Fact]
  public async Task AssignedProjectsByWeekSumTheWeeksJobs()
  {
    using var client = await CrmServerFixture.SignInAsync();
    // This finds the Monday of the current week whatever the culture: Sunday gives (0+6)%7 = 6
    // days back, Monday gives 0, and Wednesday gives (3+6)%7 = 2.
    var monday = Today.AddDays(-(((int)Today.DayOfWeek + 6) % 7));
    // Last Monday through this Sunday spans exactly two weeks.
    var weeks = await client.ProjectsAssigned.GetProjectAssignedByWeeksAsync(monday.AddDays(-7), monday.AddDays(6), 1, null, null);

    Assert.Equal([monday.AddDays(-7), monday], weeks.Select(w => w.Week!.DateFrom));
    Assert.Equal([(10, 120)], weeks[0].Resources.Select(r => (r.ProjectId, r.SpentMinutes)));
    // Last week's 120 minutes on project 10 do not appear here, so each week sums only its own
    // jobs.
    Assert.Equal([(8, 45, 0), (20, 90, 90)], weeks[1].Resources.Select(r => (r.AssignedHours, r.SpentMinutes, r.SpentBillableMinutes)));
    Assert.Equal("Release week", weeks[1].Resources[1].ProjectHoursAssignmentNotes![0].Notes!.Single().Text);
    // A one-day range still yields one week, whose resources are empty with these filters.
    Assert.Empty((await client.ProjectsAssigned.GetProjectAssignedByWeeksAsync(monday, monday, null, 2, 10)).Single().Resources);
  }

  [Fact]
  public async Task LegacyTasksAndJobs()
  {
    using var client = await CrmServerFixture.SignInAsync();
    Assert.Equal([100, 101], (await client.Tasks.SearchTasksAsync(1)).Select(t => t.TaskId));
    Assert.Equal(3, (await client.Tasks.SearchTasksAsync(1, null)).Count);
    // Fully qualified because the implicit System.Threading.Tasks import also brings a TaskStatus
    // into scope.
    Assert.Equal(Renvetor.Crm.ApiClient.LegacyDtos.TaskStatus.Feedback, (await client.Tasks.GetTaskAsync(103))!.Status);

    // Legacy job ids are nullable, so .Value is needed. Only jobs 1000 and 1001 are dated today
    // for the caller.
    Assert.Equal([1000L, 1001L], (await client.Tasks.GetMyJobsForDateAsync(Today)).Select(j => j.Id!.Value));
    Assert.Equal([1000L, 1002L, 1004L], (await client.Tasks.SearchJobsAsync(Today.AddDays(-7), Today, projectId: 10)).Select(j => j.Id!.Value));
    Assert.Equal(120, (await client.Tasks.GetJobAsync(1002))!.Duration);

    // Thirty days back is expected to hold no other job, so Assert.Single proves the new job was
    // stored with its text and duration.
    var day = Today.AddDays(-30);
    await client.Tasks.AddJobAsync(new JobDto { ProjectId = 12, Date = day, Duration = 15, Text = "Added" });
    var added = Assert.Single(await client.Tasks.SearchJobsAsync(day, day, 1));
    Assert.Equal(("Added", 15), (added.Text, added.Duration));
  }

  [Fact]
  public async Task NewApiTasksAndJobs()
  {
    using var client = await CrmServerFixture.SignInAsync();
    Assert.Equal([1], (await client.TasksDelmar.SearchTasksAsync(assigneeUserId: 1, isCompleted: false)).Select(t => t.Id));
    Assert.Equal([2, 3], (await client.TasksDelmar.SearchTasksAsync([2, 3])).Select(t => t.Id));
    // Ids in the new API are plain longs. Jobs 1000 and 1004 match the legacy search of the same
    // project.
    Assert.Equal([1000L, 1004L], (await client.TasksDelmar.SearchJobsAsync(Today, Today, [1, 2], 10)).Select(j => j.Id));
  }

  [Fact]
  public async Task Branches()
  {
    using var client = await CrmServerFixture.SignInAsync();
    Assert.Equal(["Main office", "East office"], (await client.Misc.GetBranches()).Select(b => b.Name));
  }

  [Fact]
  public async Task UsersPeriodsFilterByBranchUserAndWorkType()
  {
    using var client = await CrmServerFixture.SignInAsync();
    var from = Today.AddDays(-1);
    var to = Today.AddDays(3);
    Assert.Equal([1, 2], (await client.UsersPeriods.SearchPeriods(from, to, branchId: [1]))!.Select(p => p.Id));
    Assert.Equal([3], (await client.UsersPeriods.SearchPeriods(from, to, branchId: [2]))!.Select(p => p.Id));
    Assert.Equal([2], (await client.UsersPeriods.SearchPeriods(from, to, workTypeId: [2]))!.Select(p => p.Id));
    // Period is a closed range in yyyy-MM-dd. User 1's only period starts on Today+3, the last day
    // of the window, so a period that only touches the window's end still counts.
    Assert.Equal($"[{Today.AddDays(3):yyyy-MM-dd},{Today.AddDays(5):yyyy-MM-dd}]", (await client.UsersPeriods.SearchPeriods(from, to, userId: [1]))!.Single().Period);
  }
}
