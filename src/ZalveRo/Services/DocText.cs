using System.Collections.Generic;
using System.Net;

namespace ZalveRo.Services;

/// <summary>
/// Which language a printed document should use. A ticket or an invoice can
/// print in English, in Arabic, or in both side by side.
/// </summary>
public static class DocText
{
    /// <summary>"en", "ar", or any other value for English with the Arabic beside it.</summary>
    public static string Mode { get; set; } = "en";

    /// <summary>
    /// Only "ar" is right-to-left. The two-language mode still reads left to right.
    /// </summary>
    public static bool Rtl => Mode == "ar";

    // English name -> Arabic name. Keys are the English text the print templates
    // pass to H / I / P, so a term that is not here simply stays in English
    // instead of guessing.
    static readonly Dictionary<string, string> Ar = new(StringComparer.Ordinal)
    {
        // titles
        ["Electronic Ticket"] = "تذكرة إلكترونية",
        ["Reservation"] = "حجز مبدئي", ["Reserved"] = "محجوزة", ["Cancelled"] = "ملغى",
        ["Itinerary Receipt"] = "إيصال خط السير", ["Tax Invoice"] = "فاتورة ضريبية", ["Invoice"] = "فاتورة",
        ["Credit Note"] = "إشعار دائن", ["Receipt"] = "سند قبض", ["Payment Voucher"] = "سند صرف",
        ["Statement of Account"] = "كشف حساب",

        // ticket
        ["Booking reference (PNR)"] = "رقم الحجز (PNR)", ["Airline reference"] = "مرجع شركة الطيران",
        ["Issue date"] = "تاريخ الإصدار", ["Issued"] = "صادرة", ["Issued by"] = "صادرة عن",
        ["Issuing airline"] = "شركة الطيران المصدرة", ["Booking no."] = "رقم الملف",
        ["Passenger"] = "المسافر", ["Passengers"] = "المسافرون", ["Type"] = "النوع",
        ["Ticket number"] = "رقم التذكرة", ["Status"] = "الحالة",
        ["Flights"] = "الرحلات", ["Flight"] = "الرحلة", ["Date"] = "التاريخ",
        ["Departure"] = "المغادرة", ["Arrival"] = "الوصول", ["Class"] = "الدرجة",
        ["Baggage"] = "الأمتعة", ["Duration"] = "المدة", ["Terminal"] = "صالة",
        ["Confirmed"] = "مؤكد", ["On request"] = "قيد الطلب", ["Waitlisted"] = "قائمة الانتظار",
        ["Fare"] = "الأجرة", ["Taxes"] = "الضرائب والرسوم", ["Service fee"] = "رسوم الخدمة",
        ["Discount"] = "الخصم", ["VAT"] = "ضريبة القيمة المضافة", ["Total"] = "الإجمالي",
        ["Grand total"] = "المجموع الكلي", ["Remarks"] = "ملاحظات", ["Important information"] = "معلومات مهمة",

        // passenger type
        ["Adult"] = "بالغ", ["Child"] = "طفل", ["Infant"] = "رضيع",
        ["Void"] = "ملغاة", ["Refunded"] = "مستردة",

        // invoice
        ["Bill to"] = "فاتورة إلى", ["Invoice no."] = "رقم الفاتورة", ["Invoice date"] = "تاريخ الفاتورة",
        ["Description"] = "الوصف", ["Amount"] = "المبلغ", ["Subtotal"] = "المجموع قبل الضريبة",
        ["Paid"] = "المدفوع", ["Balance due"] = "المبلغ المستحق", ["Credit"] = "رصيد دائن",
        ["VAT number"] = "الرقم الضريبي", ["CR"] = "السجل التجاري", ["Agency code"] = "رمز الوكالة",
        ["Air ticket"] = "تذكرة طيران",

        // credit note
        ["Credit note no."] = "رقم الإشعار", ["Original invoice"] = "الفاتورة الأصلية",
        ["Ticket price"] = "قيمة التذكرة", ["Airline penalty"] = "غرامة شركة الطيران",
        ["Agency fee"] = "رسوم الوكالة", ["Credited to the customer"] = "المبلغ المستحق للعميل",
        ["Fare difference"] = "فرق الأجرة", ["Change penalty"] = "غرامة التغيير",
        ["New ticket"] = "التذكرة الجديدة", ["Old ticket"] = "التذكرة السابقة",

        // receipt / voucher
        ["Received from"] = "استلمنا من", ["Paid to"] = "دفعنا إلى", ["The sum of"] = "مبلغ وقدره",
        ["Payment method"] = "طريقة الدفع", ["Reference"] = "المرجع", ["For"] = "عن",
        ["Received by"] = "المستلم", ["Paid by"] = "صرف بواسطة", ["Signature"] = "التوقيع", ["Balance after this payment"] = "الرصيد بعد هذه الدفعة",

        // statement
        ["Customer"] = "العميل", ["Supplier"] = "المورد", ["Period"] = "الفترة",
        ["Opening balance"] = "الرصيد الافتتاحي", ["Closing balance"] = "الرصيد الختامي",
        ["Debit"] = "مدين", ["Credit "] = "دائن", ["Balance"] = "الرصيد", ["Number"] = "الرقم",
        ["Owes"] = "مستحق عليه", ["In credit"] = "رصيد دائن",

        // movements inside a booking
        ["Void ticket"] = "إلغاء تذكرة", ["Ticket refund"] = "استرداد تذكرة",
        ["Reissued ticket"] = "إعادة إصدار تذكرة", ["Payment"] = "دفعة", ["Refund paid"] = "مبلغ مسترد",
        ["Tickets"] = "تذاكر", ["Refund received"] = "استرداد من المورد",
        ["Reissue"] = "إعادة إصدار", ["Refund"] = "استرداد", ["Page created"] = "تاريخ الطباعة",

        // misc
        ["Phone"] = "الهاتف", ["Email"] = "البريد الإلكتروني",
        ["Hotel"] = "فندق", ["Visa"] = "تأشيرة", ["Travel insurance"] = "تأمين سفر", ["Transfer"] = "مواصلات",
        ["Seat"] = "مقعد", ["Other"] = "أخرى",
        ["Cash"] = "نقدًا", ["Card"] = "بطاقة", ["Bank transfer"] = "تحويل بنكي", ["Cheque"] = "شيك", ["Online"] = "دفع إلكتروني",
        ["Economy"] = "الدرجة السياحية", ["Premium Economy"] = "السياحية الممتازة",
        ["Business"] = "درجة رجال الأعمال", ["First"] = "الدرجة الأولى",
        ["Stops"] = "التوقف", ["Non-stop"] = "مباشرة",

        ["kg"] = "كغ", ["piece"] = "قطعة", ["pieces"] = "قطع",
        ["Booking"] = "الحجز", ["Reason"] = "السبب",
        ["A positive balance is what the agency owes the supplier."] = "الرصيد الموجب هو ما تدين به الوكالة للمورد.",
        ["A negative balance is what the supplier owes the agency."] = "الرصيد السالب هو ما يدين به المورد للوكالة.",
        ["A positive balance is the amount the customer owes."] = "الرصيد الموجب هو المبلغ المستحق على العميل.",
        ["A negative balance is the customer's credit with the agency."] = "الرصيد السالب هو رصيد العميل الدائن لدى الوكالة.",
        ["Thank you for your business."] = "شكرًا لتعاملكم معنا.",
        ["This is not a tax invoice."] = "هذا المستند ليس فاتورة ضريبية.",
        ["Fare conditions"] = "شروط التذكرة",
        ["Fare and taxes"] = "الأجرة والضرائب"
    };

