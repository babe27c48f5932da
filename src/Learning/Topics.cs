/*
 * Holds a fixed, in-memory catalogue of Swedish learning topics about network protocols and the
 * NetLens tool, and looks one up either by its id or by the filter keyword of a decoded packet
 * layer. ForLayer turns a layer keyword into a topic id with a switch and hands that id to Find.
 * Find scans the All list for the entry whose Id matches exactly. Some keywords share a topic:
 * "icmp" and "icmpv6" both lead to "icmp", and "dns" and "llmnr" both lead to "dns". Any keyword
 * outside the switch gives null. All is built once, when the class is first used, and is exposed
 * only as a read-only list, so lookups need no particular call order.
 */
namespace NetLens.Learning;

/// <summary>
/// Static holder of the topic catalogue and its two lookups, with no instances. ForLayer and Find
/// are expression-bodied methods that read All only when they are called, not when the class
/// initialises. The textual order of the members therefore does not matter: the list is always in
/// place before the first lookup runs.
/// </summary>
public static class Topics
{
    /// <summary>Ämne som ligger närmast just det här paketet, om det finns något.</summary>
    public static Topic? ForLayer(string filterKeyword) => filterKeyword switch
    {
        "eth" => Find("ethernet"),
        "arp" => Find("arp"),
        "ipv4" => Find("ipv4"),
        "ipv6" => Find("ipv6"),
        "icmp" or "icmpv6" => Find("icmp"),
        "tcp" => Find("tcp"),
        "udp" => Find("udp"),
        "dns" or "llmnr" => Find("dns"),
        "mdns" => Find("mdns"),
        "dhcp" => Find("dhcp"),
        "http" => Find("http"),
        "tls" => Find("tls"),
        _ => null,
    };

