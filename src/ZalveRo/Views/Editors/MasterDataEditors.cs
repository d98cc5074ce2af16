/*
 * Builds the editor windows for customers, passengers and suppliers, plus the shared choice lists
 * that fill their combo boxes. Each editor takes an existing record or makes a blank one, and
 * shows one field per property. On save it reloads the stored record by Id when it has one, copies
 * every field into it and hands it to Commit with the matching TravelOps save call. Combo box
 * items are Pick values whose Id is what gets stored, and Lists.Id reads that Id back.
 */
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>Choice lists shared by the editors.</summary>
internal static class Lists
{
    /// <summary>
    /// Inactive customers are left out unless their Id equals keepId, so a record already pointing
    /// at a retired customer can still show it. Names sort case-insensitively in the current
    /// culture. Companies get a translated "company" label, people get their phone when it is not
    /// empty. With none set, Pick.None comes first.
    /// </summary>
    public static List<object> Customers(string keepId = "", bool none = false)
    {
        var list = new List<object>();
        if (none) list.Add(Pick.None);
        list.AddRange(TravelDb.Customers.All()
            .Where(c => c.Active || c.Id == keepId)
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => (object)new Pick(c.Id, c.Name + (c.Kind == CustomerKinds.Company ? "  ·  " + L.T("company") : c.Phone.Length > 0 ? "  ·  " + c.Phone : ""))));
        return list;
    }

    /// <summary>
    /// Works like Customers, but none defaults to true, so the list starts with Pick.None unless
    /// the caller turns it off. Each label adds the supplier's kind, translated.
    /// </summary>
    public static List<object> Suppliers(string keepId = "", bool none = true)
    {
        var list = new List<object>();
        if (none) list.Add(Pick.None);
        list.AddRange(TravelDb.Suppliers.All()
            .Where(s => s.Active || s.Id == keepId)
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => (object)new Pick(s.Id, s.Name + "  ·  " + L.T(s.Kind))));
        return list;
    }

    /// <summary>
    /// Returns null when the items are not an object sequence or no Pick carries the id. Items that
    /// are not Picks, such as plain strings, are skipped.
    /// </summary>
    public static Pick? Find(ComboBox box, string id)
    {
        if (box.ItemsSource is not IEnumerable<object> items) return null;
        return items.OfType<Pick>().FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Gives "" when nothing is selected or the selection is not a Pick; the passenger title box,
    /// for one, holds plain strings.
    /// </summary>
    public static string Id(ComboBox box) => (box.SelectedItem as Pick)?.Id ?? "";

    /// <summary>
    /// Each word is both the stored Id and, translated, the label, so the stored value does not
    /// depend on the display language.
    /// </summary>
    public static List<object> Words(IEnumerable<string> words)
        => words.Select(w => (object)new Pick(w, L.T(w))).ToList();
}

/// <summary>Who pays for the tickets.</summary>
public sealed class CustomerEditor : EditorWindow
{
    private readonly Customer _c;
    private readonly ComboBox _kind;
    private readonly TextBox _name, _contact, _phone, _email, _address, _city, _country, _vat, _limit, _notes;
    private readonly CheckBox _active;

    public CustomerEditor(Customer? c, string name = "")
        : base(c == null ? "Add Customer" : L.T("Edit ") + c.Name, 660)
    {
        _c = c ?? new Customer { Name = name };
        Subtitle = "Who pays: a person, or a company that books for its staff. The passengers who fly are saved separately (they can belong to this customer).";

        var kinds = Lists.Words(CustomerKinds.All);
        _kind = Field("Type", Choice(kinds, kinds.OfType<Pick>().FirstOrDefault(k => k.Id == _c.Kind)));
        _name = Field("Name", Text(_c.Name, 100), hint: "The person's full name, or the company name");
        _contact = Field("Contact person", Text(_c.ContactPerson, 80), hint: "For a company: who to talk to");
        _phone = Field("Phone", Text(_c.Phone, 40));
        _email = Field("Email", Text(_c.Email, 120), hint: "E-tickets and invoices are emailed here");
        _vat = Field("VAT number", Text(_c.VatNumber, 40), hint: "Printed on the invoice (companies)");
        _address = Field("Address", Text(_c.Address, 300), wide: true);
        _city = Field("City", Text(_c.City, 60));
        _country = Field("Country", Text(_c.Country, 60));
        // Shown through Num.Show and read back in OnSave with ReadDecimal, so both sides must use
        // the same number format.
        _limit = Field(L.F("Credit limit ({0})", Fmt.Currency), Text(Num.Show(_c.CreditLimit), 14),
                       hint: "0 = no limit. You are warned before going over it.");
        _active = Field("Status", Check("Active", _c.Active));
        _notes = Field("Notes", Multiline(_c.Notes), wide: true);

        Loaded += (_, _) => _name.Focus();
    }

