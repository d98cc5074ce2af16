using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ZalveRo.Services;

/// <summary>
/// Counts the flight-status units spent in the current month. The tally is kept in a file in the
/// data folder, or as a document on the office server when that is in use.
/// </summary>
public static class Usage
{
    private static string FilePath
    {
        get { return Path.Combine(AppPaths.DataFolder, "flight-usage.json"); }
    }

    public static int Limit
    {
        // A negative setting counts as zero, which stops every check.
        get { return Math.Max(0, Fmt.Settings.FlightUnitsPerMonth); }
    }

    public static int Used
    {
        get
        {
            lock (Gate)
            {
                return Read().Units;
            }
        }
    }

    public static bool CanSpend(int units)
    {
        // Checks stop at 95% of the limit, with integer division rounding down. With a limit of
        // 1000 the ceiling is 950: 948 used still allows one check (950), but 950 used does not
        // (952).
        return Used + units <= (Limit * 95 / 100);
    }

    public static void Spend(int units)
    {
        lock (Gate)
        {
            var s = Read();
            if (s.Month.Length == 0) return;        // the office server's tally could not be read: it is not written over
            s.Units += units;
            if (Office.OfficeClient.Remote)
            {
                try { Office.OfficeClient.Current.PutDoc("flight-usage.json", JsonSerializer.Serialize(s)); }
                catch (Office.OfficeException) { }
                return;
            }
            try
            {
                Directory.CreateDirectory(AppPaths.DataFolder);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static State Read()
    {
        // The month key. A tally stored for an earlier month is ignored, so the count starts again
        // at zero each month.
        var key = AppClock.Now().ToString("yyyy-MM", CultureInfo.InvariantCulture);
        if (Office.OfficeClient.Remote)
        {
            // A server error returns a State with a blank Month, which Spend takes as "do not
            // write". A missing or unreadable document, or one from last month, starts this month
            // at zero.
            try
            {
                var json = Office.OfficeClient.Current.GetDoc("flight-usage.json", out string _);
                if (json != null)
                {
                    var one = JsonSerializer.Deserialize<State>(json);
                    if (one != null && one.Month == key) return one;
                }
            }
            catch (Office.OfficeException) { return new State(); }
            catch (JsonException) { }
            return new State { Month = key };
        }
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath));
                if (s != null && s.Month == key) return s;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return new State { Month = key };
    }

    /// <summary>The usage file, as a thread guard.</summary>
    private static readonly object Gate = new object();

    /// <summary>How many units have been spent, and in which month.</summary>
    private sealed class State
    {
        /// <summary>How many units.</summary>
        public int Units { get; set; }

        /// <summary>The month in which they were spent, "yyyy-MM".</summary>
        public string Month { get; set; } = "";
    }
}

/// <summary>
/// Live flight status: is the flight on time and which gate is it.
/// Uses AeroDataBox https://aerodatabox.p.rapidapi.com/ with the key pasted in Settings.
/// The plan allows a number of units each month, so one flight is checked at most once an hour
/// within six hours of departure, every four hours within a day, and every twelve hours otherwise.
/// </summary>
public static class FlightWatch
{
    /// <summary>The service.</summary>
    public const string Host = "aerodatabox.p.rapidapi.com";

    /// <summary>Where the service answers: the real host unless a test or a run points it at another.</summary>
    public static string ServiceUrl { get; set; } = Environment.GetEnvironmentVariable("LORDANEX_FLIGHT_STATUS_URL") ?? "https://" + Host;

    /// <summary>Units one check costs.</summary>
    public const int UnitsPerCheck = 2;

    /// <summary>What identifies a flight, operator and number and day and origin.</summary>
    public static string KeyOf(Segment s)
    {
        // Leading zeros are dropped so SV0123 and SV123 give the same key, for example
        // "SV123|yyyy-MM-dd|JED".
        return s.Airline + s.FlightNumber.TrimStart('0') + "|" + s.Departure.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + s.From;
    }

