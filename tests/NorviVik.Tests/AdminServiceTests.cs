/*
 * Tests AdminService enrollment against a local TestServer. A successful enrollment is expected to
 * post the organization pin, the phone number cut down to its digits, and the three scans as f1 to
 * f3, each with a base64 template and a quality. Server refusals must come back as unsuccessful
 * results with readable messages. Input with no phone digits or no third scan must be refused
 * before any request is sent. xUnit does not run tests of the same collection in parallel with
 * each other.
 */
using System.Text.Json;
using NorviVik.Models;
using NorviVik.Services;

namespace NorviVik.Tests;

[Collection("Kiosk settings")]
public sealed class AdminServiceTests
{
    /// <summary>
    /// Scan n carries the bytes [n, n] and quality 80 + n, so the test can tell which scan ended up
    /// in which field.
    /// </summary>
    private static UserEnrollmentData Enrollment(string phone) => new()
    {
        UserId = "new-user",
        PhoneNumber = phone,
        OrganizationId = "4321",
        FingerprintTemplate = [1, 1],
        FirstTemplateQuality = 81,
        VerificationTemplate = [2, 2],
        SecondTemplateQuality = 82,
        ThirdTemplate = [3, 3],
        ThirdTemplateQuality = 83
    };

    [Fact]
    public async Task Enrollment_SendsThreeScansWithTheDigitsOfThePhoneNumber()
    {
        using var server = new TestServer(_ => new(200, """{"status":"success"}"""));
        TestEnvironment.UseServer(server);

        // The formatted number "(555) 123-4567" is expected to arrive as "5551234567".
        AdminOperationResult result = await new AdminService("4321").EnrollUserAsync(Enrollment("(555) 123-4567"));

        Assert.True(result.Success);
        using JsonDocument sent = JsonDocument.Parse(server.Single("/api/clock/register").Body);
        JsonElement root = sent.RootElement;
        Assert.Equal("4321", root.GetProperty("OrganizationPin").GetString());
        Assert.Equal("5551234567", root.GetProperty("PhoneNumber").GetString());
        for (int scan = 1; scan <= 3; scan++)
        {
            JsonElement f = root.GetProperty($"f{scan}");
            Assert.Equal(Convert.ToBase64String([(byte)scan, (byte)scan]), f.GetProperty("template").GetString());
            Assert.Equal(80 + scan, f.GetProperty("quality").GetInt32());
        }
    }

    [Fact]
    public async Task Enrollment_RefusalsAreReportedWithoutSuccess()
    {
        // A refusal can arrive inside a 200 answer whose message is passed on, or as a 409
        // conflict that is turned into a fixed explanation.
        var answers = new (int Status, string Body, string Expected)[]
        {
            (200, """{"background":"red","message":"Template rejected"}""", "Enrollment failed: Template rejected"),
            (409, """{"error":"Person already registered"}""", "already has fingerprints registered"),
        };

        foreach (var (status, body, expected) in answers)
        {
            // A new server per case keeps each case's requests and answer separate.
            using var server = new TestServer(_ => new(status, body));
            TestEnvironment.UseServer(server);

            AdminOperationResult result = await new AdminService("4321").EnrollUserAsync(Enrollment("5551234567"));

            Assert.False(result.Success);
            Assert.Contains(expected, result.Message);
        }
    }

    [Fact]
    public async Task Enrollment_WithoutPhoneDigitsOrScansIsRejectedBeforeAnyRequest()
    {
        using var server = new TestServer(_ => new(200, "{}"));
        TestEnvironment.UseServer(server);
        var service = new AdminService("4321");
        UserEnrollmentData missingThird = Enrollment("5551234567");
        missingThird.ThirdTemplate = null;

        // "+-- ()" holds no digit at all.
        AdminOperationResult noDigits = await service.EnrollUserAsync(Enrollment("+-- ()"));
        AdminOperationResult noThirdScan = await service.EnrollUserAsync(missingThird);

        Assert.Contains("at least one digit", noDigits.Message);
        Assert.Contains("f3", noThirdScan.Message);
        // Both refusals must happen locally, so the server sees no request.
        Assert.Empty(server.Requests);
    }
}