    protected override void OnSave()
    {
        // The limit is parsed first: if ReadDecimal fails, saving stops before any field of the
        // record is changed.
        if (!ReadDecimal(_limit, "the credit limit", out decimal limit)) return;

        // A saved customer is fetched again and overwritten, falling back to the editor's own
        // object when Get returns null. A new customer, with an empty Id, is filled in directly.
        var e = _c.Id.Length > 0 ? TravelDb.Customers.Get(_c.Id) ?? _c : _c;
        e.Kind = Lists.Id(_kind);
        e.Name = _name.Text;
        e.ContactPerson = _contact.Text;
        e.Phone = _phone.Text;
        e.Email = _email.Text;
        e.VatNumber = _vat.Text;
        e.Address = _address.Text;
        e.City = _city.Text;
        e.Country = _country.Text;
        e.CreditLimit = limit;
        e.Active = _active.IsChecked == true;
        e.Notes = _notes.Text;

        // The callback passes Commit's argument on to SaveCustomer, while the supplier editor
        // ignores it.
        Commit("Save customer", ok => TravelOps.SaveCustomer(e, ok));
    }
}

/// <summary>A traveller, saved so a booking can reuse them.</summary>
public sealed class PassengerEditor : EditorWindow
{
    private readonly Passenger _p;
    private readonly ComboBox _title, _gender, _customer;
    private readonly TextBox _last, _first, _nationality, _passport, _passportCountry, _phone, _email, _ff, _notes;
    private readonly DatePicker _dob, _expiry;
    private readonly CheckBox _active;
    private readonly TextBlock _preview;

    public PassengerEditor(Passenger? p, string customerId = "")
        : base(p == null ? "Add Passenger" : L.T("Edit ") + p.DisplayName, 680)
    {
        _p = p ?? new Passenger { CustomerId = customerId };
        Subtitle = "Enter the names exactly as in the passport, in Latin letters. The ticket shows them as SURNAME/GIVEN NAMES TITLE.";

        // Titles are plain strings with "" first for no title, so OnSave reads the selection with
        // "as string" and not with Lists.Id.
        var titles = new List<object> { "" }.Concat(Names.Titles).ToList();
        _title = Field("Title", Choice(titles, _p.Title));

        // The stored values are "M" and "F" with translated labels; the empty Pick means not set.
        var genders = new List<object> { new Pick("", ""), new Pick("M", L.T("Male")), new Pick("F", L.T("Female")) };
        _gender = Field("Gender", Choice(genders, genders.OfType<Pick>().FirstOrDefault(g => g.Id == _p.Gender)));

        _last = Field("Surname (family name)", Text(_p.LastName, 60));
        _first = Field("Given names", Text(_p.FirstName, 60));
        _preview = Note("");

        _dob = Field("Date of birth", Date(_p.DateOfBirth), hint: "Sets adult / child / infant");
        _nationality = Field("Nationality", Text(_p.Nationality, 40));

        _passport = Field("Passport number", Text(_p.PassportNumber, 20));
        _expiry = Field("Passport expiry", Date(_p.PassportExpiry));
        _passportCountry = Field("Passport issued by", Text(_p.PassportCountry, 40));

        _ff = Field("Frequent flyer", Text(_p.FrequentFlyer, 40), hint: "e.g. SV 123456789");
        _phone = Field("Phone", Text(_p.Phone, 40));
        _email = Field("Email", Text(_p.Email, 120), hint: "Optional: e-tickets can be emailed to the passenger");

        var customers = Lists.Customers(_p.CustomerId, none: true);
        // The passenger's current customer stays in the list even if inactive. If its Id is not
        // found, the box falls back to Pick.None.
        _customer = Field("Customer (who usually pays)", Choice(customers, customers.OfType<Pick>().FirstOrDefault(x => x.Id == _p.CustomerId) ?? Pick.None), wide: true);
        _active = Field("Status", Check("Active", _p.Active));
        EndRow();
        _notes = Field("Notes", Multiline(_p.Notes), wide: true, hint: "Meal, seat or special assistance preferences");

        // The preview is rebuilt whenever the surname, given names or title change, and once right
        // away so it is filled when the window opens.
        _last.TextChanged += (_, _) => Preview();
        _first.TextChanged += (_, _) => Preview();
        _title.SelectionChanged += (_, _) => Preview();
        Preview();

        Loaded += (_, _) => _last.Focus();
    }

