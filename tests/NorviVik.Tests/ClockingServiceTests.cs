/*
 * Tests ClockingService against local TestServer answers. It covers the JSON sent for clocking in
 * and out and for answers to server questions. It covers how error statuses and HTML messages
 * become readable messages. Schedules may arrive wrapped in an object or as a bare array. Device
 * sync stands in for the schedule request once the saved activation has a device id. It registers
 * a device first when the id is empty, clears the id when the server no longer knows it, and sends
 * and clears a stored command result.
 */
using System.Text.Json;
using NorviVik.Models;
using NorviVik.Services;

namespace NorviVik.Tests;

[Collection("Kiosk settings")]
public sealed class ClockingServiceTests
{
    /// <summary>
    /// The service is built from a default AppConfiguration; each test points it at its own server
    /// through TestEnvironment.UseServer.
    /// </summary>
    private static ClockingService CreateService() => new(new AppConfiguration());

    private static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement;

    /// <summary>
    /// Saves an activation for organization 4321 with the given device id, and optionally a failed
    /// pending command result that the sync and result tests expect to be sent and then cleared.
    /// </summary>
    private static void SaveActivation(string deviceId, string? pendingCommand = null)
    {
        var activation = new ActivationConfigurationModel();
        activation.Activate("4321", deviceId, "UTC");
        activation.PendingCommandResultName = pendingCommand;
        activation.PendingCommandResultStatus = pendingCommand == null ? null : "failed";
        activation.PendingCommandResultMessage = pendingCommand == null ? null : "Installer exited with code 5.";
        activation.SaveToFile();
    }

    [Fact]
    public async Task ClockIn_SendsTemplateAndReturnsTheServerAnswer()
    {
        using var server = new TestServer(_ => new(200, """{"status":"success","message":"Clocked in","user":"Dana"}"""));
        TestEnvironment.UseServer(server);
        byte[] template = [1, 2, 3, 250];

        ApiResponse response = await CreateService().SubmitClockingAsync(template, isClockIn: true);

        Assert.Equal("success", response.EffectiveStatus);
        Assert.Equal("Dana", response.User);
        JsonElement sent = Json(server.Single("/api/clock").Body);
        Assert.Equal(Convert.ToBase64String(template), sent.GetProperty("Isotemplatebase64").GetString());
        Assert.True(sent.GetProperty("in").GetBoolean());
        Assert.False(sent.GetProperty("answered").GetBoolean());
        Assert.Equal("4321", sent.GetProperty("org_pin").GetString());
        // An ordinary clocking carries answered=false and no response field.
        Assert.False(sent.TryGetProperty("response", out _));
    }

    [Fact]
    public async Task ClockOut_AnswersCarryQuestionsAndReadableErrors()
    {
        // The snake_case question fields are expected to map onto ApiResponse.Question, which
        // makes HasInteractiveQuestion true.
        const string answer = """{"status":"confirm","message":"Early","question":{"question_text":"Leave early?","button_text_1":"Yes","button_text_2":"No","answer_url":"x"}}""";
        using var server = new TestServer(_ => new(200, answer));
        TestEnvironment.UseServer(server);

        ApiResponse question = await CreateService().SubmitClockingAsync([7], isClockIn: false);

        Assert.False(Json(server.Single("/api/clock").Body).GetProperty("in").GetBoolean());
        Assert.True(question.HasInteractiveQuestion);
        Assert.Equal("Leave early?", question.Question!.QuestionText);

        // Error bodies may carry a message, or HTML whose tags are stripped, so "<b>Outside</b>
        // schedule" must read "Outside schedule"; either way Status becomes "error".
        var statusAnswers = new Dictionary<string, (int, string)>
        {
            ["Finger not found"] = (404, """{"message":"Finger not found"}"""),
            ["Outside schedule"] = (422, """{"html":"<b>Outside</b> schedule"}"""),
        };
        foreach (var (expected, (status, body)) in statusAnswers)
        {
            using var errorServer = new TestServer(_ => new(status, body));
            TestEnvironment.UseServer(errorServer);

            ApiResponse error = await CreateService().SubmitClockingAsync([7], isClockIn: true);

            Assert.Equal("error", error.Status);
            Assert.Equal(expected, error.Message);
        }
    }

