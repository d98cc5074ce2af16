/*
 * Checks the single-PC building blocks, each on a fresh data folder from Folder.Fresh: reading
 * airline fare-rule text into penalty rules, saving and reloading records as JSON files, working
 * out booking VAT and totals, loading settings with range limits and a backup fallback, and the
 * numbered, hash-chained audit trail. Every test starts with Folder.Fresh, so none depends on
 * records, settings or a signed-in user left by another.
 */
using System.Text.Json;

namespace ZalveRo.Tests;

public class FoundationTests
{
    [Fact]
    public void FareRuleTextReadsThePenalties()
    {
        Folder.Fresh();
        // The text is a penalties category with a fee before departure, no changes after, a
        // non-refundable ticket and a no-show fee; the test expects both "not permitted" and
        // "non-refundable" to read as "Not allowed", and the currency to come from the amounts.
        var r = FareRuleText.Read("""
            PE.PENALTIES
            CHANGES
              BEFORE DEPARTURE CHANGE FEE SAR 200.00
              AFTER DEPARTURE CHANGES NOT PERMITTED
            CANCELLATIONS
              TICKET IS NON-REFUNDABLE
            NO-SHOW FEE SAR 300.00
            """);
        Assert.True(r.Found);
        Assert.Equal("Fee", r.Rules.ChangeBefore.Mode);
        Assert.Equal(200m, r.Rules.ChangeBefore.Amount);
        Assert.Equal("Not allowed", r.Rules.ChangeAfter.Mode);
        Assert.Equal("Not allowed", r.Rules.RefundBefore.Mode);
        Assert.True(r.Rules.NonRefundable);
        Assert.Equal(300m, r.Rules.NoShow.Amount);
        Assert.Equal("SAR", r.Rules.Currency);
        Assert.Contains("Change: SAR 200 before departure, Not allowed after departure", FareRuleText.Summary(r.Rules));
        var lines = FareRuleText.DocumentLines(r.Rules);
        Assert.Contains(lines, l => l.en == "Change before departure: SAR 200 plus any fare difference");
        Assert.Contains(lines, l => l.en == "Cancellation before departure: non-refundable");

        // Pasted with Windows line ends: each direction keeps its own fee, the no-show heading
        // takes the amount below it, and the category after the penalties is not read.
        var split = FareRuleText.Read(string.Join("\r\n", "PE.PENALTIES", "CHANGES",
            "  BEFORE DEPARTURE CHANGE FEE SAR 200.00", "  AFTER DEPARTURE CHANGE FEE SAR 400.00",
            "CANCELLATIONS", "  ANY TIME CANCELLATION FEE SAR 300.00", "NO-SHOW", "  SAR 500.00",
            "SU.SURCHARGES", "  CANCEL OR REFUND CHARGE SAR 900.00"));
        // Varies is false here, so one fixed amount was read for the change before departure; the
        // 900 under the surcharges heading must not reach either refund.
        Assert.Equal((200m, false, 400m), (split.Rules.ChangeBefore.Amount, split.Rules.ChangeBefore.Varies, split.Rules.ChangeAfter.Amount));
        Assert.Equal((300m, 300m, 500m), (split.Rules.RefundBefore.Amount, split.Rules.RefundAfter.Amount, split.Rules.NoShow.Amount));

        // A text with no penalties in it is not found, and the result carries at least one check
        // at level "bad" instead of throwing.
        var nothing = FareRuleText.Read("FARE BASIS YOWSA ADULT");
        Assert.False(nothing.Found);
        Assert.Contains(nothing.Checks, c => c.Level == "bad");
    }

    [Fact]
    public void RecordsAreSavedAndReadBackFromTheDataFolder()
    {
        var dir = Folder.Fresh();
        var saved = TravelDb.Customers.Save(new Customer { Name = "Grom Altair", Phone = "0501234567" });
        Assert.StartsWith("CUS-", saved.Id);

        // ReloadAll drops what is held in memory, so the reads below come from customers.json
        // under data and not from what Save left behind.
        TravelDb.ReloadAll();
        var again = TravelDb.Customers.Get(saved.Id);
        Assert.Equal("Grom Altair", again!.Name);
        Assert.True(File.Exists(Path.Combine(dir, "data", "customers.json")));

        again.Name = "Grom Altair Ltd";
        // Saving a record whose Id already exists replaces it, so after the rename there is still
        // a single customer.
        TravelDb.Customers.Save(again);
        TravelDb.ReloadAll();
        Assert.Equal("Grom Altair Ltd", TravelDb.CustomerName(saved.Id));
        Assert.Single(TravelDb.Customers.All());
    }