    protected override void OnSave()
    {
        // Same reload-or-use-own pattern as the customer editor: a stored passenger is fetched by
        // Id and overwritten.
        var e = _p.Id.Length > 0 ? TravelDb.Passengers.Get(_p.Id) ?? _p : _p;
        e.Title = _title.SelectedItem as string ?? "";
        e.Gender = Lists.Id(_gender);
        e.LastName = _last.Text;
        e.FirstName = _first.Text;
        e.DateOfBirth = _dob.SelectedDate;
        e.Nationality = _nationality.Text;
        e.PassportNumber = _passport.Text;
        e.PassportExpiry = _expiry.SelectedDate;
        e.PassportCountry = _passportCountry.Text;
        e.FrequentFlyer = _ff.Text;
        e.Phone = _phone.Text;
        e.Email = _email.Text;
        e.CustomerId = Lists.Id(_customer);
        e.Active = _active.IsChecked == true;
        e.Notes = _notes.Text;

        Commit("Save passenger", ok => TravelOps.SavePassenger(e, ok));
    }

    /// <summary>
    /// Shows a dash until the surname has non-blank text. Otherwise Names.Ticket formats the
    /// untrimmed surname, given names and selected title.
    /// </summary>
    private void Preview()
        => _preview.Text = L.T("On the ticket: ") + (_last.Text.Trim().Length > 0 ? Names.Ticket(_last.Text, _first.Text, _title.SelectedItem as string ?? "") : "—");
}

/// <summary>Where the agency buys its tickets.</summary>
public sealed class SupplierEditor : EditorWindow
{
    private readonly Supplier _s;
    private readonly ComboBox _kind;
    private readonly TextBox _name, _account, _phone, _email, _notes;
    private readonly CheckBox _active;

    public SupplierEditor(Supplier? s) : base(s == null ? "Add Supplier" : L.T("Edit ") + s.Name, 620)
    {
        _s = s ?? new Supplier();
        Subtitle = "Where the agency buys its tickets: BSP / IATA, a consolidator, or an airline directly. Ticket costs and payments to them make their balance.";

        _name = Field("Name", Text(_s.Name, 80));
        var kinds = Lists.Words(SupplierKinds.All);
        _kind = Field("Type", Choice(kinds, kinds.OfType<Pick>().FirstOrDefault(k => k.Id == _s.Kind)));
        _account = Field("Account number", Text(_s.AccountNumber, 40), hint: "Your agency's account with them");
        _phone = Field("Phone", Text(_s.Phone, 40));
        _email = Field("Email", Text(_s.Email, 120));
        _active = Field("Status", Check("Active", _s.Active));
        _notes = Field("Notes", Multiline(_s.Notes), wide: true);

        Loaded += (_, _) => _name.Focus();
    }

    protected override void OnSave()
    {
        var e = _s.Id.Length > 0 ? TravelDb.Suppliers.Get(_s.Id) ?? _s : _s;
        e.Name = _name.Text;
        e.Kind = Lists.Id(_kind);
        e.AccountNumber = _account.Text;
        e.Phone = _phone.Text;
        e.Email = _email.Text;
        e.Active = _active.IsChecked == true;
        e.Notes = _notes.Text;

        // The supplier save ignores the argument Commit passes in.
        Commit("Save supplier", _ => TravelOps.SaveSupplier(e));
    }
}