    [Fact]
    public async Task QuestionAnswers_GoToTheSignedUrlOrInProductionFormat()
    {
        // Each path gets its own message, so the results show which endpoint answered.
        using var server = new TestServer(r => new(200, r.Path == "/answers/abc" ? """{"status":"success","message":"Noted"}""" : """{"status":"success","message":"Done"}"""));
        TestEnvironment.UseServer(server);
        var service = CreateService();

        ApiResponse signed = await service.SubmitAnswerAsync(server.BaseUrl + "answers/abc", "Yes");
        // The other format posts to /api/clock with answered=true, the question text, a boolean
        // response and the template string.
        ApiResponse production = await service.SubmitQuestionAnswerAsync("VUlE", "Leave early?", true, isClockIn: false);
        // A blank answer must give an error; the test still expects only one request to
        // /answers/abc, from the first call.
        ApiResponse blank = await service.SubmitAnswerAsync(server.BaseUrl + "answers/abc", " ");

        Assert.Equal("Noted", signed.Message);
        Assert.Equal("Yes", Json(server.Single("/answers/abc").Body).GetProperty("response").GetString());
        Assert.Equal("Done", production.Message);
        JsonElement sent = Json(server.Single("/api/clock").Body);
        Assert.True(sent.GetProperty("answered").GetBoolean());
        Assert.Equal("Leave early?", sent.GetProperty("question").GetString());
        Assert.True(sent.GetProperty("response").GetBoolean());
        Assert.Equal("VUlE", sent.GetProperty("Isotemplatebase64").GetString());
        Assert.Equal("error", blank.Status);
    }

    [Fact]
    public async Task Schedules_AreReadAsObjectOrBareArray()
    {
        // start and end are seconds after midnight, so 32400 is 09:00 and 61200 is 17:00.
        const string entry = """{"id":"1","user_name":"Dana","start":32400,"end":61200,"day_of_week":1}""";
        foreach (string body in new[] { $$"""{"success":true,"schedules":[{{entry}}]}""", $"[{entry}]" })
        {
            using var server = new TestServer(_ => new(200, body));
            TestEnvironment.UseServer(server);

            ScheduleResponse response = await CreateService().GetSchedulesAsync();

            Assert.True(response.Success);
            Assert.Equal(32400, Assert.Single(response.Schedules!).StartTimeSeconds);
            // Schedules are fetched with GET, with the organization pin in the path.
            Assert.Equal("GET", server.Single("/api/4321/schedules").Method);
        }

        // The server is disposed straight away, so the service is left pointing at an address
        // where nothing answers, which must be reported as IsServerDown.
        using (var down = new TestServer(_ => new(200, "")))
        {
            TestEnvironment.UseServer(down);
        }

        ScheduleResponse unreachable = await CreateService().GetSchedulesAsync();
        Assert.True(unreachable.IsServerDown);
    }

    [Fact]
    public async Task DeviceSync_ReturnsCommandsAndHomeMessageAndDeliversThePendingResult()
    {
        using var server = new TestServer(_ => new(200,
            """{"success":true,"schedules":[],"home_message":"Welcome back","commands":[{"name":"install_update","payload":{"installer_url":"https://u.example/a.exe"}}]}"""));
        TestEnvironment.UseServer(server);
        // With a saved device id, the service must use /api/devices/sync instead of the schedule
        // endpoint, as the last assert checks.
        SaveActivation("dev-7", pendingCommand: "install_update");

        ScheduleResponse response = await CreateService().GetSchedulesAsync();

        Assert.Equal("Welcome back", response.HomeMessage);
        DeviceSyncCommand command = Assert.Single(response.Commands!);
        Assert.Equal("https://u.example/a.exe", command.GetString("installer_url"));
        JsonElement sent = Json(server.Single("/api/devices/sync").Body);
        Assert.Equal("dev-7", sent.GetProperty("device_unique_id").GetString());
        Assert.Equal("failed", sent.GetProperty("last_command_status").GetString());
        // Once the sync has carried the pending command result, that result is cleared from the
        // saved activation.
        Assert.Null(ActivationConfigurationModel.LoadFromFile().PendingCommandResultName);
        Assert.DoesNotContain(server.Requests, r => r.Path == "/api/4321/schedules");
    }

