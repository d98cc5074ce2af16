using System.Text.RegularExpressions;

namespace ZalveRo.Tests;

public class ArabicTests
{
    [Fact]
    public void TheScreensComeUpInArabic()
    {
        Folder.Fresh();
        try
        {
            L.Use("ar");
            Assert.True(L.Rtl);
            Assert.Equal("تذاكر اليوم", L.T("Tickets Today"));
            Assert.Equal("تجريبي: متبقٍ 12 يوماً", L.F("Trial: {0} days left", 12));
            Assert.Equal("\n\nفتح الإعدادات › الترخيص الآن؟", L.T("\n\nOpen Settings › License now?"));
            Assert.Equal("الاسم مطلوب.", TravelOps.SaveSupplier(new Supplier()).Error);
            // "ABCD-1234" fails the prefix check, so the reader's composed message for Travel must
            // have its own entry.
            Assert.Equal("هذا ليس مفتاح ترخيص لـ Lordanex-IT Travel.", L.T(AppLicense.Activate("ABCD-1234", DateTime.UtcNow)));
            Assert.DoesNotContain(TravelReports.All, k => L.T(k.Title) == k.Title || L.T(k.Description) == k.Description);
            // Text with no entry comes back unchanged. The scan below relies on this to find
            // missing entries.
            Assert.Equal("A text with no entry", L.T("A text with no entry"));
            Assert.Equal("10 ديسمبر 2026", Fmt.Date(new DateTime(2026, 12, 10)));   // Gregorian, not Um Al-Qura
        }
        finally { L.Use("en"); }
        Assert.Equal("Tickets Today", L.T("Tickets Today"));
        Assert.Equal("10 Dec 2026", Fmt.Date(new DateTime(2026, 12, 10)));
        // Unknown codes and null give "en". Case and surrounding spaces are ignored.
        Assert.Equal(("en", "ar", "en"), (L.Normalize("fr"), L.Normalize(" AR "), L.Normalize(null)));
    }

    [Fact]
    public void EveryTextPassedToLHasAnArabicEntry()
    {
        var root = AppContext.BaseDirectory;
        // Only one level of nested parentheses is matched.
        const string parens = @"\((?:[^()]|\([^()]*\))*\)";   // a call in the arguments, one call deep inside it
        while (!File.Exists(Path.Combine(root, "ZalveRo.sln"))) root = Path.GetDirectoryName(root)!;
        L.Use("ar");
        try
        {
            // Only literal text in the source is found. Strings built at run time are not checked.
            var missing = new[] { "*.cs", "*.xaml" }.SelectMany(kind => Directory.GetFiles(Path.Combine(root, "src"), kind, SearchOption.AllDirectories))
                // What L translates, and the messages the writers return, throw or fail with for the screens to show.
                .SelectMany(f => Regex.Matches(File.ReadAllText(f),
                        @"\bL\.[TF]\(\s*""((?:[^""\\]|\\.)*)""|(?:\bFail\(|\breturn|\berror =|Exception\((?:""\w+"", )?|[?:])\s*""([A-Z][^""\\]* [^""\\]*[.?])""\s*[);:]"
                        // The labels handed to the helpers that translate them: the first argument of a page,
                        // drawer or editor helper, either branch of a choice inside L.T, any argument of a
                        // message box, prompt, precondition, dashboard step, warning or card, an editor's
                        // subtitle, a text in XAML, and the label of a drawer's fact or menu entry.
                        // Brand names stay as they are.
                        + @"|(?:\b(?:Header|CardTitle|LinkButton|Primary|Plain|Danger|Search|Muted|Text|TwoLine|Badge|Actions|Heading|Box|Small|Do|Menu|Field(?:<\w+>)?|Section|Check|Note|Label|Table|base|Commit|Choice|PeriodPicker|RuleRow|ShowError)\(\s*\[?\s*(?:(?:[^""()\n;]|\([^()\n]*\))*\?\s*)?"
                        + @"|(?<=\bL\.T\((?:[^;()]|" + parens + @")*[?:]\s*)"
                        + @"|(?<=\b(?:Ops\.\w+|TextPrompt|ChoicePrompt|Need|Step|Warn|Card)\((?:[^;()""]|""[^""\n]*""|" + parens + @")*[(,?:]\s*)"
                        + @"|\bSubtitle = |\b(?:Text|Content|Title)=|(?m:^\s*)\(\s*|\.Add\(\((?=""[^""\n]*"",\s*\(\)))"
                        + @"(?!""(?:Google|Flightradar24|WhatsApp|ZentaLin Travel)"")""([A-Z][^""\\]*[a-z][^""\\]*)""")
                    .Select(m => m.Groups[1].Success ? Regex.Unescape(m.Groups[1].Value) : m.Groups[2].Value + m.Groups[3].Value))
                .Distinct().Where(text => L.T(text) == text).ToList();
            Assert.Empty(missing);
        }
        finally { L.Use("en"); }
    }
}
