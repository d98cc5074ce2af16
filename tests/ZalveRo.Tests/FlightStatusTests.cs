/*
 * Runs the flight monitor against a local HTTP service that answers from a flights file. It checks
 * how moved, cancelled and unknown flights are described, and that a second run does not ask
 * again. It also checks how a wrong key, a small monthly allowance, an unreadable answer and
 * disabled checks end a run. Service() saves one booking with four segments tomorrow at 09:00 and
 * writes answers for three of them. The last test covers the links built for a segment and the
 * reading of status-page text.
 */
using System.Text.Json.Nodes;
using ZalveRo.Stubs;

namespace ZalveRo.Tests;

public class FlightStatusTests
{
    private static readonly DateTime Soon = DateTime.Today.AddDays(1).AddHours(9);

    /// <summary>
    /// For example, tomorrow at 09:00 becomes "yyyy-MM-dd 09:00+03:00". The service matches when
    /// this string starts with the date in the request path.
    /// </summary>
    private static string Local(DateTime d) => d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "+03:00";

    /// <summary>
    /// revisedTime is null when no revised time is given.
    /// </summary>
    private static JsonObject Flight(string number, DateTime scheduled, string status, DateTime? revised = null) => new()
    {
        ["number"] = number, ["status"] = status,
        ["departure"] = new JsonObject
        {
            ["airport"] = new JsonObject { ["iata"] = "JED" }, ["terminal"] = "N", ["gate"] = "B12",
            ["scheduledTime"] = new JsonObject { ["local"] = Local(scheduled) },
            ["revisedTime"] = revised is { } r ? new JsonObject { ["local"] = Local(r) } : null
        },
        ["arrival"] = new JsonObject { ["scheduledTime"] = new JsonObject { ["local"] = Local(scheduled.AddHours(2)) } }
    };