    /// <summary>
    /// Returns the first topic whose Id equals id under ordinary string equality, which is ordinal
    /// and case-sensitive. For example, "dns" finds the DNS topic, while "DNS" or " dns" finds
    /// nothing and returns null. The scan is linear over the eighteen entries. Every Id in the list
    /// is distinct, so the first match is also the only one. ForLayer relies on this method, and
    /// each id it passes ("ethernet", "arp", "ipv4", "ipv6", "icmp", "tcp", "udp", "dns", "mdns",
    /// "dhcp", "http", "tls") exists in All, so its named branches currently never come back null.
    /// </summary>
    public static Topic? Find(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// The catalogue, in list order: three "Grunder" entries, thirteen "Protokoll" entries and two
    /// "NetLens" entries. Each entry is built positionally from: an id, a category, a title, a
    /// one-line summary, body paragraphs, a list of (term, explanation) pairs and a list of (filter
    /// text, description) pairs. These are followed by a short key that is "http", "arp", "ping",
    /// "dns", "dhcp", "tls" or null, and a flag that is true for the first entry only. That key is
    /// not always a topic id, since "ping" matches no Id. Ids must stay unique and keep matching
    /// the strings ForLayer passes, otherwise its lookups yield null without any error.
    /// </summary>
    public static IReadOnlyList<Topic> All { get; } =
    [
        new("lager", "Grunder", "Hur ett paket är uppbyggt",
            "Ett paket är som kuvert i kuvert – varje lager har sin uppgift.",
            [
                "Allt som skickas i ett nätverk delas upp i paket. Varje paket består av flera lager som ligger utanpå varandra, ungefär som ett brev i ett kuvert som ligger i ett paket som ligger i en postsäck. Varje lager har ett huvud (header) med adresser och annan information, och sedan kommer nästa lager inuti.",
                "Längst ut ligger länklagret (Ethernet), som tar paketet till nästa enhet i samma nät – till exempel från datorn till routern. Inuti ligger IP, som tar paketet hela vägen över internet. Sedan TCP eller UDP, som talar om vilket program på mottagaren paketet ska till (porten). Innerst ligger själva datat: en webbsida, ett DNS-svar, en bit av en film.",
                "Det är exakt så NetLens visar paketen i detaljträdet: överst ramen, sedan Ethernet, IP, TCP/UDP och sist protokollet med datat. Klicka på ett lager så markeras dess byte i hexvyn – då ser du hur huvudena ligger efter varandra i paketet.",
            ],
            [
                ("Huvud (header)", "Början av ett lager med adresser, längder och flaggor. Varje lager lägger till sitt eget."),
                ("Last (payload)", "Det som ligger inuti ett lager – nästa lager eller själva datat."),
                ("Inkapsling", "Att lägga ett lager inuti ett annat. Avsändaren lägger på lagren uppifrån och ned, mottagaren packar upp dem nedifrån och upp."),
                ("OSI-modellen", "En vanlig modell med sju lager. I praktiken räcker fyra: länk (Ethernet/Wi-Fi), nät (IP), transport (TCP/UDP) och applikation (HTTP, DNS …)."),
            ],
            [
                ("tcp och http", "Okrypterad webbtrafik – alla fyra lagren syns tydligt"),
                ("udp och dns", "Namnuppslag – ett litet och lättläst paket"),
            ],
            "http", true),

        new("adresser", "Grunder", "MAC-adresser, IP-adresser och portar",
            "Tre sorters adresser som tillsammans hittar rätt program på rätt dator.",
            [
                "MAC-adressen sitter i nätverkskortet och används bara inom det lokala nätet – mellan datorn och routern, eller mellan två enheter hemma. Den ser ut som a4:83:e7:12:34:56, och de tre första byten berättar vem som tillverkat kortet.",
                "IP-adressen tar paketet hela vägen fram, genom routrar och över internet. Hemma har enheterna privata adresser som 192.168.1.20; routern byter ut dem mot din offentliga adress när trafiken går ut på internet (NAT).",
                "Porten talar om vilket program på datorn paketet ska till. En webbserver lyssnar på port 443 (HTTPS), en DNS-server på 53. Datorn själv använder en slumpad hög port för varje anslutning, så att svaren hittar tillbaka till rätt program – det är så NetLens kan visa vilket program som står för trafiken.",
            ],
            [
                ("MAC-adress", "48 bitar, skrivs som sex par hex-siffror. Bara inom det lokala nätet."),
                ("Privat (slumpad) MAC", "Mobiler och datorer hittar ofta på en egen MAC-adress per Wi-Fi-nät, för integritetens skull. Känns igen på att andra tecknet är 2, 6, A eller E."),
                ("IPv4-adress", "Fyra tal 0–255, t.ex. 192.168.1.20. Privata nät: 10.x, 172.16–31.x och 192.168.x."),
                ("Port", "0–65535. Under 1024 är kända tjänster, högre portar används av klienter."),
                ("NAT", "Routern låter alla enheter hemma dela på en offentlig IP-adress."),
            ],
            [
                ("eth.addr == ff:ff:ff:ff:ff:ff", "Allt som skickas till alla (broadcast)"),
                ("ip.addr == 192.168.1.0/24", "Trafik i hemnätet (ändra till ditt nät)"),
                ("port == 443", "HTTPS"),
            ],
            "arp", false),

        new("egen-trafik", "Grunder", "Varför ser jag bara min egen trafik?",
            "Switchar och Wi-Fi skickar bara paketen dit de ska.",
            [
                "I ett modernt hemnät skickar switchen (som ofta sitter i routern) varje paket bara till den port där mottagaren finns. Din dator får därför sina egna paket, plus broadcast och multicast som alla får – men inte trafiken mellan mobilen och TV:n.",
                "I Wi-Fi är det likadant i praktiken: trafiken till andra enheter är krypterad med deras egna nycklar, och Windows nätverkskort lämnar bara över det som är till datorn. Wi-Fi-kort i Windows kan dessutom sällan sättas i övervakningsläge (monitor mode).",
                "Vill du se all trafik i nätet finns tre vägar: port-spegling i en hanterad switch (all trafik på en port kopieras till datorn), fångst direkt på routern (vissa routrar kan spara pcap-filer som NetLens öppnar), eller att låta trafiken gå via datorn. Men för att förstå vad den egna datorn gör – vilka program som pratar med vem – räcker det NetLens ser.",
            ],
            [
                ("Broadcast", "Skickas till alla i nätet (ff:ff:ff:ff:ff:ff), t.ex. ARP-frågor och DHCP."),
                ("Multicast", "Skickas till en grupp, t.ex. mDNS (224.0.0.251) och SSDP (239.255.255.250)."),
                ("Port-spegling", "En switchfunktion som kopierar all trafik från en port till en annan."),
                ("Promiskuöst läge", "Nätverkskortet tar emot allt det ser, även paket till andra. Gör liten skillnad i ett switchat nät."),
            ],
            [
                ("broadcast eller multicast", "Det du ser från andra enheter i nätet"),
                ("inte broadcast och inte multicast", "Bara den här datorns egen trafik"),
            ],
            null, false),

        new("ethernet", "Protokoll", "Ethernet",
            "Länklagret – från en enhet till nästa i samma nät.",
            [
                "Ethernet är det yttersta lagret i nästan alla paket NetLens visar – även för Wi-Fi, eftersom Windows lämnar Wi-Fi-trafiken som Ethernet-ramar. Huvudet är bara 14 byte: mottagarens MAC-adress, avsändarens MAC-adress och en typ som talar om vad som kommer härnäst.",
                "Ett paket till en webbplats på internet har alltid routerns MAC-adress som mål – det är ju routern som ska ta det vidare. Därför ser du samma mål-MAC på nästan all internettrafik, medan IP-adressen skiftar.",
            ],
            [
                ("Typ (EtherType)", "0x0800 = IPv4, 0x86DD = IPv6, 0x0806 = ARP, 0x888E = Wi-Fi-inloggning (EAPOL)."),
                ("VLAN-tagg", "Fyra extra byte som talar om vilket virtuellt nät ramen hör till."),
                ("OUI", "MAC-adressens tre första byte – tillverkarkoden. NetLens visar tillverkaren på sidan Enheter."),
                ("Minsta längd", "En Ethernet-ram är minst 60 byte. Kortare paket fylls ut med nollor."),
            ],
            [
                ("eth.dst == ff:ff:ff:ff:ff:ff", "Broadcast"),
                ("vlan", "VLAN-taggade ramar"),
                ("eapol", "Wi-Fi-inloggningen (WPA)"),
            ],
            "arp", false),

        new("arp", "Protokoll", "ARP – vem har adressen?",
            "Hur en enhet hittar MAC-adressen som hör till en IP-adress.",
            [
                "Innan datorn kan skicka ett paket till routern (192.168.1.1) måste den veta routerns MAC-adress. Den ropar därför ut till alla: \"Vem har 192.168.1.1? Svara 192.168.1.20.\" Routern svarar direkt till datorn: \"192.168.1.1 finns på 04:42:1a:aa:bb:cc.\" Svaret sparas i ARP-tabellen en stund (kommandot arp -a i Windows visar den).",
                "ARP har ingen säkerhet – vem som helst kan svara. Det utnyttjas vid ARP-förfalskning: en enhet påstår att den är routern, och då går trafiken via den. NetLens varnar om en IP-adress plötsligt byter MAC-adress, särskilt routerns.",
            ],
            [
                ("Förfrågan (1)", "Skickas till alla: vem har den här IP-adressen?"),
                ("Svar (2)", "Skickas direkt till den som frågade."),
                ("Gratuitous ARP", "En enhet meddelar sin egen adress utan att någon frågat – t.ex. när den ansluter."),
                ("Adresskontroll", "En fråga från 0.0.0.0: \"är den här adressen upptagen?\" innan en enhet börjar använda den."),
            ],
            [
                ("arp", "All ARP-trafik"),
                ("arp och broadcast", "Bara frågorna"),
            ],
            "arp", false),

        new("ipv4", "Protokoll", "IPv4",
            "Adresserna som tar paketet hela vägen fram.",
            [
                "IP-huvudet innehåller avsändarens och mottagarens IP-adress och några fält som styr resan. Det viktigaste att känna till är TTL – livslängden – som minskar med ett i varje router. När den når noll kastas paketet, så att paket inte kan cirkulera för evigt.",
                "TTL avslöjar också en del: Windows börjar på 128, Linux, Android, macOS och iOS på 64, och nätutrustning ofta på 255. Ett svar med TTL 117 kommer alltså troligen från en Windows-server elva routrar bort, och ett med TTL 52 från en Linuxserver tolv routrar bort. Det går inte att veta säkert, men det är en bra ledtråd.",
            ],
            [
                ("TTL", "Livslängd: minskar i varje router. Startvärdet ger en ledtråd om systemet."),
                ("Protokoll", "Vad som kommer härnäst: 6 = TCP, 17 = UDP, 1 = ICMP."),
                ("DF (får inte fragmenteras)", "Paketet får inte delas upp. Används för att hitta största möjliga paketstorlek (MTU)."),
                ("Kontrollsumma", "Kontroll av huvudet. Ser ofta fel ut i egna utgående paket eftersom nätverkskortet räknar ut den efter fångsten."),
            ],
            [
                ("ip.addr == 192.168.1.1", "Allt till och från routern (ändra adressen)"),
                ("ttl < 64", "Paket som gått genom många routrar"),
                ("ipv4 och inte tcp och inte udp", "Övrigt i IPv4, t.ex. ICMP och IGMP"),
            ],
            "ping", false),

        new("ipv6", "Protokoll", "IPv6",
            "Efterträdaren till IPv4 – med långa adresser och utan NAT.",
            [
                "IPv6-adresser är 128 bitar och skrivs i hex med kolon, t.ex. 2a02:aa1:1234::20. Det finns så många att varje enhet kan få en egen offentlig adress – ingen NAT behövs. Adresser som börjar med fe80:: gäller bara det lokala nätet och finns alltid, även när internetleverantören inte erbjuder IPv6.",
                "IPv6 har inte ARP. I stället används ICMPv6: grannfråga och grannsvar (\"vem har adressen?\") och routerannonser där routern talar om vilket nätprefix som gäller, så att enheterna kan skapa sina egna adresser.",
            ],
            [
                ("Länklokal adress (fe80::)", "Fungerar bara i det egna nätet. Alla IPv6-enheter har en."),
                ("Hopgräns", "Samma som TTL i IPv4."),
                ("Grannfråga/grannsvar", "IPv6:s motsvarighet till ARP."),
                ("Routerannons", "Routern talar om prefix och standardgateway."),
            ],
            [
                ("ipv6", "All IPv6-trafik"),
                ("icmpv6", "Grannfrågor och routerannonser"),
            ],
            null, false),

        new("icmp", "Protokoll", "ICMP – ping och felmeddelanden",
            "Kontrollmeddelanden mellan enheter. Ping och traceroute bygger på dem.",
            [
                "När du kör ping skickar datorn ett ICMP-paket av typen \"echo request\" och väntar på ett \"echo reply\". Tiden däremellan är svarstiden. Windows skickar 32 byte data: alfabetet abcdefghijklmnopqrstuvw och sedan abcdefghi – titta i hexvyn i exemplet.",
                "ICMP används också för felmeddelanden: \"porten kan inte nås\" när ingen lyssnar, och \"TTL överskriden\" när ett paket dött på vägen. Det sista är vad traceroute använder – den skickar paket med TTL 1, 2, 3 … och ser vilken router som svarar för varje steg.",
            ],
            [
                ("Typ 8 / typ 0", "Ping-förfrågan / ping-svar."),
                ("Typ 3", "Kan inte nås. Kod 3 = porten är stängd, kod 4 = paketet för stort men DF satt."),
                ("Typ 11", "TTL överskriden – grunden för traceroute."),
                ("Sekvensnummer", "Räknas upp för varje ping så att svaren kan paras ihop med frågorna."),
            ],
            [
                ("icmp", "Ping och felmeddelanden"),
                ("icmp och info innehaller \"kan inte nås\"", "Felmeddelanden"),
            ],
            "ping", false),

        new("tcp", "Protokoll", "TCP – pålitliga anslutningar",
            "Handskakning, sekvensnummer och omsändningar.",
            [
                "TCP ser till att data kommer fram helt och i rätt ordning. En anslutning börjar med trevägshandskakningen: klienten skickar SYN, servern svarar SYN, ACK och klienten bekräftar med ACK. Sedan numreras varje byte med ett sekvensnummer, och mottagaren kvitterar det den fått.",
                "Tappas ett paket märker avsändaren det – kvittensen uteblir – och skickar om. Många omsändningar betyder att något på vägen tappar paket: svag Wi-Fi-signal, en överbelastad länk eller dålig kabel. NetLens varnar när mer än fem procent av datat i en anslutning skickats om.",
                "Anslutningen avslutas med FIN åt båda hållen, eller abrupt med RST – till exempel när ingen lyssnar på porten eller en brandvägg stoppar anslutningen. Högerklicka på ett TCP-paket och välj Följ TCP-ström för att se hela samtalet som text.",
            ],
            [
                ("SYN", "Begär en ny anslutning."),
                ("ACK", "Kvittens – kvittensnumret talar om nästa byte som väntas."),
                ("FIN / RST", "Avslutar snällt / bryter direkt."),
                ("Fönster", "Hur mycket som får skickas innan kvittens krävs. Styr hur snabbt en anslutning kan gå."),
                ("Omsändning", "Data som skickas en gång till för att den inte kvitterades."),
            ],
            [
                ("tcp.flaggor.syn och inte tcp.flaggor.ack", "Nya anslutningar"),
                ("tcp.flaggor.rst", "Avbrutna anslutningar"),
                ("tcp.port == 443", "HTTPS"),
            ],
            "http", false),

        new("udp", "Protokoll", "UDP – snabbt och enkelt",
            "Inga anslutningar och inga omsändningar.",
            [
                "UDP skickar bara iväg paketet. Ingen handskakning, ingen kvittens och ingen omsändning – huvudet är bara 8 byte med portar, längd och kontrollsumma. Det passar när fart är viktigare än att varje paket kommer fram: DNS, videosamtal, spel, strömmad video och tidssynkronisering.",
                "Behövs pålitlighet sköter programmet det själv. QUIC – som används för HTTP/3 av YouTube, Google och många andra – är ett exempel: det går över UDP men har egen kryptering och omsändning.",
            ],
            [
                ("Källport / målport", "Samma som i TCP: vilket program som ska ha paketet."),
                ("Längd", "UDP-huvudet (8 byte) plus data."),
                ("Vanliga portar", "53 = DNS, 67/68 = DHCP, 123 = NTP, 443 = QUIC, 5353 = mDNS, 1900 = SSDP."),
            ],
            [
                ("udp", "All UDP-trafik"),
                ("udp och inte dns och inte quic", "Övrig UDP, t.ex. spel och videosamtal"),
            ],
            "dns", false),

        new("dns", "Protokoll", "DNS – namn blir adresser",
            "Telefonkatalogen som översätter youtube.com till en IP-adress.",
            [
                "Innan webbläsaren kan ansluta till youtube.com måste den veta adressen. Datorn frågar sin DNS-server – oftast routern – och får svar på några millisekunder. Frågan och svaret har samma transaktions-id, så att datorn vet vilket svar som hör till vilken fråga.",
                "Svaret kan innehålla flera steg: youtube.com är ett alias (CNAME) för youtube-ui.l.google.com, som har adressen 142.250.74.110. NetLens kommer ihåg svaren och visar sedan namnet i stället för adressen i kolumnerna Källa och Mål. På sidan Statistik finns en DNS-logg med svarstider.",
                "Svarskod 3 betyder att namnet inte finns – vanligt för felstavningar och för reklam som blockeras av en DNS-spärr. DNS är oftast okrypterat, så den som ser trafiken ser vilka namn du slår upp.",
            ],
            [
                ("A / AAAA", "IPv4- respektive IPv6-adressen för ett namn."),
                ("CNAME", "Namnet är ett alias för ett annat namn."),
                ("TTL", "Hur länge svaret får sparas innan det måste frågas om."),
                ("Svarskod 3 (NXDOMAIN)", "Namnet finns inte."),
                ("Rekursion", "Servern letar upp svaret åt klienten genom att fråga andra servrar."),
            ],
            [
                ("dns", "Alla namnuppslag"),
                ("dns.namn innehaller \"google\"", "Uppslag om Google"),
                ("dns och info innehaller \"finns inte\"", "Namn som inte finns"),
            ],
            "dns", false),

        new("dhcp", "Protokoll", "DHCP – en adress när du ansluter",
            "Discover, Offer, Request, ACK – fyra steg till en IP-adress.",
            [
                "När en mobil ansluter till Wi-Fi har den ingen IP-adress. Den ropar ut till alla (Discover), routern erbjuder en adress (Offer), mobilen tackar ja (Request) och routern bekräftar (ACK). I samma svar får mobilen nätmask, router, DNS-servrar och hur länge adressen gäller.",
                "Mobilen berättar ofta sitt namn i DHCP – det är därifrån routern och NetLens får namn som \"Elins-iPhone\". DHCP är broadcast, så det syns även från andra enheter i nätet. Därför lär sig NetLens namnen på enheterna efter hand.",
            ],
            [
                ("Discover → Offer → Request → ACK", "De fyra stegen."),
                ("Lånetid", "Hur länge adressen gäller. Enheten förnyar den halvvägs."),
                ("Tillval 12", "Enhetens namn."),
                ("Tillval 55", "Vad enheten vill veta. Listan skiljer sig mellan Windows, iPhone och Android."),
            ],
            [
                ("dhcp", "All DHCP-trafik"),
                ("dhcp och info innehaller \"ACK\"", "Tilldelade adresser"),
            ],
            "dhcp", false),

        new("mdns", "Protokoll", "mDNS och SSDP – prylar som hittar varandra",
            "Hur skrivare, Chromecast, AirPlay och smarta högtalare dyker upp av sig själva.",
            [
                "mDNS (Bonjour) är DNS utan server: enheterna frågar alla i nätet på multicastadressen 224.0.0.251 och svarar själva. \"Finns det någon skrivare här?\" – \"Ja, jag heter Brother-HL-L2350 och nås på 192.168.1.40.\" Namnen slutar på .local.",
                "SSDP är UPnP:s motsvarighet på 239.255.255.250: TV-apparater, mediaspelare och routrar annonserar sig och svarar på sökningar. Båda syns från alla enheter i nätet, så de är den största källan till \"bakgrundsbrus\" i en fångst – och till enhetsnamnen på sidan Enheter.",
            ],
            [
                ("224.0.0.251:5353", "mDNS."),
                ("239.255.255.250:1900", "SSDP / UPnP."),
                ("_googlecast._tcp", "Exempel på en tjänst som annonseras med mDNS (Chromecast)."),
            ],
            [
                ("mdns", "mDNS"),
                ("ssdp", "UPnP-enheter"),
                ("inte mdns och inte ssdp och inte llmnr", "Dölj bruset"),
            ],
            null, false),

        new("http", "Protokoll", "HTTP – webben utan kryptering",
            "Allt syns i klartext – därför används nästan alltid HTTPS i dag.",
            [
                "HTTP är text. Webbläsaren skickar en förfrågan (\"GET /index.html HTTP/1.1\" och några rubriker som Host och User-Agent) och servern svarar med en statusrad (\"HTTP/1.1 200 OK\"), rubriker och sedan sidan. Öppna exemplet och välj Följ TCP-ström så ser du alltihop som text.",
                "Eftersom allt syns kan den som ser trafiken läsa sidor, kakor och lösenord. Okrypterad HTTP i ett hemnät kommer oftast från routerns inställningssida, skrivare, kameror eller äldre prylar. NetLens varnar om inloggningsuppgifter skickas i klartext.",
            ],
            [
                ("Metod", "GET hämtar, POST skickar data."),
                ("Statuskod", "200 = OK, 301/302 = flyttad, 404 = finns inte, 500 = serverfel."),
                ("Host", "Vilken webbplats på servern som efterfrågas."),
                ("Authorization", "Inloggningsuppgifter – kan läsas av alla i okrypterad HTTP."),
            ],
            [
                ("http", "Okrypterad webbtrafik"),
                ("http.vard innehaller \"192.168\"", "Prylar i hemnätet med webbgränssnitt"),
            ],
            "http", false),

        new("tls", "Protokoll", "TLS och HTTPS – krypterad trafik",
            "Vad som syns, och vad som inte syns, när trafiken är krypterad.",
            [
                "Nästan all webbtrafik är krypterad med TLS. Efter TCP-handskakningen skickar webbläsaren en Client Hello med vilka krypteringar den klarar och – oftast okrypterat – vilken webbplats den vill nå (servernamnet, SNI). Därefter förhandlas nycklar och sedan är allt krypterat.",
                "Det betyder att NetLens kan se vem datorn pratar med (IP-adress, servernamn från SNI och DNS), när och hur mycket – men inte vad: inte sidorna, sökningarna eller lösenorden. Följer du en TLS-ström ser du bara krypterade byte.",
                "För trafik från din egen webbläsare går det att få fram innehållet: Chrome, Edge och Firefox kan spara sina sessionsnycklar i en fil (miljövariabeln SSLKEYLOGFILE). Tryck på Starta webbläsare för HTTPS (på sidan Start eller i Följ ström), fånga trafiken och surfa i det nya fönstret – då visar Följ ström förfrågningar och svar i klartext. Andra enheters trafik, och program som inte sparar nycklar, går inte att läsa – och det är precis så det ska vara.",
            ],
            [
                ("Client Hello", "Första meddelandet: krypteringar och servernamn (SNI)."),
                ("SNI", "Servernamnet – syns oftast okrypterat."),
                ("Krypterad data (posttyp 23)", "Allt efter handskakningen."),
                ("Certifikat", "Bevisar att servern är den den säger. I TLS 1.3 krypterat."),
                ("Sessionsnycklar", "Nycklarna för en enda anslutning. Med dem kan just den anslutningen dekrypteras – inget annat."),
            ],
            [
                ("tls.sni", "Alla Client Hello med servernamn"),
                ("tls.sni innehaller \"youtube\"", "Anslutningar till YouTube"),
            ],
            "tls", false),

        new("quic", "Protokoll", "QUIC – HTTP/3 över UDP",
            "Snabbare uppkoppling, men nästan allt är krypterat från början.",
            [
                "QUIC går över UDP port 443 och används av YouTube, Google, Facebook och många CDN. Det kombinerar det TCP och TLS gör i ett och kan börja skicka data snabbare. Allt utom några få fält är krypterat – även det som i TCP syns i klartext, som sekvensnummer.",
                "Om du ser mycket UDP till port 443 är det QUIC. Webbläsaren faller tillbaka till vanlig TCP och TLS om QUIC blockeras.",
            ],
            [
                ("UDP 443", "QUIC."),
                ("Långt huvud / kort huvud", "Används i början av anslutningen / därefter."),
            ],
            [
                ("quic", "All QUIC-trafik"),
                ("quic och program == \"chrome\"", "Chrome via QUIC"),
            ],
            null, false),

        new("filter", "NetLens", "Filtrera paketen",
            "Hitta rätt paket bland tusentals – på svenska eller engelska.",
            [
                "Skriv ett filter i rutan ovanför paketlistan. Den blir grön när filtret är giltigt och röd med en förklaring när det inte är det. Filtret används när du slutar skriva en kort stund eller trycker Enter; Esc rensar. Medan du skriver föreslås fält – välj med piltangenterna och Tab.",
                "Enklast är att högerklicka: på ett fält i detaljträdet (Filtrera på detta, Uteslut detta) eller på ett paket i listan (konversationen, källan, målet, protokollet). Under knappen Filter finns exempel och dina sparade filter.",
            ],
            [
                ("och / eller / inte", "Kombinerar villkor: dns och inte mdns. Engelska and/or/not fungerar också."),
                ("== != < > <= >=", "Jämför värden: langd > 1000."),
                ("innehaller", "Texten finns i fältet: dns.namn innehaller \"google\"."),
                ("i { }", "Något av flera värden: tcp.port i {80 443}."),
                ("~", "Reguljärt uttryck: tls.sni ~ \"^www\\.\"."),
                ("/24", "Nätprefix: ip.addr == 192.168.1.0/24."),
            ],
            [
                ("dns", "Protokoll"),
                ("ip.src == 192.168.1.0/24 och tcp", "Nät och protokoll"),
                ("program == \"chrome\"", "Ett program"),
                ("enhet innehaller \"iphone\"", "En enhet"),
            ],
            null, false),

        new("analys", "NetLens", "Strömmar, samtal, statistik och varningar",
            "Verktygen för att förstå vad som händer.",
            [
                "Följ TCP-ström (högerklick eller Ctrl+Alt+Shift+T) sätter ihop allt två program skickat till varandra och visar det som text – klienten i bärnsten, servern i turkos. Perfekt för HTTP; för HTTPS syns bara krypterade byte.",
                "Sidan Samtal listar varje anslutning med data åt båda hållen. Sidan Statistik visar trafiken över tid, protokollen, vem som skickar mest och en DNS-logg med svarstider. Sidan Program visar trafik per program, och Enheter visar alla prylar i nätet – ge dem namn så syns namnen även i NatVakt och NetTester.",
                "Sidan Varningar håller utkik efter sådant som kan vara värt en extra titt: ARP-förfalskning, nya enheter, DNS till okända servrar, okrypterade inloggningar, portskanning och många omsändningar. De flesta varningar har en ofarlig förklaring – texten för varje varning hjälper dig att avgöra.",
            ],
            [
                ("Ctrl+E", "Starta eller stoppa fångsten."),
                ("Ctrl+F", "Gå till filtret."),
                ("Ctrl+S / Ctrl+O", "Spara / öppna fångst (.pcapng och .pcap, även från Wireshark)."),
                ("Ctrl+Alt+Shift+T", "Följ TCP-ström."),
            ],
            [
                ("fran_datorn och inte (tls eller quic)", "Okrypterat som datorn skickar"),
            ],
            null, false),
    ];
}
