using System.Text;

namespace ZalveRo.Services;

/// <summary>A file attached to an email.</summary>
public sealed record MailAttachment(string FileName, string ContentType, byte[] Data);

/// <summary>An email for the mail program to open, ready to send.</summary>
public sealed class MailDraft
{
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public MailAttachment? Attachment { get; set; }
}

/// <summary>
/// Emails for the documents: addressed to the customer (or the passenger), with the office's
/// copy address and signature from the settings. The draft is an unsent .eml file, which
/// Outlook and Windows Mail open as a new message.
/// </summary>
public static class TravelEmail
{
    /// <summary>The customer's address, else the first passenger's on the booking.</summary>
    public static string AddressFor(Booking b)
    {
        if (TravelDb.Customer(b.CustomerId) is { } c && c.Email.Trim().Length > 0) return c.Email.Trim();
        return b.Tickets.Select(t => TravelDb.Passenger(t.PassengerId)?.Email.Trim() ?? "").FirstOrDefault(e => e.Length > 0) ?? "";
    }

    public static MailDraft ForTicket(Booking b, TicketLine? only, MailAttachment? att)
    {
        var passenger = only is null ? "" : TravelDb.Passenger(only.PassengerId)?.Email.Trim() ?? "";
        var reference = b.Pnr.Length > 0 ? b.Pnr : b.Number;
        var en = WhatsApp.Greeting(b, false) + "\n\n" + (b.IsIssued ? "Please find attached your e-ticket" : "Please find attached your reservation")
                 + " for booking " + reference + (b.Route.Length > 0 ? " (" + b.Route + ")" : "") + "."
                 + "\nPlease carry your passport and arrive at the airport 3 hours before international flights.";
        var ar = WhatsApp.Greeting(b, true) + "\n\n" + (b.IsIssued ? "مرفق تذكرتكم الإلكترونية" : "مرفق تفاصيل حجزكم")
                 + " لرقم الحجز " + reference + (b.Route.Length > 0 ? " (" + b.Route + ")" : "") + "."
                 + "\nيرجى حمل جواز السفر والحضور إلى المطار قبل 3 ساعات من الرحلات الدولية.";
        var body = WhatsApp.Lang switch { "ar" => ar, "both" => en + "\n\n— — —\n\n" + ar, _ => en };
        var subject = (b.IsIssued ? "E-ticket" : "Reservation") + " – " + reference + (b.Route.Length > 0 ? " – " + b.Route : "")
                      + (only is null ? "" : " – " + only.Name);
        return ForDocument(passenger.Length > 0 ? passenger : AddressFor(b), subject, body, att);
    }

    public static MailDraft ForDocument(string to, string subject, string body, MailAttachment? att) => new()
    {
        To = (to ?? "").Trim(), Cc = Fmt.Settings.EmailCc.Trim(), Subject = subject, Attachment = att,
        Body = body + "\n\n" + (Fmt.Settings.EmailSignature.Trim().Length > 0 ? Fmt.Settings.EmailSignature.Trim() : WhatsApp.Signature())
    };

    /// <summary>Writes the draft into the documents folder and returns its path.</summary>
    public static string WriteDraft(MailDraft draft, string name)
    {
        var folder = Path.Combine(TravelDocs.Folder, "Emails");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, TravelDocs.SafeName(name) + ".eml");
        var boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
        var m = new StringBuilder();
        void Line(string s = "") => m.Append(s).Append("\r\n");
        Line("X-Unsent: 1");
        if (draft.To.Length > 0) Line("To: " + draft.To);
        if (draft.Cc.Length > 0) Line("Cc: " + draft.Cc);
        Line("Subject: " + Header(draft.Subject));
        Line("MIME-Version: 1.0");
        Line($"Content-Type: multipart/mixed; boundary=\"{boundary}\"");
        Line();
        Line("--" + boundary);
        Line("Content-Type: text/plain; charset=utf-8");
        Line("Content-Transfer-Encoding: base64");
        Line();
        Line(Base64(Encoding.UTF8.GetBytes(draft.Body)));
        if (draft.Attachment is { } a)
        {
            Line("--" + boundary);
            Line($"Content-Type: {a.ContentType}; name=\"{Header(a.FileName)}\"");
            Line($"Content-Disposition: attachment; filename=\"{Header(a.FileName)}\"");
            Line("Content-Transfer-Encoding: base64");
            Line();
            Line(Base64(a.Data));
        }
        Line("--" + boundary + "--");
        File.WriteAllText(path, m.ToString(), new UTF8Encoding(false));
        return path;
    }

    /// <summary>A header value, encoded when it is not plain ASCII (Arabic names, the dash).</summary>
    private static string Header(string text)
        => text.All(c => c is >= ' ' and <= '~') ? text : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";

    private static string Base64(byte[] data) => Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks);
}