    /// <summary>The stored check for a segment, or null.</summary>
    public static FlightCheck? For(Segment s)
    {
        string k = KeyOf(s);
        return Checks.All().FirstOrDefault(c => c.Key == k);
    }

    /// <summary>Flights due for a look, ticketed, flying inside the window.</summary>
    public static List<Segment> Upcoming(DateTime now, int hours)
    {
        // Takes bookings that are not cancelled and hold at least one active ticket. Flights that
        // left up to three hours ago are still included. The same flight key in several bookings
        // is checked once, and flights are ordered by departure.
        return TravelDb.Bookings.All().Where(b => b.Status != BookingStatus.Cancelled && b.Tickets.Any(t => TicketStatus.IsActive(t.Status)))
            .SelectMany(b => b.Segments).Where(s => s.Departure >= now.AddHours(-3) && s.Departure <= now.AddHours(hours))
            .GroupBy(s => KeyOf(s)).Select(g => g.First()).OrderBy(s => s.Departure).ToList();
    }

    /// <summary>Flights whose stored check is old enough to look at again.</summary>
    public static List<Segment> Due(DateTime now, int hours)
    {
        var result = new List<Segment>();
        foreach (var s in Upcoming(now, hours))
        {
            var c = For(s);
            // Time to departure is measured on the app clock, but the age of the last check on
            // UtcNow, because CheckedUtc is stored in UTC.
            double hoursToGo = (s.Departure - now).TotalHours;
            // Departure in 5 hours: look again after 1 hour. In 20 hours: after 4. In 30 hours:
            // after 12. A flight already gone has negative hours and falls in the 1 hour band.
            TimeSpan gap = hoursToGo <= 6 ? TimeSpan.FromHours(1) : hoursToGo <= 24 ? TimeSpan.FromHours(4) : TimeSpan.FromHours(12);
            if (c == null || DateTime.UtcNow - c.CheckedUtc >= gap) result.Add(s);
        }
        return result;
    }

    /// <summary>Checks the flights for a key and returns how many answered and how many need action.</summary>
    public static async Task<FlightRun> CheckDueAsync(HttpClient http, string apiKey, DateTime now, int hours, int max = 25, CancellationToken cancel = default)
    {
        // A blank key ends here, before any request, so no units are counted and nothing goes to
        // the audit trail.
        if (apiKey.Trim().Length == 0) return new FlightRun(0, 0, L.T("Enter your AeroDataBox key in Settings › Flight Status."));

        int done = 0, problems = 0;
        string error = "";
        // At most max flights per run, earliest departure first, in the order Due keeps.
        foreach (Segment s in Due(now, hours).Take(max))
        {
            // Tested before every request, so a run can stop part-way. Flights already checked in
            // this run are still counted in the result.
            if (!Usage.CanSpend(UnitsPerCheck)) return Finish(done, problems, L.F("This month's allowance of {0} units is nearly used up, so checks stop until next month (Settings › Documents › Flight status).", Usage.Limit));
            FlightCheck? existing = Checks.All().FirstOrDefault(x => x.Key == KeyOf(s));
            // A flight that already has a stored check updates it, so each key keeps a single
            // check.
            var c = existing == null ? new FlightCheck { Key = KeyOf(s) } : Checks.Get(existing.Id)!;
            c.Airline = s.Airline; c.FlightNumber = s.FlightNumber; c.From = s.From; c.To = s.To; c.BookedDeparture = s.Departure;

            try
            {
                string url = ServiceUrl + "/flights/number/" + Uri.EscapeDataString(s.Airline + s.FlightNumber.TrimStart('0')) + "/" + s.Departure.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "?dateLocalRole=Departure";
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Add("X-RapidAPI-Key", apiKey.Trim());
                    req.Headers.Add("X-RapidAPI-Host", Host);
                    using (HttpResponseMessage res = await http.SendAsync(req, cancel).ConfigureAwait(false))
                    {
                        // Every response is counted, error statuses included. A request that gets
                        // no response (no connection, timeout) is not counted.
                        Usage.Spend(UnitsPerCheck);
                        string body = await res.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
                        // A refused key or an exhausted allowance ends the whole run, since every
                        // later flight would be sent with the same key.
                        if (res.StatusCode == HttpStatusCode.Unauthorized || res.StatusCode == HttpStatusCode.Forbidden)
                            return Finish(done, problems, L.T("The flight-status key was not accepted. Check it in Settings › Flight Status."));
                        if (res.StatusCode == HttpStatusCode.TooManyRequests)
                            return Finish(done, problems, L.T("The monthly allowance of the flight-status service is used up. Checks continue next month, or choose a bigger plan."));
                        // No content, 404 or an empty body are stored as "Not found", not as an
                        // error.
                        if (res.StatusCode == HttpStatusCode.NoContent || res.StatusCode == HttpStatusCode.NotFound || body.Trim().Length == 0)
                            Apply(c, null, s);
                        else if (!res.IsSuccessStatusCode)
                        {
                            // Any other failure status keeps the run going; the last such message
                            // becomes the run's error.
                            c.Error = L.F("The service answered {0}.", (int)res.StatusCode);
                            error = c.Error;
                        }
                        else Apply(c, body, s);
                    }
                }
            }
            catch (HttpRequestException ex) { return Finish(done, problems, L.T("No internet connection, or the flight-status service cannot be reached: ") + ex.Message); }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { c.Error = L.T("The service did not answer in time."); error = c.Error; }
            catch (JsonException) { c.Error = L.T("The service's answer could not be read."); error = c.Error; }

            // Reached for answered, timed-out and unreadable flights alike, so a failing flight
            // also waits out its gap before it is tried again.
            c.CheckedUtc = DateTime.UtcNow;
            Checks.Save(c);
            done++;
            if (c.NeedsAction) problems++;
        }
        return Finish(done, problems, error);
    }

