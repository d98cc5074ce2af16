/*
 * Checks what the app sends out for a booking issued by Folder.Issued: an invoice turned into a
 * PDF, a ticket email saved as an unsent .eml draft, and a WhatsApp itinerary with the customer's
 * number. The PDF test runs the external pdftotext tool to read the text back, and Mime and Body
 * parse the draft just far enough to check its headers and base64 parts.
 */
using System.Diagnostics;
using System.Text;

namespace ZalveRo.Tests;

public class SendingTests
{
    [Fact]
    public void AnInvoiceBecomesAPdf()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        var html = TravelDocs.Save(TravelDocs.In("en", () => TravelDocs.Invoice(b)), "Invoice-" + b.InvoiceNumber + "-" + Guid.NewGuid().ToString("N")[..6]);
        var pdf = TravelPdf.Make(html, out var error);
        Assert.True(pdf is not null, error);
        var read = Process.Start(new ProcessStartInfo("pdftotext", [pdf!, "-"]) { RedirectStandardOutput = true })!;
        var text = read.StandardOutput.ReadToEnd();
        read.WaitForExit();
        Assert.Contains(b.InvoiceNumber, text);
        // 1,365.00 is the total: fare 1000, taxes 250 and fee 100, plus 15% VAT on the fee, 15.
        Assert.Contains("1,365.00", text);
        File.Delete(html);
        File.Delete(pdf!);
    }

    [Fact]
    public void ATicketEmailIsAddressedWithTheCopyAndThePdf()
    {
        var (customer, supplier) = Folder.Agency();
        Fmt.Settings.EmailCc = "office@altair.example";
        Fmt.Settings.EmailSignature = "Altair Travel, Jeddah";
        var b = Folder.Issued(customer, supplier);
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 e-ticket");
        var draft = TravelEmail.ForTicket(b, null, new MailAttachment("E-ticket-ABC123.pdf", "application/pdf", pdf));
        var eml = File.ReadAllText(TravelEmail.WriteDraft(draft, "E-ticket-ABC123-" + Guid.NewGuid().ToString("N")[..6]));

        var (head, parts) = Mime(eml);
        Assert.Contains("X-Unsent: 1", head);
        Assert.Contains("To: lina@example.com", head);
        Assert.Contains("Cc: office@altair.example", head);
        // The subject is an encoded word, =?utf-8?B?...?=; the slice drops that prefix and the
        // closing two characters, leaving the base64 text.
        var subject = head.Split("\r\n").Single(l => l.StartsWith("Subject: "))["Subject: =?utf-8?B?".Length..^2];
        Assert.Equal("E-ticket – ABC123 – JED-RUH-JED", Encoding.UTF8.GetString(Convert.FromBase64String(subject)));
        var body = Encoding.UTF8.GetString(Body(parts[0]));
        Assert.StartsWith("Dear ALTAIR/GROM MR,", body);
        Assert.EndsWith("Altair Travel, Jeddah", body);
        Assert.Contains("filename=\"E-ticket-ABC123.pdf\"", parts[1]);
        Assert.Equal(pdf, Body(parts[1]));

        customer.Email = "";
        TravelDb.Customers.Save(customer);
        // With no email on the customer, the draft has an empty To instead of failing.
        Assert.Equal("", TravelEmail.ForTicket(b, null, null).To);
    }

    private static (string Head, List<string> Parts) Mime(string eml)
    {
        var at = eml.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = eml[..at];
        var boundary = "--" + head.Split("boundary=\"")[1].Split('"')[0];
        // Splitting at the boundary leaves the preamble first, dropped by Skip(1), and the text
        // after the closing boundary, which starts with -- and is filtered out.
        var parts = eml[at..].Split(boundary).Skip(1).Where(p => !p.StartsWith("--")).ToList();
        return (head, parts);
    }

    private static byte[] Body(string part) => Convert.FromBase64String(part[(part.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..].Trim());

    [Fact]
    public void TheWhatsAppItineraryListsEveryFlight()
    {
        var (customer, supplier) = Folder.Agency();
        Fmt.Settings.PhoneCountryCode = "966";
        var b = Folder.Issued(customer, supplier);
        var text = TravelDocs.In("en", () => WhatsApp.Itinerary(b));
        Assert.Contains("✈ SV 1023  JED → RUH", text);
        Assert.Contains("✈ SV 1024  RUH → JED", text);
        Assert.Contains("065 1234567890", text);
        var (name, phone) = WhatsApp.PhonesFor(b).Single();
        // The customer's 0501234567 loses its leading 0 and gains 966; a number already written
        // with +966 keeps its digits when no code is given.
        Assert.Equal(("Lina Haddad", "966501234567"), (name, WhatsApp.Number(phone, Fmt.Settings.PhoneCountryCode)));
        Assert.Equal("966501234567", WhatsApp.Number("+966 50 123 4567", ""));
    }
}