    /// <summary>Four flights booked for tomorrow morning, and the service's answers for three of them.</summary>
    private static FlightStatusStandIn Service(string key = "good-key")
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        // The segments are cleared so that exactly these four flights are due.
        b.Segments.Clear();
        foreach (var n in new[] { "101", "102", "103", "104" })
            b.Segments.Add(new Segment { Airline = "SV", FlightNumber = n, From = "JED", To = "RUH", Departure = Soon, Arrival = Soon.AddHours(2) });
        TravelDb.Bookings.Save(b);
        var file = Path.Combine(AppPaths.DataFolder, "flights.json");
        // SV 101 is revised 40 minutes later and SV 102 is scheduled an hour later with no
        // revision. SV 103 is cancelled. SV 104 is missing, so the service answers 204.
        File.WriteAllText(file, new JsonArray(
            Flight("SV 101", Soon, "Expected", Soon.AddMinutes(40)),
            Flight("SV 102", Soon.AddHours(1), "Expected"),
            Flight("SV 103", Soon, "Canceled")).ToJsonString());
        // The service always expects "good-key". The key argument only sets what the app sends, so
        // Service("wrong-key") gets 401 answers.
        var service = new FlightStatusStandIn(file, "good-key");
        FlightWatch.ServiceUrl = service.Url;
        Fmt.Settings.FlightStatusKey = key;
        Fmt.Settings.FlightChecks = true;
        return service;
    }

    [Fact]
    public async Task ChangedFlightsAreFoundAndNotAskedAboutAgainWithinTheHour()
    {
        using var service = Service();
        Assert.True(FlightMonitor.Enabled);
        var run = await FlightMonitor.RunAsync(false);
        // Four flights are checked, and the second count, 3, matches the three flights in the
        // file.
        Assert.Equal(new FlightRun(4, 3, ""), run);
        Assert.Equal(run, FlightMonitor.Last);
        string Seen(string n) => FlightWatch.Describe(FlightWatch.Checks.All().Single(c => c.FlightNumber == n));
        // A revised time reads as a delay, and a later scheduled time alone reads as a new time.
        // The cancelled status reads as Cancelled, and the 204 answer reads as Not found.
        Assert.Equal(("Delayed to " + Soon.AddMinutes(40).ToString("HH:mm"), "New time " + Soon.AddHours(1).ToString("HH:mm"), "Cancelled", "Not found"),
            (Seen("101"), Seen("102"), Seen("103"), Seen("104")));
        Assert.Equal("B12", FlightWatch.Checks.All().Single(c => c.FlightNumber == "101").Gate);
        // Four requests used eight units, two per check, which the allowance case below also
        // relies on.
        Assert.Equal(8, Usage.Used);

        // A second run straight away checks nothing, and the service's request count stays at
        // four.
        Assert.Equal(new FlightRun(0, 0, ""), await FlightMonitor.RunAsync(true));
        Assert.Equal(4, service.Requests);
    }

    [Fact]
    public async Task AWrongKeyAndTheMonthlyAllowanceStopTheRun()
    {
        // With the key refused, the run stops before any flight counts as checked.
        using (var service = Service("wrong-key"))
        {
            var run = await FlightMonitor.RunAsync(true);
            Assert.Equal(0, run!.Checked);
            Assert.Equal("The flight-status key was not accepted. Check it in Settings › Flight Status.", run.Error);
        }
        using (Service())
        {
            Fmt.Settings.FlightUnitsPerMonth = 5;                           // 95% of it: two checks of 2 units
            var run = await FlightMonitor.RunAsync(true);
            Assert.Equal(2, run!.Checked);
            Assert.StartsWith("This month's allowance of 5 units is nearly used up", run.Error);
        }
        using (Service())
        {
            // An answer that is not JSON is noted on each flight, and the run is saved.
            var run = await FlightWatch.CheckDueAsync(new HttpClient(new NotJson()), "good-key", DateTime.Now, 48);
            Assert.Equal(new FlightRun(4, 0, "The service's answer could not be read."), run);
            Assert.All(FlightWatch.Checks.All(), c => Assert.Equal("Not checked", FlightWatch.Describe(c)));
        }
        // With checks turned off, the monitor returns null instead of a run.
        Fmt.Settings.FlightChecks = false;
        Assert.Null(await FlightMonitor.RunAsync(false));
    }

    private sealed class NotJson : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("<html>Busy</html>") });
    }

    [Fact]
    public void TheStatusPageIsFoundAndRead()
    {
        var s = new Segment { Airline = "SV", FlightNumber = "1023", From = "JED", Departure = new DateTime(2026, 12, 12, 14, 35, 0) };
        // The search link joins airline and flight number with no space, while the second link
        // uses them lowercased.
        Assert.Equal("https://www.google.com/search?q=SV1023%20flight%20status%2012%20December%202026", GoogleFlight.SearchUrl(s));
        Assert.Equal("https://www.flightradar24.com/data/flights/sv1023", GoogleFlight.Flightradar24Url(s));

        var delayed = GoogleFlight.Read("Flights\nSaudia SV 1023\nDelayed\nJeddah JED\nDeparts 3:15 PM\nTerminal N  Gate B12\nRiyadh RUH 4:50 PM", s);
        // "Departs 3:15 PM" against the scheduled 14:35 gives a departure 40 minutes later. The
        // terminal and gate come from the "Terminal N  Gate B12" line.
        Assert.Equal(new FlightReading(true, "Delayed", s.Departure.AddMinutes(40), "N", "B12"), delayed);
        // "On time" at the scheduled time is found, with no alert, no new time, and no terminal or
        // gate.
        Assert.Equal(new FlightReading(true, "", null, "", ""), GoogleFlight.Read("SV1023 On time 14:35 Jeddah", s));
        // 14:05 is 30 minutes before the scheduled 14:35, which reads as Early.
        Assert.Equal("Early", GoogleFlight.Read("SV 1023 Scheduled 14:05", s).Alert);
        Assert.Equal("Cancelled", GoogleFlight.Read("SV 1023 Cancelled", s).Alert);
        Assert.False(GoogleFlight.Read("No results for this search", s).Found);
    }
}