    /// <summary>Echoes the run to the audit trail when anything was actually checked.</summary>
    private static FlightRun Finish(int done, int problems, string error)
    {
        // A run that checked nothing and met no error writes nothing to the audit trail.
        if (done > 0 || error.Length > 0)
            AuditTrail.Write("Flight status checked", L.F("{0} flight(s)", done), error.Length > 0 ? error : problems > 0 ? problems + " to tell customers" : "no changes");
        return new FlightRun(done, problems, error);
    }

    /// <summary>Reads the answer for the flight the booking actually says, into the stored check.</summary>
    public static void Apply(FlightCheck c, string? json, Segment s)
    {
        c.Error = "";
        if (json == null) { c.Status = "Unknown"; c.Alert = "Not found"; return; }

        using (var doc = JsonDocument.Parse(json))
        {
            // The answer lists every flight on the number, one or several days; match the origin.
            IEnumerable<JsonElement> flights = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray() : new[] { doc.RootElement };
            JsonElement? result = null;
            foreach (JsonElement f in flights)
            {
                string airport = Str(f, "departure", "airport", "iata");
                // The first flight in the answer is kept as a fallback. A flight leaving from the
                // booked origin replaces it and ends the search.
                if (result == null || airport == s.From) result = f;
                if (airport == s.From) break;
            }
            // Reached only when the answer is an empty array.
            if (result == null) { c.Status = "Unknown"; c.Alert = "Not found"; return; }
            JsonElement e = result.Value;

            c.Status = Str(e, "status");
            c.ScheduledDeparture = Time(e, "departure", "scheduledTime");
            // Falls back from revised to runway to scheduled time, so it is set whenever a
            // scheduled time is known.
            c.ExpectedDeparture = Time(e, "departure", "revisedTime") ?? Time(e, "departure", "runwayTime") ?? c.ScheduledDeparture;
            c.ExpectedArrival = Time(e, "arrival", "revisedTime") ?? Time(e, "arrival", "scheduledTime");
            c.DepartureTerminal = Str(e, "departure", "terminal");
            c.Gate = Str(e, "departure", "gate");
            c.CheckInDesk = Str(e, "departure", "checkInDesk");
            c.ArrivalTerminal = Str(e, "arrival", "terminal");
            c.BaggageBelt = Str(e, "arrival", "baggageBelt");

            // Order matters. Cancelled and diverted come first. A scheduled time 5 or more minutes
            // off the booked one is "Time changed" before any delay is considered. Then 15 or more
            // minutes late or early against the schedule. Booked 10:00, scheduled 10:00, revised
            // 10:20 gives "Delayed"; scheduled 10:10 gives "Time changed".
            c.Alert = c.Status switch
            {
                "Canceled" or "CanceledUncertain" => "Cancelled",
                "Diverted" => "Diverted",
                _ when c.ScheduledDeparture.HasValue && Math.Abs((c.ScheduledDeparture.Value - s.Departure).TotalMinutes) >= 5 => "Time changed",
                _ when c.ExpectedDeparture is { } x && c.ScheduledDeparture is { } o && (x - o).TotalMinutes >= 15 => "Delayed",
                _ when c.ExpectedDeparture is { } early && c.ScheduledDeparture is { } late && (late - early).TotalMinutes >= 15 => "Early",
                "Delayed" => "Delayed",
                _ => ""
            };
        }
    }