    [Fact]
    public void BookingTotalsCarryTheVat()
    {
        Folder.Fresh();
        // Fee mode: the ticket's VAT is 15% of the fee 100 less the discount 20, so 12, and the
        // extra's is 15% of its price 200, so 30. Net sales are 1000 + 250 + 100 − 20 + 200 =
        // 1530, the total adds 12 + 30 to give 1572, and profit is 1530 less the costs 1200 and
        // 150, so 180.
        var b = new Booking { VatPercent = 15, VatOn = VatModes.Fee };
        b.Tickets.Add(new TicketLine { BaseFare = 1000, Taxes = 250, ServiceFee = 100, Discount = 20, Cost = 1200 });
        b.Extras.Add(new ExtraItem { Price = 200, Cost = 150 });
        Assert.Equal(12m, Money.Vat(b, b.Tickets[0]));            // 15% of the fee less the discount
        Assert.Equal(30m, Money.Vat(b, b.Extras[0]));
        Assert.Equal(1530m, Money.SalesNet(b));
        Assert.Equal(1572m, Money.SalesTotal(b));
        Assert.Equal(180m, Money.Profit(b));

        b.VatOn = VatModes.Total;
        // Total mode takes 15% of the whole ticket line, 1000 + 250 + 100 − 20 = 1330, giving
        // 199.5.
        Assert.Equal(199.5m, Money.Vat(b, b.Tickets[0]));
        b.VatOn = VatModes.None;
        Assert.Equal(0m, Money.VatTotal(b));
    }

    [Fact]
    public void SettingsAreSavedAndADamagedFileIsSetAside()
    {
        var dir = Folder.Fresh();
        var s = new AppSettings { CompanyName = "Altair Travel", VatPercent = 150, Language = "xx" };
        s.Save();
        // A VAT of 150 comes back as 100 on loading, and the unknown language "xx" comes back as
        // "en".
        var loaded = AppSettings.Load();
        Assert.Equal("Altair Travel", loaded.CompanyName);
        Assert.Equal(100m, loaded.VatPercent);
        Assert.Equal("en", loaded.Language);

        // The second save keeps the first as .bak; a damaged file falls back to it.
        s.CompanyName = "Altair Tours";
        s.Save();
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        Assert.Equal("Altair Travel", AppSettings.Load().CompanyName);
        // Exactly one copy of the damaged file is kept beside the settings, under a name starting
        // with settings.json.damaged-.
        Assert.Single(Directory.GetFiles(dir, "settings.json.damaged-*"));

        // With no good copy at all the file reads as damaged, and the settings as the defaults.
        File.WriteAllText(AppSettings.FilePath + ".bak", "{ not json either");
        // JsonFile.Read throws DamagedException when neither the file nor its .bak parses, while
        // AppSettings.Load in the same case returns the defaults, with an empty company name.
        Assert.Throws<JsonFile.DamagedException>(() => JsonFile.Read<AppSettings>(AppSettings.FilePath));
        Assert.Equal("", AppSettings.Load().CompanyName);
    }

    [Fact]
    public void AuditEntriesAreNumberedAndChained()
    {
        Folder.Fresh();
        AuditTrail.SignIn(new AppUserInfo { Username = "grom", DisplayName = "Grom", Role = "Administrator" });
        AuditTrail.Write("Customer saved", "CUS-1");
        AuditTrail.Write("Login", "grom", "", AuditResult.Failed);
        var list = AuditTrail.Read(out var intact);
        Assert.True(intact);
        // A new trail numbers its entries from 1, each entry's Prev holds the Hash of the one
        // before it, and UserText joins the username with the role in brackets.
        Assert.Equal(new long[] { 1, 2 }, list.Select(e => e.Seq));
        Assert.Equal(list[0].Hash, list[1].Prev);
        Assert.Equal("grom (Administrator)", list[0].UserText);

        // An entry changed afterwards breaks the chain.
        var lines = File.ReadAllLines(AuditTrail.FilePath);
        // Only the details of entry 1 change and entry 2 is written back as it was, yet Read still
        // reports the trail as broken.
        File.WriteAllLines(AuditTrail.FilePath, new[] { lines[0].Replace("CUS-1", "CUS-2"), lines[1] });
        AuditTrail.Read(out intact);
        Assert.False(intact);
    }
}
