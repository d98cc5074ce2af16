[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRo.Tests;

/// <summary>A new, empty data folder for one test, with the caches that belong to the last one dropped.</summary>
internal static class Folder
{
    /// <summary>
    /// Tests share static state (paths, signed-in user, settings, caches), so the assembly turns
    /// off parallel runs and every test starts by calling this.
    /// </summary>
    public static string Fresh()
    {
        // Ten hex characters of a new GUID keep each test's folder apart from the others under the
        // shared temp directory.
        var dir = Path.Combine(Path.GetTempPath(), "zalvero-tests", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        AppPaths.UseFolder(dir);
        AppLicense.UseForTests(null, Path.Combine(dir, "ProgramData"));
        AuditTrail.SignOut();
        L.Use("en");
        Fmt.Settings = new AppSettings { Currency = "SAR" };
        // Runs after UseFolder so the cached records are read from the new folder, not the
        // previous test's.
        TravelDb.ReloadAll();
        return dir;
    }

    /// <summary>A fresh folder with an Administrator signed in, VAT at 15% on the fee, a customer and a supplier.</summary>
    public static (Customer Customer, Supplier Supplier) Agency()
    {
        Fresh();
        AppAuth.CreateFirst("grom", "Grom Altair", "Secret123", "Secret123", out _);
        Fmt.Settings = new AppSettings { Currency = "SAR", VatPercent = 15, VatOn = VatModes.Fee, CompanyName = "Altair Travel" };
        var customer = TravelDb.Customers.Save(new Customer { Name = "Lina Haddad", Email = "lina@example.com", Phone = "0501234567" });
        var supplier = TravelDb.Suppliers.Save(new Supplier { Name = "Gulf Consolidator" });
        return (customer, supplier);
    }

    /// <summary>An issued booking of one ticket: fare 1000, taxes 250, fee 100, cost 1250, JED-RUH-JED.</summary>
    public static Booking Issued(Customer customer, Supplier supplier, string ticket = "0651234567890")
    {
        var b = new Booking { CustomerId = customer.Id, SupplierId = supplier.Id, Pnr = "ABC123" };
        b.Tickets.Add(new TicketLine { Name = "ALTAIR/GROM MR", TicketNumber = ticket, BaseFare = 1000, Taxes = 250, ServiceFee = 100, Cost = 1250 });
        b.Segments.Add(new Segment { Airline = "SV", FlightNumber = "1023", From = "JED", To = "RUH", Departure = DateTime.Now.AddDays(20), Arrival = DateTime.Now.AddDays(20).AddHours(2) });
        b.Segments.Add(new Segment { Airline = "SV", FlightNumber = "1024", From = "RUH", To = "JED", Departure = DateTime.Now.AddDays(27), Arrival = DateTime.Now.AddDays(27).AddHours(2) });
        // Passing true accepts any warnings that would otherwise stop the save for confirmation.
        var r = TravelOps.SaveBooking(b, true);
        Assert.True(r.Ok, r.Error);
        // Read back from the store so callers see the numbers and ids the save assigned.
        return TravelDb.Bookings.Get(r.Id)!;
    }
}