    /// <summary>The Arabic for an English term. Untranslated terms stay English.</summary>
    public static string Arabic(string en) => Ar.TryGetValue(en, out var a) ? a : en;

    /// <summary>
    /// A section heading: English, Arabic, or the English with the Arabic after it
    /// in its own span.
    /// </summary>
    public static string H(string en)
    {
        // The lookup uses the text as given, but the English is printed trimmed. So "Credit " with
        // its space prints as "Credit" yet picks the statement column's Arabic rather than the
        // invoice one.
        var enc = WebUtility.HtmlEncode(en.Trim());
        // The lookup is ordinal and case-sensitive, so "passenger" finds nothing. With no
        // translation only the English is printed, in "ar" mode too.
        if (Mode == "en" || !Ar.TryGetValue(en, out var a)) return enc;
        var arc = WebUtility.HtmlEncode(a);
        // Any mode other than "en" or "ar" prints both, with the Arabic in its own span after the
        // English.
        return Mode == "ar" ? arc : enc + "<span class=\"ar\" dir=\"rtl\">" + arc + "</span>";
    }

    /// <summary>
    /// A table column or label: English, Arabic, or the English with the Arabic
    /// after it on the same line — "Passenger المسافر".
    /// </summary>
    public static string I(string en)
    {
        var enc = WebUtility.HtmlEncode(en.Trim());
        if (Mode == "en" || !Ar.TryGetValue(en, out var a)) return enc;
        var arc = WebUtility.HtmlEncode(a);
        // Unlike H, a space comes before the span and its class is "ari".
        return Mode == "ar" ? arc : enc + " <span class=\"ari\" dir=\"rtl\">" + arc + "</span>";
    }

    /// <summary>Paragraph text: Arabic for "ar", English otherwise.</summary>
    public static string P(string en) => Mode == "ar" ? Arabic(en) : en;
}