    /// <summary>The string found along a path of properties, or empty.</summary>
    private static string Str(JsonElement e, params string[] path)
    {
        foreach (var p in path)
        {
            // A missing property, or a step into anything that is not an object, gives "".
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return "";
        }
        return e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    }

    /// <summary>The local time of a field, or null.</summary>
    private static DateTime? Time(JsonElement e, string side, string field)
    {
        string t = Str(e, side, field, "local");
        if (t.Length == 0) return null;
        // "2024-06-01 13:05+06:00" or with a "T"; the local part carries the airport's own clock.
        if (DateTime.TryParseExact(t.Length >= 16 ? t.Substring(0, 16) : t, new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)) return d;
        return null;
    }

    /// <summary>What the user sees.</summary>
    public static string Describe(FlightCheck c)
    {
        // A failed check shows "Not checked" even when an older alert is still stored.
        if (c.Error.Length > 0) return L.T("Not checked");
        return c.Alert switch
        {
            "Cancelled" => L.T("Cancelled"),
            "Diverted" => L.T("Diverted"),
            "Delayed" => c.ExpectedDeparture is { } d ? L.F("Delayed to {0}", d.ToString("HH:mm", CultureInfo.InvariantCulture)) : L.T("Delayed"),
            "Early" => c.ExpectedDeparture is { } d ? L.F("Earlier: {0}", d.ToString("HH:mm", CultureInfo.InvariantCulture)) : L.T("Earlier"),
            "Time changed" => c.ScheduledDeparture is { } d ? L.F("New time {0}", d.ToString("HH:mm", CultureInfo.InvariantCulture)) : L.T("Time changed"),
            "Not found" => L.T("Not found"),
            _ => c.Status switch
            {
                "Departed" or "EnRoute" or "Approaching" => L.T("Departed"),
                "Arrived" => L.T("Arrived"),
                "Boarding" => L.T("Boarding"),
                "GateClosed" => L.T("Gate closed"),
                "CheckIn" => L.T("Check-in open"),
                _ => L.T("On time")
            }
        };
    }

    /// <summary>Records that the current alert has been told to the customer.</summary>
    public static void MarkNotified(FlightCheck c)
    {
        FlightCheck? f = Checks.Get(c.Id);
        if (f == null) return;
        f.NotifiedUtc = DateTime.UtcNow;
        // The expected time is appended: "Delayed" with 14:20 expected stores "Delayed1420", so a
        // later change of time gives a different value. With no expected time, only the alert is
        // stored.
        f.NotifiedAlert = f.Alert + (f.ExpectedDeparture is { } d ? d.ToString("HHmm", CultureInfo.InvariantCulture) : null);
        Checks.Save(f);
    }

    /// <summary>Holds the flight checks between runs.</summary>
    public static AppCollection<FlightCheck> Checks { get; } = new AppCollection<FlightCheck>("flightchecks", "FLT");
}
