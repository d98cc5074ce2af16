/*
 * Builds one issued booking through Folder.Agency and Folder.Issued. It checks that the e-ticket
 * and the invoice carry that booking's details in English and their titles in Arabic. It also
 * checks that the sales report lists the booking only for a period that contains today, and that
 * the saved CSV matches the report's own.
 */
namespace ZalveRo.Tests;

public class DocumentTests
{
    [Fact]
    public void TheETicketAndInvoiceCarryTheBooking()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        var ticket = TravelDocs.In("en", () => TravelDocs.ETicket(b));
        Assert.Contains("ALTAIR/GROM MR", ticket);
        Assert.Contains("065 1234567890", ticket);
        Assert.Contains("JED", ticket);
        Assert.Contains("RUH", ticket);
        var invoice = TravelDocs.In("en", () => TravelDocs.Invoice(b));
        Assert.Contains(b.InvoiceNumber, invoice);
        Assert.Contains("1,365.00", invoice);                                 // 1000 + 250 + 100 + VAT 15
        Assert.Contains("Tax Invoice", invoice);

        Assert.Contains("تذكرة إلكترونية", TravelDocs.In("ar", () => TravelDocs.ETicket(b)));
        Assert.Contains("فاتورة ضريبية", TravelDocs.In("ar", () => TravelDocs.Invoice(b)));
    }

    [Fact]
    public void TheSalesReportListsThePeriodsBookings()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        // The period from today to tomorrow contains the booking issued today.
        var report = TravelReports.Build("sales", DateTime.Today, DateTime.Today.AddDays(1), "Today", "");
        Assert.Contains(b.InvoiceNumber, report.Build());
        var csv = report.Csv();
        // Quotes are stripped first, so the check does not depend on which CSV fields are quoted.
        Assert.Contains(b.InvoiceNumber + ",ABC123,Lina Haddad,ALTAIR/GROM MR,JED-RUH-JED", csv.Replace("\"", ""));
        // A period that starts tomorrow must leave the booking out.
        Assert.DoesNotContain(b.InvoiceNumber, TravelReports.Build("sales", DateTime.Today.AddDays(1), DateTime.Today.AddDays(2), "Tomorrow", "").Csv());

        var dir = Path.Combine(AppPaths.DataFolder, "reports");
        var html = TravelReports.Save(report, "Sales & Profit", dir, csv: true);
        // Save writes a .csv with the same name next to the HTML file. A leading byte-order mark
        // is trimmed so the file matches Csv().
        Assert.Equal(csv, File.ReadAllText(Path.ChangeExtension(html, ".csv")).TrimStart('\uFEFF'));
        Assert.Contains("Lordanex-IT Travel Reports", TravelReports.DefaultFolder);
    }
}
