/*
 * Answers airport and airline lookups by code from tables held in this class, and builds each
 * lookup dictionary only the first time it is needed. Airport and AllAirports share one cached map
 * that BuildAirports fills from the hand-written list. Airline builds its own cached map from the
 * public Airlines array. Both lookups treat null as empty, trim the input and uppercase it with
 * the invariant culture, then return null when nothing matches, so callers need no setup or call
 * order. Place and AirlineRef are the positional records that are handed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRo.Models;

namespace ZalveRo.Services;

/// <summary>
/// Static airport + airline lookup. Kept hardcoded and versioned with
/// the client.
/// </summary>
public static class Reference
{
    /// <summary>
    /// Stays null until the first call to Airport or AllAirports, then holds the map that
    /// BuildAirports returned, and it is reused from then on.
    /// </summary>
    private static Dictionary<string, Place>? _airports;
    /// <summary>
    /// Stays null until the first call to Airline, then holds a map built from the Airlines array
    /// as it stood at that moment. Later changes to the array's elements do not reach this map.
    /// </summary>
    private static Dictionary<string, AirlineRef>? _airlines;

    /// <summary>
    /// Returns the Place for a code, or null when the code is unknown, empty or null. Example: "
    /// jed " is trimmed to "jed" and uppercased to "JED", which finds Jeddah; null becomes "" and
    /// finds nothing.
    /// </summary>
    public static Place? Airport(string code)
    {
        // The ??= runs BuildAirports only while the field is null, so the table is built once and
        // later calls reuse it.
        var map = _airports ??= BuildAirports();
        // The airport map's comparer already ignores case, so trimming is the step that matters
        // here. Without it, input with surrounding spaces such as "RUH " would miss its entry.
        // TryGetValue turns a missing key into null instead of throwing.
        return map.TryGetValue((code ?? "").Trim().ToUpperInvariant(), out var a) ? a : null;
    }

    /// <summary>
    /// Returns the AirlineRef for a two-character code, or null when none matches. Example: "ek" is
    /// uppercased to "EK" and finds Emirates; " 6e " becomes "6E" and finds IndiGo.
    /// </summary>
    public static AirlineRef? Airline(string code)
    {
        // ToDictionary uses the default string comparer, which is case-sensitive, so the
        // uppercasing on the next line is what lets lower-case input match. ToDictionary throws
        // ArgumentException if two entries in Airlines share a Code, so codes in that array must
        // stay unique.
        var map = _airlines ??= Airlines.ToDictionary(a => a.Code);
        return map.TryGetValue((code ?? "").Trim().ToUpperInvariant(), out var a) ? a : null;
    }

    /// <summary>
    /// Exposes the values of the same cached map that Airport uses, and builds it first if needed.
    /// Dictionary does not promise any enumeration order, so callers that need the list sorted must
    /// sort it themselves.
    /// </summary>
    public static IReadOnlyCollection<Place> AllAirports => (_airports ??= BuildAirports()).Values;

    // Hand-curated list keyed by IATA code.
    private static Dictionary<string, Place> BuildAirports()
    {
        // The case-insensitive ordinal comparer means entries match whatever case the key is
        // written in, with no culture rules applied.
        var d = new Dictionary<string, Place>(StringComparer.OrdinalIgnoreCase);
        // The local function captures d and writes through the indexer. If the same code is added
        // twice, the later entry silently replaces the earlier one instead of throwing, unlike the
        // ToDictionary call used for airlines.
        void A(string code, string city, string name, string country) =>
            d[code] = new Place(code, city, name, country);

        // Saudi Arabia
        A("JED","Jeddah","King Abdulaziz International","SA");
        // Each call adds one entry keyed by its IATA code; the comments in this list only group
        // the entries and have no effect on lookups.
        A("RUH","Riyadh","King Khalid International","SA");
        A("DMM","Dammam","King Fahd International","SA");
        A("MED","Madinah","Prince Mohammad bin Abdulaziz International","SA");
        A("AHB","Abha","Abha International","SA");
        A("TIF","Taif","Taif International","SA");
        A("TUU","Tabuk","Prince Sultan bin Abdulaziz","SA");
        A("GIZ","Jazan","King Abdullah bin Abdulaziz","SA");
        A("ELQ","Qassim","Prince Nayef bin Abdulaziz","SA");
        A("HAS","Hail","Hail International","SA");
        A("YNB","Yanbu","Prince Abdul Mohsin bin Abdulaziz","SA");
        A("AJF","Al Jouf","Al Jouf","SA");
        A("EAM","Najran","Najran","SA");
        A("ULH","AlUla","AlUla International","SA");
        A("HOF","Al Ahsa","Al Ahsa International","SA");
        A("BHH","Bisha","Bisha","SA");
        A("RAE","Arar","Arar","SA");
        A("TUI","Turaif","Turaif","SA");
        A("URY","Qurayyat","Gurayat Domestic","SA");
        A("WAE","Wadi Al Dawasir","Wadi Al Dawasir","SA");
        A("SHW","Sharurah","Sharurah","SA");
        A("ABT","Al Baha","King Saud bin Abdulaziz","SA");
        A("RSI","Red Sea","Red Sea International","SA");
        // Entries need not be large hubs: any code added here becomes findable through Airport and
        // is listed by AllAirports.
        A("NUM","NEOM","NEOM Bay","SA");

        // GCC
        A("DXB", "Dubai",            "Dubai International",        "AE");
        // Shares the city "Dubai" with DXB. Because the map is keyed by code and not by city,
        // several airports in one city can coexist without clashing.
        A("DWC", "Dubai",            "Al Maktoum International",    "AE");
        A("AUH", "Abu Dhabi",        "Zayed International",         "AE");
        A("SHJ", "Sharjah",          "Sharjah International",       "AE");
        A("RKT", "Ras Al Khaimah",   "Ras Al Khaimah International","AE");
        A("DOH", "Doha",             "Hamad International",         "QA");
        A("BAH", "Bahrain",          "Bahrain International",       "BH");
        A("KWI", "Kuwait",           "Kuwait International",        "KW");
        A("MCT", "Muscat",           "Muscat International",        "OM");
        // Name and city may be the same text, as here, when the airport has no separate name.
        A("SLL", "Salalah",          "Salalah",                     "OM");

        // Levant & Iraq
        A("AMM", "Amman",            "Queen Alia International",    "JO");
        A("AQJ", "Aqaba",            "King Hussein International",  "JO");
        A("BEY", "Beirut",           "Rafic Hariri International",  "LB");
        A("BGW", "Baghdad",          "Baghdad International",       "IQ");
        A("EBL", "Erbil",            "Erbil International",         "IQ");
        A("BSR", "Basra",            "Basra International",         "IQ");
        // Country values are two-letter codes, so entries from the same country can be grouped by
        // this field.
        A("NJF", "Najaf",            "Al Najaf International",      "IQ");

        // Egypt & Sudan
        A("CAI", "Cairo",            "Cairo International",         "EG");
        A("HBE", "Alexandria",       "Borg El Arab",                "EG");
        A("HRG", "Hurghada",         "Hurghada International",      "EG");
        A("SSH", "Sharm El Sheikh",  "Sharm El Sheikh International","EG");
        A("LXR", "Luxor",            "Luxor International",         "EG");
        A("SPX", "Giza",             "Sphinx International",        "EG");
        A("KRT", "Khartoum",         "Khartoum International",      "SD");
        A("PZU", "Port Sudan",       "Port Sudan New International","SD");

        // Yemen & Syria
        A("ADE", "Aden",             "Aden International",          "YE");
        A("SAH", "Sanaa",            "Sanaa International",         "YE");
        A("DAM", "Damascus",         "Damascus International",      "SY");

        // Iran & Turkey
        A("IKA", "Tehran",           "Imam Khomeini International", "IR");
        A("IST", "Istanbul",         "Istanbul Airport",            "TR");
        // A second Istanbul entry next to IST, told apart only by its code and name.
        A("SAW", "Istanbul",         "Sabiha Gokcen",               "TR");
        A("AYT", "Antalya",          "Antalya",                     "TR");
        A("ESB", "Ankara",           "Esenboga",                    "TR");
        A("TZX", "Trabzon",          "Trabzon",                     "TR");
        A("ADB", "Izmir",            "Adnan Menderes",              "TR");

        // North Africa
        A("CMN", "Casablanca",       "Mohammed V International",   "MA");
        A("RAK", "Marrakesh",        "Menara",                      "MA");
        A("TUN", "Tunis",            "Tunis-Carthage",              "TN");
        A("ALG", "Algiers",          "Houari Boumediene",           "DZ");
        A("TIP", "Tripoli",          "Mitiga International",        "LY");

        // South Asia
        A("DEL", "Delhi",            "Indira Gandhi International",             "IN");
        A("BOM", "Mumbai",           "Chhatrapati Shivaji Maharaj International","IN");
        A("BLR", "Bengaluru",        "Kempegowda International",                "IN");
        A("MAA", "Chennai",          "Chennai International",                   "IN");
        A("HYD", "Hyderabad",        "Rajiv Gandhi International",              "IN");
        A("COK", "Kochi",            "Cochin International",                    "IN");
        A("CCJ", "Kozhikode",        "Calicut International",                   "IN");
        A("TRV", "Thiruvananthapuram","Trivandrum International",               "IN");
        A("CCU", "Kolkata",          "Netaji Subhas Chandra Bose International","IN");
        A("AMD", "Ahmedabad",        "Sardar Vallabhbhai Patel International",  "IN");
        A("LKO", "Lucknow",          "Chaudhary Charan Singh International",    "IN");
        A("ATQ", "Amritsar",         "Sri Guru Ram Dass Jee International",     "IN");
        A("GOI", "Goa",              "Dabolim",                                 "IN");
        A("KHI", "Karachi",          "Jinnah International",        "PK");
        A("LHE", "Lahore",           "Allama Iqbal International",  "PK");
        A("ISB", "Islamabad",        "Islamabad International",     "PK");
        A("PEW", "Peshawar",         "Bacha Khan International",    "PK");
        A("MUX", "Multan",           "Multan International",        "PK");
        A("SKT", "Sialkot",          "Sialkot International",       "PK");
        A("LYP", "Faisalabad",       "Faisalabad International",    "PK");
        A("UET", "Quetta",           "Quetta International",        "PK");
        A("DAC", "Dhaka",            "Hazrat Shahjalal International","BD");
        A("CGP", "Chittagong",       "Shah Amanat International",   "BD");
        A("ZYL", "Sylhet",           "Osmani International",        "BD");
        A("CMB", "Colombo",          "Bandaranaike International",  "LK");
        A("KTM", "Kathmandu",        "Tribhuvan International",     "NP");
        A("MLE", "Male",             "Velana International",        "MV");
        // Ends the South Asia group; each code here must differ from every other code in the list,
        // or the later entry replaces the earlier one.
        A("KBL", "Kabul",            "Kabul International",         "AF");

        // Southeast & East Asia
        A("SIN", "Singapore",        "Changi",                    "SG");
        A("KUL", "Kuala Lumpur",     "Kuala Lumpur International","MY");
        A("BKK", "Bangkok",          "Suvarnabhumi",              "TH");
        // DMK and BKK both map to Bangkok; a lookup by either code returns its own Place.
        A("DMK", "Bangkok",          "Don Mueang",                "TH");
        A("HKT", "Phuket",           "Phuket International",      "TH");
        A("CGK", "Jakarta",          "Soekarno-Hatta International","ID");
        A("DPS", "Bali",             "Ngurah Rai International", "ID");
        A("MNL", "Manila",           "Ninoy Aquino International","PH");
        A("CEB", "Cebu",             "Mactan-Cebu International",  "PH");
        A("HKG", "Hong Kong",        "Hong Kong International",   "HK");
        A("PEK", "Beijing",          "Capital International",       "CN");
        // PKX sits alongside PEK under Beijing; the same pattern appears for Tokyo with NRT and
        // HND further down.
        A("PKX", "Beijing",          "Daxing International",        "CN");
        A("PVG", "Shanghai",         "Pudong International",       "CN");
        A("CAN", "Guangzhou",        "Baiyun International",       "CN");
        A("SZX", "Shenzhen",         "Bao'an International",       "CN");
        A("NRT", "Tokyo",            "Narita International",       "JP");
        A("HND", "Tokyo",            "Haneda",                     "JP");
        A("KIX", "Osaka",            "Kansai International",       "JP");
        A("ICN", "Seoul",            "Incheon International",      "KR");
        A("SGN", "Ho Chi Minh City", "Tan Son Nhat International", "VN");
        A("HAN", "Hanoi",            "Noi Bai International",      "VN");

        // Central Asia & Caucasus
        A("TAS", "Tashkent",         "Tashkent International",     "UZ");
        A("ALA", "Almaty",           "Almaty International",       "KZ");
        A("GYD", "Baku",             "Heydar Aliyev International","AZ");
        A("TBS", "Tbilisi",          "Tbilisi International",      "GE");
        // Ends the Central Asia and Caucasus group.
        A("EVN", "Yerevan",          "Zvartnots International",    "AM");

        // Africa (south of Sahara)
        A("ADD", "Addis Ababa",      "Bole International",             "ET");
        A("NBO", "Nairobi",          "Jomo Kenyatta International",    "KE");
        A("JNB", "Johannesburg",     "O. R. Tambo International",      "ZA");
        A("CPT", "Cape Town",        "Cape Town International",        "ZA");
        A("LOS", "Lagos",            "Murtala Muhammed International", "NG");
        A("ABV", "Abuja",            "Nnamdi Azikiwe International",  "NG");
        A("ACC", "Accra",            "Kotoka International",           "GH");
        A("DAR", "Dar es Salaam",    "Julius Nyerere International",  "TZ");
        A("EBB", "Entebbe",          "Entebbe International",         "UG");
        A("MGQ", "Mogadishu",        "Aden Adde International",        "SO");
        A("JIB", "Djibouti",         "Djibouti-Ambouli International", "DJ");
        A("ASM", "Asmara",           "Asmara International",          "ER");
        A("DKR", "Dakar",            "Blaise Diagne International",    "SN");
        A("MRU", "Mauritius",        "Sir Seewoosagur Ramgoolam International","MU");
        // Ends the Africa group; these country codes follow the same two-letter form as the rest.
        A("SEZ", "Mahe",             "Seychelles International",      "SC");

        // Europe
        A("LHR","London","Heathrow","GB"); A("LGW","London","Gatwick","GB");
        A("STN","London","Stansted","GB"); A("MAN","Manchester","Manchester","GB");
        A("BHX","Birmingham","Birmingham","GB"); A("EDI","Edinburgh","Edinburgh","GB");
        A("GLA","Glasgow","Glasgow","GB"); A("DUB","Dublin","Dublin","IE");

        A("CDG","Paris","Charles de Gaulle","FR");
        A("ORY","Paris","Orly","FR");
        A("NCE","Nice","Cote d'Azur","FR");
        A("LYS","Lyon","Saint-Exupery","FR");

        A("FRA","Frankfurt","Frankfurt","DE");
        A("MUC","Munich","Munich","DE");
        A("BER","Berlin","Brandenburg","DE");
        A("DUS","Dusseldorf","Dusseldorf","DE");
        // Ends the Germany block; the blank lines between country blocks in this section only aid
        // reading.
        A("HAM","Hamburg","Hamburg","DE");

        A("AMS","Amsterdam","Schiphol","NL");
        A("BRU","Brussels","Brussels","BE");
        A("ZRH","Zurich","Zurich","CH");
        A("GVA","Geneva","Geneva","CH");
        A("VIE","Vienna","Vienna International","AT");

        A("FCO","Rome","Fiumicino","IT");
        A("MXP","Milan","Malpensa","IT");
        A("VCE","Venice","Marco Polo","IT");

        A("MAD","Madrid","Adolfo Suarez Madrid-Barajas","ES");
        A("BCN","Barcelona","El Prat","ES");
        A("AGP","Malaga","Malaga-Costa del Sol","ES");

        A("LIS","Lisbon","Humberto Delgado","PT");
        A("ATH","Athens","Athens International","GR");
        A("CPH","Copenhagen","Kastrup","DK");
        A("ARN","Stockholm","Arlanda","SE");
        A("OSL","Oslo","Gardermoen","NO");
        A("HEL","Helsinki","Helsinki-Vantaa","FI");
        A("WAW","Warsaw","Chopin","PL");
        A("PRG","Prague","Vaclav Havel","CZ");
        A("BUD","Budapest","Ferenc Liszt International","HU");
        A("OTP","Bucharest","Henri Coanda International","RO");
        // Last of the mainland Europe entries before the Balkans and the Mediterranean islands.
        A("SVO","Moscow","Sheremetyevo","RU");

        A("SJJ","Sarajevo","Sarajevo International","BA");
        A("TIA","Tirana","Tirana International","AL");

        // Mediterranean islands
        A("LCA","Larnaca","Larnaca International","CY");
        A("MLA","Malta","Malta International","MT");

        // Americas
        A("JFK","New York","John F. Kennedy International","US");
        A("EWR","Newark","Newark Liberty International","US");
        A("IAD","Washington","Dulles International","US");
        A("ORD","Chicago","O'Hare International","US");
        A("LAX","Los Angeles","Los Angeles International","US");
        A("SFO","San Francisco","San Francisco International","US");
        A("IAH","Houston","George Bush Intercontinental","US");
        A("DFW","Dallas","Dallas/Fort Worth International","US");
        A("ATL","Atlanta","Hartsfield-Jackson","US");
        A("BOS","Boston","Logan International","US");
        A("MIA","Miami","Miami International","US");
        A("SEA","Seattle","Seattle-Tacoma International","US");

        A("YYZ","Toronto","Pearson International","CA");
        A("YUL","Montreal","Trudeau International","CA");
        // Canadian entries use the country code "CA", which is separate from the airline code "CA"
        // because airports and airlines live in different maps.
        A("YVR","Vancouver","Vancouver International","CA");

        A("GRU","Sao Paulo","Guarulhos International","BR");
        A("MEX","Mexico City","Benito Juarez International","MX");

        // Oceania
        A("SYD","Sydney","Kingsford Smith","AU");
        A("MEL","Melbourne","Tullamarine","AU");
        A("PER","Perth","Perth","AU");
        // Last entry; new airports can be appended anywhere in the method, since order has no
        // effect on lookups.
        A("AKL","Auckland","Auckland","NZ");

        // The returned dictionary becomes the cached _airports map, so its contents are fixed for
        // the rest of the process.
        return d;
    }

    /// <summary>
    /// The readonly modifier stops the field from being given a new array, but the elements can
    /// still be replaced. Airline reads this array only once, when it builds its map. A Prefix of
    /// "" marks carriers listed without a ticket prefix. Codes must be unique and upper-case so
    /// that the case-sensitive map built from them can be matched by the uppercased input.
    /// </summary>
    public static readonly AirlineRef[] Airlines = new[]
    {
        new AirlineRef("SV","Saudia",                  "065"),
        new AirlineRef("XY","flynas",                  ""),
        new AirlineRef("F3","flyadeal",                ""),
        new AirlineRef("EK","Emirates",                "176"),
        new AirlineRef("FZ","flydubai",                "141"),
        new AirlineRef("EY","Etihad Airways",          "607"),
        new AirlineRef("G9","Air Arabia",              "514"),
        new AirlineRef("QR","Qatar Airways",           "157"),
        new AirlineRef("GF","Gulf Air",                "072"),
        new AirlineRef("WY","Oman Air",                "910"),
        new AirlineRef("OV","SalamAir",                ""),
        new AirlineRef("KU","Kuwait Airways",          "229"),
        new AirlineRef("J9","Jazeera Airways",         ""),
        new AirlineRef("RJ","Royal Jordanian",         "512"),
        new AirlineRef("ME","Middle East Airlines",    "076"),
        new AirlineRef("MS","EgyptAir",                "077"),
        new AirlineRef("TK","Turkish Airlines",        "235"),
        new AirlineRef("PC","Pegasus Airlines",        ""),
        new AirlineRef("PK","Pakistan International Airlines","214"),
        new AirlineRef("AI","Air India",               "098"),
        new AirlineRef("6E","IndiGo",                  ""),
        new AirlineRef("UL","SriLankan Airlines",      "603"),
        new AirlineRef("BG","Biman Bangladesh Airlines","997"),
        new AirlineRef("PR","Philippine Airlines",     "079"),
        new AirlineRef("GA","Garuda Indonesia",        "126"),
        new AirlineRef("MH","Malaysia Airlines",       "232"),
        new AirlineRef("SQ","Singapore Airlines",      "618"),
        new AirlineRef("TG","Thai Airways",            "217"),
        new AirlineRef("CX","Cathay Pacific",          "160"),
        new AirlineRef("JL","Japan Airlines",          "131"),
        new AirlineRef("NH","All Nippon Airways",      "205"),
        new AirlineRef("KE","Korean Air",              "180"),
        new AirlineRef("OZ","Asiana Airlines",         "988"),
        new AirlineRef("CA","Air China",               "999"),
        new AirlineRef("MU","China Eastern Airlines",  "781"),
        new AirlineRef("CZ","China Southern Airlines", "784"),
        new AirlineRef("ET","Ethiopian Airlines",      "071"),
        new AirlineRef("KQ","Kenya Airways",           "706"),
        new AirlineRef("SA","South African Airways",   "083"),
        new AirlineRef("LH","Lufthansa",               "220"),
        new AirlineRef("BA","British Airways",         "125"),
        new AirlineRef("AF","Air France",              "057"),
        new AirlineRef("KL","KLM",                     "074"),
        new AirlineRef("LX","Swiss",                   "724"),
        new AirlineRef("OS","Austrian Airlines",       "257"),
        new AirlineRef("AZ","ITA Airways",             "055"),
        new AirlineRef("IB","Iberia",                  "075"),
        new AirlineRef("LO","LOT Polish Airlines",     "080"),
        new AirlineRef("A3","Aegean Airlines",         "390"),
        new AirlineRef("SU","Aeroflot",                "555"),
        new AirlineRef("AA","American Airlines",       "001"),
        new AirlineRef("UA","United Airlines",         "016"),
        new AirlineRef("DL","Delta Air Lines",         "006"),
        new AirlineRef("AC","Air Canada",              "014"),
        new AirlineRef("QF","Qantas",                  "081"),
        new AirlineRef("NZ","Air New Zealand",         "086"),
    };
}

/// <summary>A built-in airport: IATA code, city, airport name, country code.</summary>
public sealed record Place(string Code, string City, string Name, string Country);

/// <summary>A built-in airline: IATA code, name, 3-digit ticket prefix ("" for low-cost carriers).</summary>
public sealed record AirlineRef(string Code, string Name, string Prefix);