    [Fact]
    public async Task DeviceSync_UnknownDeviceClearsTheStoredIdAndFallsBackToSchedules()
    {
        // A 404 from sync must clear the saved device id and registration time and fall back to
        // the schedule endpoint.
        using var server = new TestServer(r => r.Path == "/api/devices/sync" ? new(404, "{}") : new(200, """{"success":true,"schedules":[]}"""));
        TestEnvironment.UseServer(server);
        SaveActivation("dev-gone");

        ScheduleResponse response = await CreateService().GetSchedulesAsync();

        Assert.True(response.Success);
        server.Single("/api/4321/schedules");
        ActivationConfigurationModel activation = ActivationConfigurationModel.LoadFromFile();
        Assert.Equal(string.Empty, activation.DeviceUniqueId);
        Assert.Null(activation.DeviceRegisteredAt);
    }

    [Fact]
    public async Task DeviceRegistration_ReturnsTheIssuedIdAndIsStoredBeforeTheFirstSync()
    {
        // The issued id comes with surrounding spaces and is expected to be stored trimmed as
        // "dev-new".
        using var server = new TestServer(r => r.Path == "/api/devices/register"
            ? new(200, """{"success":true,"device_unique_id":" dev-new "}""")
            : new(200, """{"success":true,"schedules":[]}"""));
        TestEnvironment.UseServer(server);

        DeviceRegistrationResponse direct = await ClockingService.RegisterDeviceAsync("9999");

        Assert.True(direct.Success);
        Assert.Equal("9999", Json(server.Single("/api/devices/register").Body).GetProperty("org_pin").GetString());

        // With an empty device id, GetSchedulesAsync must register first and then sync with the
        // new id.
        SaveActivation(string.Empty);
        await CreateService().GetSchedulesAsync();

        Assert.Equal("dev-new", ActivationConfigurationModel.LoadFromFile().DeviceUniqueId);
        Assert.Equal("dev-new", Json(server.Single("/api/devices/sync").Body).GetProperty("device_unique_id").GetString());
    }

    [Fact]
    public async Task PendingCommandResult_IsSentAndClearedOnlyWhenAccepted()
    {
        // The handler reads status at each request, so changing it here changes the later answers.
        int status = 500;
        using var server = new TestServer(_ => new(status, "{}"));
        TestEnvironment.UseServer(server);
        SaveActivation("dev-7", pendingCommand: "restart_app");
        var service = CreateService();

        // A 500 answer reports failure and leaves the pending result saved for a later attempt.
        Assert.False(await service.SubmitPendingCommandResultAsync());
        Assert.Equal("restart_app", ActivationConfigurationModel.LoadFromFile().PendingCommandResultName);

        status = 200;
        Assert.True(await service.SubmitPendingCommandResultAsync());

        JsonElement sent = Json(server.Requests.Last().Body);
        Assert.Equal("restart_app", sent.GetProperty("command_name").GetString());
        Assert.Equal("Installer exited with code 5.", sent.GetProperty("message").GetString());
        Assert.Null(ActivationConfigurationModel.LoadFromFile().PendingCommandResultName);
        // Once accepted and cleared, there is nothing left to send, so a further call reports
        // false.
        Assert.False(await service.SubmitPendingCommandResultAsync());
    }
}
