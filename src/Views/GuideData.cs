/*
 * Holds the built-in guide as a fixed, in-memory list of topics. Each topic has a title, a
 * summary, optional tour and target keys, the screen keys it covers, and an ordered list of
 * illustrated steps. The list is built once in a static initializer from small factory helpers,
 * and each helper fills a GuideStep with one StepVisual kind and only the fields that kind uses.
 * Number then writes 1-based step numbers into every topic before the list is stored. ForPage maps
 * a screen key back to a topic, and GuideViewModel exposes this same list instance with its first
 * topic selected at start.
 */
using System.Windows;

namespace EvvoBex.Yonetim.Views;

/// <summary>Kılavuzun içeriği: konular, adımları, ilgili işlev (Target) ve ekranlar (Pages).</summary>
public static class GuideData
{
    /// <summary>
    /// The order of entries matters twice: the guide lists topics in this order, and ForPage
    /// returns the first match, so an earlier topic would win if a key were repeated. For example,
    /// ForPage("csv") returns the bulk price topic because "csv" is one of its Pages. Pages is set
    /// with a collection expression or an empty array. Steps uses a nested collection initializer,
    /// which calls Add on the collection the GuideTopic already holds, so that collection must
    /// exist before the initializer runs. The list passes through Number before it reaches the
    /// field, so readers always see numbered steps.
    /// </summary>
    public static readonly List<GuideTopic> Topics = Number(new List<GuideTopic>
    {
        // ---------------- Başlarken: genel bakış + eğitim sihirbazı ----------------
        new()
        {
            // This opening topic has no Target, so ForPage reaches it only through its Pages keys
            // "overview" and "egitim". Tour, Icon, Target and the Pages entries are plain strings.
            // This class stores them and, apart from ForPage comparing Pages and Target with a
            // screen key, never resolves them. The two topics further down with Array.Empty pages
            // and no Target appear in the topic list, but ForPage can never return them. Topics
            // that omit Tour or Target keep whatever GuideTopic gives those properties by default.
            Title = "Başlarken: bu program ne yapar?", Tour = "baslarken", Icon = "\uE80F",
            Pages = ["overview", "egitim"],
            Summary = "SambaPOS'un yönetim ekranına girmeden menü, fiyat, masa, personel, ödeme ve yazıcı ayarlarını buradan yaparsınız. Her değişiklik kaydedilir ve tek tıkla geri alınabilir.",
            Steps =
            {
                Nav("SATIŞ AYARLARI", "Ödeme Türleri", "\uE8C7", "Soldaki menüden yapmak istediğiniz işi seçin. Bulamazsanız menünün üstündeki arama kutusuna yazın (ör. \"yazıcı\", \"masa\", \"zam\")."),
                Info("Kasadaki ödeme ekranında çıkan düğmeler: Nakit, Kredi Kartı…",
                     "Her ekranın en üstündeki mavi kutu o ekranın ne işe yaradığını anlatır. Turuncu kutu varsa dikkat edilecek bir şey vardır."),
                Btn("Yeni", "Listede olmayan bir şey eklemek için listenin üstündeki Yeni düğmesine basın; var olanı değiştirmek için listeden seçin.", "\uE710", primary: true),
                Save("Formu doldurduktan sonra sağ alttaki Kaydet'e basın. Yanlış girilen bir değer varsa program kaydetmeden önce söyler."),
                Result("Kaydettikten birkaç saniye sonra kasalar kendiliğinden yenilenir; SambaPOS'u kapatıp açmanız gerekmez."),
                Btn("Geri al", "Yanlış bir şey yaptıysanız sağ üstteki Geri al düğmesine basın (ya da Ctrl+Z). Önce neyin geri alınacağı gösterilir.", "\uE7A7"),
            },
        },

        // ---------------- İşlevler: nerede ne var ----------------
        new()
        {
            Title = "Yeni ürün eklemek", Tour = "urunekle", Icon = "\uE710", Target = "quickadd",
            Pages = ["quickadd"],
            Summary = "Barkod okutarak ya da adını yazarak art arda ürün eklersiniz. Ürün, porsiyonu, fiyatı ve menü düğmesi birlikte oluşur.",
            Steps =
            {
                Nav("MENÜ VE ÜRÜNLER", "Ürün Ekle", "\uE710", "Soldaki menüden Ürün Ekle'yi açın."),
                Combo("Kategori (seçin ya da yeni ad yazın)", "İçecekler", "Ürünün çıkacağı kategoriyi seçin. Listede yoksa adını yazın; kategori kendiliğinden açılır."),
                Field("Barkod (isteğe bağlı — okutun, Enter)", "8690504012345", "Barkodlu bir ürünse barkodu okutun. Barkod zaten kayıtlıysa program o ürünü bulur ve sadece fiyatını sorar."),
                Field("Ürün adı", "Ayran", "Ürünün adını yazıp Enter'a basın."),
                Field("Fiyat (₺) — Enter kaydeder", "25", "Fiyatı yazıp Enter'a basın. Ürün kaydedilir ve imleç bir sonraki ürün için başa döner."),
                Table("Saat|Ürün|Fiyat", "*14:32|Ayran|25,00 ₺;14:33|Su|10,00 ₺", "Sağdaki listede bu oturumda eklediklerinizi görürsünüz. Yanlış eklediyseniz satırdaki ↶ düğmesiyle geri alın."),
                Tip("Büyük/küçük porsiyon, stok kartı ya da resim eklemek için 'Ek porsiyonlar, stok ve menü seçenekleri' bölümünü açın."),
            },
        },

        new()
        {
            Title = "Fiyat değiştirmek", Icon = "\uE719", Target = "products",
            Pages = ["products"],
            Summary = "Tek bir ürünün fiyatını, adını ya da porsiyonlarını değiştirirsiniz.",
            Steps =
            {
                Nav("MENÜ VE ÜRÜNLER", "Ürünler ve Fiyatlar", "\uE719", "Soldaki menüden Ürünler ve Fiyatlar'ı açın."),
                Field("Ara", "lahmacun", "Listenin üstündeki kutuya ürünün adını, kategorisini ya da barkodunu yazın."),
                Table("Kategori|Ürün|Fiyat", "Pideler|Kıymalı Pide|120,00 ₺;*Lahmacun|Lahmacun|60,00 ₺;Lahmacun|Acılı Lahmacun|65,00 ₺", "Listeden ürünü seçin."),
                Table("Porsiyon|Çarpan|Fiyat", "*Normal|1|65", "Sağdaki 'Porsiyon Fiyatları' tablosunda fiyatın üstüne çift tıklayın, yeni fiyatı yazın."),
                Save("Kaydet'e basın. Eski fiyat İşlem Geçmişi'ne yazılır; istediğiniz zaman geri alabilirsiniz."),
            },
        },

        new()
        {
            Title = "Toplu zam yapmak", Icon = "\uE8EF", Target = "bulk",
            Pages = ["bulk", "csv"],
            Summary = "Bütün menüye ya da bir kategoriye yüzde veya tutar olarak zam/indirim yaparsınız. Uygulamadan önce yeni fiyatları görürsünüz.",
            Steps =
            {
                Nav("MENÜ VE ÜRÜNLER", "Toplu Fiyat", "\uE8EF", "Soldaki menüden Toplu Fiyat'ı açın."),
                Combo("Hedef", "★ Tüm menü (tüm kategoriler)", "Zam yapılacak yeri seçin: tüm menü ya da tek kategori."),
                Combo("İşlem", "Yüzde artır (%)", "Yüzde mi, tutar mı, sabit fiyat mı seçin."),
                Field("Değer", "10", "Değeri yazın (10 = %10). İsterseniz 'Yuvarla' ile fiyatları 1 TL ya da 5 TL'ye yuvarlayın."),
                Table("Ürün|Eski|Yeni", "Ayran|25,00 ₺|*27,50 ₺;Lahmacun|60,00 ₺|*66,00 ₺", "Alttaki tabloda eski ve yeni fiyatlar yan yana görünür. Tek bir ürünün yeni fiyatını çift tıklayıp elle düzeltebilirsiniz."),
                Btn("✔ Uygula (Kaydet)", "Uygula'ya basın. Önce otomatik yedek alınır, sonra tüm fiyatlar tek seferde yazılır.", "\uE73E", primary: true),
                Tip("Excel'de düzenlemek isterseniz 'Excel ile Fiyat' ekranından listeyi dışa aktarıp geri yükleyebilirsiniz."),
            },
        },

        new()
        {
            Title = "Masa eklemek", Tour = "masa", Icon = "\uE8A9", Target = "masalar",
            Pages = ["masalar", "varlikekrani"],
            Summary = "Tek tek ya da toplu masa eklersiniz; masalar SambaPOS'un masa ekranına düğme olarak eklenir.",
            Steps =
            {
                Nav("SALON VE VARLIKLAR", "Masalar", "\uE8A9", "Soldaki menüden Masalar'ı açın."),
                Field("Önek", "Bahçe ", "Toplu eklemek için önek yazın (sonunda boşluk bırakırsanız 'Bahçe 1' gibi olur)."),
                Field("Adet", "10", "Kaç masa ekleneceğini yazın: Bahçe 1 … Bahçe 10."),
                Btn("＋ Toplu Masa Ekle", "Toplu Masa Ekle'ye basın.", "\uE710", primary: true),
                Tip("Masa düğmelerinin kaç sütun olacağını, büyüklüğünü 'Masa ve Varlık Ekranları' ekranından ayarlayın."),
            },
        },

        new()
        {
            Title = "Garson / kasiyer eklemek", Tour = "garson", Icon = "\uE77B", Target = "kullanici",
            Pages = ["kullanici"],
            Summary = "SambaPOS'a PIN ile giren yeni bir kişi eklersiniz. Neleri yapabileceğini rolü belirler.",
            Steps =
            {
                Nav("PERSONEL", "Kullanıcılar", "\uE77B", "Soldaki menüden Kullanıcılar'ı açın."),
                Btn("Yeni", "Listenin üstündeki Yeni'ye basın.", "\uE710", primary: true),
                Field("Kullanıcı adı *", "Ahmet", "Kişinin adını yazın."),
                Field("PIN *", "4821", "SambaPOS'a giriş PIN'ini yazın (en az 4 hane; başka birinde kullanılan PIN kabul edilmez)."),
                Combo("Rol *", "Garson", "Rolünü seçin."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
                Tip("Bir kişiyi yönetici yapmak için rolünü yönetici rolü seçin. Sistemdeki son yönetici silinemez; program bunu engeller."),
            },
        },

        new()
        {
            Title = "Ödeme türü eklemek (Multinet, Ticket…)", Tour = "odeme", Icon = "\uE8C7", Target = "odeme",
            Pages = ["odeme"],
            Summary = "Kasadaki ödeme ekranına yeni bir düğme eklersiniz. Raporlarda bu türle alınan para ayrı görünür.",
            Steps =
            {
                Nav("SATIŞ AYARLARI", "Ödeme Türleri", "\uE8C7", "Soldaki menüden Ödeme Türleri'ni açın."),
                Btn("Yeni", "Yeni'ye basın.", "\uE710", primary: true),
                Field("Ödeme türünün adı *", "Multinet", "Adını yazın. 'Düğme yazısı' boşsa düğmede bu ad yazar."),
                Field("Düğme rengi", "#FF1E88E5", "İsterseniz renk paletinden bir renk seçin."),
                Tip("'Ödemenin yazılacağı hesap' alanını boş bırakın: ödeme türüyle aynı adda hesap kendiliğinden açılır."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
                Result("Kasada ödeme ekranında 'Multinet' düğmesi çıkar."),
            },
        },

        new()
        {
            Title = "Sipariş notu ve ekstra eklemek", Tour = "siparisnotu", Icon = "\uE70F", Target = "siparisetiket",
            Pages = ["siparisetiket"],
            Summary = "Ürün seçilince çıkan düğmeler: 'Acılı', 'Soğansız', 'Ekstra peynir +15 ₺'.",
            Steps =
            {
                Nav("MENÜ VE ÜRÜNLER", "Sipariş Notları ve Ekstralar", "\uE70F", "Soldaki menüden Sipariş Notları ve Ekstralar'ı açın."),
                Btn("Yeni", "Yeni'ye basın ve grup adını yazın (ör. Ekstralar).", "\uE710", primary: true),
                Table("Seçenek|Fiyat (₺)|En fazla adet", "*Ekstra peynir|15|1;Acılı|0|1;Soğansız|0|1", "'Seçenekler' bölümünde Satır ekle ile seçenekleri yazın. Fiyatı 0 olan ücretsiz not, fiyatlı olan ücretli ekstradır."),
                Table("Ürün grubu|Ürün|Departman", "*Pizzalar|Tümü|Tümü", "'Hangi ürünlerde ve nerede' bölümünde ürün grubu ya da ürün seçerek sadece o ürünlerde çıkmasını sağlayın. Boş/Tümü ise her üründe çıkar."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
            },
        },

        new()
        {
            Title = "İndirim ya da servis ücreti düğmesi", Tour = "indirim", Icon = "\uE94C", Target = "indirim",
            Pages = ["indirim", "vergi"],
            Summary = "%10 indirim, öğrenci indirimi, servis ücreti gibi adisyona uygulanan hesaplamalar.",
            Steps =
            {
                Nav("SATIŞ AYARLARI", "İndirim ve Servis Ücreti", "\uE94C", "Soldaki menüden İndirim ve Servis Ücreti'ni açın."),
                Btn("Yeni", "Yeni'ye basın.", "\uE710", primary: true),
                Field("Adı *", "%10 Öğrenci", "Adını yazın; adisyonda ve raporda bu ad görünür."),
                Combo("Nasıl hesaplanır", "Adisyon toplamının yüzdesi (%)", "Hesaplama şeklini seçin."),
                Field("Oran / tutar", "10", "Oranı yazın (10 = %10). 0 bırakırsanız kasiyer her seferinde kendisi girer."),
                Switch("Toplamdan düşer (indirim)", "İndirimse açık bırakın. Servis ücreti gibi toplamı artıranlarda kapatın."),
                Switch("Kasada düğme olarak göster", "Ödeme ekranında düğmesi çıksın istiyorsanız açık bırakın."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
            },
        },

        new()
        {
            Title = "Mutfak yazıcısını ayarlamak", Tour = "yazici", Icon = "\uE749", Target = "yazici",
            Pages = ["yazici", "yazdirmagorev", "printers", "terminal"],
            Summary = "Siparişlerin mutfak yazıcısından, hesabın kasa yazıcısından çıkmasını sağlarsınız.",
            Steps =
            {
                Nav("YAZICILAR", "Yazıcı Tanımları", "\uE749", "Soldaki menüden Yazıcı Tanımları'nı açın ve 'Mutfak Yazıcısı'nı seçin."),
                Combo("Windows yazıcısı", "EPSON TM-T20 Mutfak", "Bilgisayarda kurulu yazıcılardan mutfaktakini seçin, Kaydet'e basın."),
                Nav("YAZICILAR", "Yazdırma Görevleri", "\uE8AB", "Sonra Yazdırma Görevleri'ni açıp 'Siparişleri Mutfağa Yazdır' görevini seçin."),
                Table("Yazıcı|Şablon|Ürün grubu", "*Mutfak Yazıcısı|Mutfak Sipariş Şablonu|;Bar Yazıcısı|Mutfak Sipariş Şablonu|İçecekler", "Yönlendirme satırında yazıcıyı ve şablonu seçin. İçecekler bara gitsin isterseniz ürün grubu 'İçecekler' olan ikinci bir satır ekleyin."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
                Tip("'Yazdırma Yönlendirme' ekranından seçtiğiniz Windows yazıcısına test sayfası yazdırabilirsiniz."),
            },
        },

        new()
        {
            Title = "Fişe işletme adını yazmak", Tour = "sablon", Icon = "\uE8A1", Target = "yazicisablon",
            Pages = ["yazicisablon"],
            Summary = "Adisyon fişinin başlığını, alt yazısını değiştirirsiniz.",
            Steps =
            {
                Nav("YAZICILAR", "Yazıcı Şablonları", "\uE8A1", "Soldaki menüden Yazıcı Şablonları'nı açıp 'Adisyon Şablonu'nu seçin."),
                Btn("Kopyala", "Değiştirmeden önce Kopyala ile yedek bir şablon kaydedin (bozarsanız geri dönersiniz).", "\uE8C8"),
                Code("[LAYOUT]\n<T>ÖRNEK LOKANTA\n<C>Çınar Sok. No:1 Merkez\n<L00>Tarih: {TICKET DATE}",
                     "Şablonda <T> ile başlayan satır büyük başlıktır; işletme adınızı yazın. Süslü parantez içindeki alanlara dokunmayın."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
            },
        },

        new()
        {
            Title = "Yanlış işlemi geri almak", Tour = "gerial", Icon = "\uE7A7", Target = "history",
            Pages = ["history"],
            Summary = "Programda yapılan her değişiklik kaydedilir ve geri alınabilir: silinen ürün, değişen fiyat, eklenen masa…",
            Steps =
            {
                Btn("Geri al", "Son yaptığınız işlemi geri almak için sağ üstteki Geri al düğmesine basın (Ctrl+Z).", "\uE7A7"),
                Nav("GÜVENLİK VE BAKIM", "İşlem Geçmişi ve Geri Al", "\uE81C", "Daha eski bir işlemi geri almak için İşlem Geçmişi'ni açın."),
                Table("Tarih|İşlem|Sonuç", "17.10 14:32|Ödeme Türleri: eklendi|Başarılı;*17.10 14:10|Toplu fiyat|Başarılı", "Geri almak istediğiniz satırı seçin."),
                Btn("↶ Seçili işlemi geri al", "Seçili işlemi geri al'a basın. İşlemden sonra aynı kayıt değiştiyse önce uyarılırsınız.", "\uE7A7", primary: true),
            },
        },

        new()
        {
            Title = "Yedek almak", Tour = "yedek", Icon = "\uE730", Target = "backup",
            Pages = ["backup", "bakim"],
            Summary = "SambaPOS veritabanının tam yedeğini alırsınız. Riskli işlemlerden önce program kendiliğinden yedek alır.",
            Steps =
            {
                Nav("GÜVENLİK VE BAKIM", "Yedekleme", "\uE730", "Soldaki menüden Yedekleme'yi açın."),
                Btn("🛡 Şimdi Yedek Al", "Şimdi Yedek Al'a basın. Yedek, SQL Server'ın yedek klasörüne yazılır.", "\uE730", primary: true),
                Switch("Riskli işlemlerden önce otomatik yedek al", "Bu seçenek açıkken toplu fiyat, silme ve içe aktarma öncesinde otomatik yedek alınır."),
            },
        },

        new()
        {
            Title = "Rapor almak (ciro, ürün, garson)", Tour = "rapor", Icon = "\uE9D2", Target = "raporlar",
            Pages = ["raporlar"],
            Summary = "Günlük ciroyu, en çok satan ürünleri, garsonların satışını, saatlik yoğunluğu, ikram ve iptalleri görürsünüz.",
            Steps =
            {
                Nav("GENEL", "Raporlar", "\uE9D2", "Soldaki menüden Raporlar'ı açın."),
                Btn("Son iş günü", "Üstten tarih seçin: Bugün, Dün, Son iş günü (gece yarısını geçen günler bölünmez), Bu ay… ya da iki tarih seçip 'Göster'e basın.", "\uE787"),
                Table("Kalem|Tutar", "*Ciro|12.450,00 ₺;İndirim|-320,00 ₺;İkram|180,00 ₺", "'Özet' sekmesinde ciro, tahsilat, indirim, ikram ve iptal toplamları ile ödeme türleri görünür."),
                Table("Ürün|Adet|Tutar", "*Lahmacun|140|8.400,00 ₺;Ayran|95|2.375,00 ₺", "Diğer sekmelerde ürünler, ürün grupları, saatlik satış, garsonlar ve ikram/iptal listesi var."),
                Btn("Excel'e aktar", "Açık sekmedeki tabloyu Excel'de açılan bir dosyaya kaydetmek için Excel'e aktar'a basın.", "\uE8E5"),
            },
        },

        new()
        {
            Title = "Açık masaları ve adisyonları görmek", Icon = "\uE9F9", Target = "adisyonlar",
            Pages = ["adisyonlar"],
            Summary = "Hangi masada ne kadar hesap var, ne zamandır açık, içinde ne var — kasaya gitmeden görürsünüz.",
            Steps =
            {
                Nav("GENEL", "Adisyonlar", "\uE9F9", "Soldaki menüden Adisyonlar'ı açın. İlk açılışta açık adisyonlar listelenir (30 saniyede bir kendiliğinden yenilenir)."),
                Table("No|Masa|Tutar|Süre", "*125|Masa 5|245,00|35 dk;126|Bahçe 2|90,00|12 dk", "Listeden bir adisyon seçin."),
                Info("Siparişler, ikram/iptaller, indirimler, ödemeler ve kalan tutar", "Sağda adisyonun içindeki her şey görünür. Bu ekran yalnızca gösterir; adisyonda değişiklik kasadan yapılır."),
                Btn("Dün", "Geçmiş adisyonlar için Bugün/Dün düğmelerini ya da tarih seçiciyi kullanın; masa adı ya da adisyon numarasıyla arayabilirsiniz.", "\uE787"),
            },
        },

        new()
        {
            Title = "Garsona yetki vermek / kısıtlamak", Tour = "rol", Icon = "\uE8D7", Target = "rol",
            Pages = ["rol"],
            Summary = "Garsonun rapor görmesini, fiyat değiştirmesini, adisyon birleştirmesini… açıp kapatırsınız.",
            Steps =
            {
                Nav("PERSONEL", "Roller ve Yetkiler", "\uE8D7", "Soldaki menüden Roller ve Yetkiler'i açın."),
                Btn("Yeni", "Yeni rol için Yeni'ye basın (var olan rolü değiştirmek için listeden seçin).", "\uE710", primary: true),
                Field("Rol adı *", "Garson", "Rolün adını yazın."),
                Switch("Raporları açabilir", "Aşağıdaki listeden her yetkiyi açıp kapatın. Kapalı olan işi bu roldeki kişiler yapamaz."),
                Save("Sağ alttaki Kaydet düğmesine basın."),
                Nav("PERSONEL", "Kullanıcılar", "\uE77B", "Sonra Kullanıcılar ekranında kişinin rolünü bu rol yapın."),
                Tip("Yönetici rolü her şeye izinlidir; yetki işaretlerine bakılmaz. Değişiklik, kişi kasada yeniden giriş yapınca geçerli olur."),
            },
        },

        new()
        {
            Title = "Müşteri eklemek / telefon-adres değiştirmek", Icon = "\uE716", Target = "musteriler",
            Pages = ["musteriler", "varliktipi"],
            Summary = "Paket servis müşterilerinin adını, telefonunu, adresini düzenlersiniz.",
            Steps =
            {
                Nav("SALON VE VARLIKLAR", "Müşteriler ve Varlıklar", "\uE716", "Soldaki menüden Müşteriler ve Varlıklar'ı açın."),
                Field("Ara", "0555", "Telefonun bir kısmını ya da adı yazarak arayın."),
                Field("Adres", "Atatürk Cad. No:5", "Listeden müşteriyi seçin, sağda bilgilerini değiştirin ve Kaydet'e basın."),
                Tip("Yeni bilgi alanı (ör. 'Doğum günü') eklemek için 'Varlık Tipleri' ekranında müşteri tipine alan ekleyin."),
            },
        },

        new()
        {
            Title = "Paket servise ayrı fiyat vermek", Tour = "paketfiyat", Icon = "\uE8EC", Target = "fiyatlistesi",
            Pages = ["fiyatlistesi", "fiyatgrid", "departman"],
            Summary = "Aynı ürün salonda bir fiyattan, pakette başka fiyattan satılsın.",
            Steps =
            {
                Nav("MENÜ VE ÜRÜNLER", "Fiyat Listeleri", "\uE8EC", "Fiyat Listeleri'ni açıp Yeni'ye basın."),
                Field("Etiket (kısa ad) *", "Paket", "Liste adını ve etiketini yazın (ör. Paket), Kaydet'e basın."),
                Nav("MENÜ VE ÜRÜNLER", "Fiyat Listesi Fiyatları", "\uE8C8", "Fiyat Listesi Fiyatları ekranında ürünlerin 'Paket fiyatı' sütununu doldurun."),
                Table("Ürün|Normal fiyat|Paket fiyatı", "*Lahmacun|60|65;Ayran|25|", "Boş bıraktığınız üründe normal fiyat kullanılır. Bitince 'Değişiklikleri kaydet'."),
                Combo("Fiyat listesi", "Paket", "Son olarak Departmanlar ekranında paket departmanının 'Fiyat listesi' alanına 'Paket' yazın."),
            },
        },

        new()
        {
            Title = "Başka bir veritabanına geçmek", Icon = "\uE721",
            Pages = Array.Empty<string>(),
            Summary = "Bilgisayarda ya da ağda birden fazla SambaPOS veritabanı varsa (ör. test kopyası, ikinci şube) aralarında geçersiniz.",
            Steps =
            {
                Btn("Veritabanı değiştir", "Sol alttaki bağlantı kutusunda 'Veritabanı değiştir'e basın.", "\uE721"),
                Table("Veritabanı|Tür|Bilgi", "*SambaPOS5|SambaPOS 5|SAMBAPOS'UN KULLANDIĞI;SambaPOS5_Test|SambaPOS 5|TEST", "Program bilgisayardaki ve ağdaki SQL Server'ları tarar; bulunan SambaPOS veritabanlarını ürün/adisyon sayısıyla listeler."),
                Btn("Bunu kullan", "Kullanmak istediğinizin yanındaki 'Bunu kullan'a basın. Program o veritabanıyla yeniden açılır.", "\uE73E", primary: true),
                Tip("Sol alttaki etiket hangi veritabanında olduğunuzu gösterir: TEST turuncu, CANLI kırmızı."),
            },
        },

        new()
        {
            Title = "Kasaları otomatik yenileme ayarı", Icon = "\uE72C",
            Pages = Array.Empty<string>(),
            Summary = "Değişikliklerin SambaPOS'u kapatıp açmadan kasalara gitmesi için bir kez ayarlanır.",
            Steps =
            {
                Btn("⚙", "Sol alttaki bağlantı kutusunda dişli düğmesine basın.", "\uE713"),
                Field("PIN", "•••••••", "'Kasaları otomatik yenile' bölümünde kullanıcıyı (genelde pda) ve o kullanıcının SambaPOS PIN'ini yazın."),
                Btn("Dene", "Dene'ye basın; 'Çalışıyor' yazarsa 'Kaydet ve Devam Et' ile kaydedin.", "\uE73E"),
            },
        },

        new()
        {
            Title = "Bilgisayar yavaşladıysa", Icon = "\uE9D9", Target = "pc",
            Pages = ["pc"],
            Summary = "Belleği, diski, işlemciyi ve onları en çok kullanan programları görürsünüz; öneriler sunulur.",
            Steps =
            {
                Nav("GÜVENLİK VE BAKIM", "Bilgisayar Durumu", "\uE9D9", "Soldaki menüden Bilgisayar Durumu'nu açın."),
                Info("Bellek %91 dolu — kullanılmayan programları kapatın", "'Durum ve öneriler' bölümü sorunları ve ne yapılacağını sade dille yazar."),
                Table("Program|Bellek", "*sqlservr|820 MB;chrome|640 MB;Samba.Presentation|210 MB", "'En çok bellek kullananlar' listesinde bilgisayarı yoran programları görürsünüz."),
                Btn("Geçici dosyaları temizle (3 günden eski)", "Disk doluysa bu düğme Windows'un geçici dosyalarını temizler (açık programlarınkine dokunmaz).", "\uE74D"),
            },
        },

        new()
        {
            Title = "Değişiklik kasada görünmüyorsa", Icon = "\uE72C",
            Pages = ["ayarlar", "otomasyon", "numarator"],
            Summary = "SambaPOS ayarları bellekte tutar; değişikliğin kasaya yansıması için kasaların yenilenmesi gerekir.",
            Steps =
            {
                Btn("Kasaları yenile", "Sağ üstteki Kasaları yenile düğmesine basın. Kasalar birkaç saniyede güncellenir.", "\uE72C"),
                Tip("Düğme 'otomatik yenileme ayarlı değil' derse sol alttaki 'Bağlantıyı değiştir' ekranında Mesaj Sunucusu PIN'ini girin. O zamana kadar SambaPOS'u kapatıp açmanız yeterli."),
                Tip("Otomasyon düğmelerinin adını değiştirmeyin; kurallar düğmeyi adıyla tanır. Yalnızca 'Düğme yazısı'nı değiştirin."),
            },
        },
    });

    // ------------------------------ Yardımcılar ------------------------------

    private static GuideStep Nav(string group, string item, string icon, string text) =>
        new() { Visual = StepVisual.Nav, Value = group, Label = item, Icon = icon, Text = text };

    /// <summary>
    /// The default icon is the same glyph that the "Yeni" buttons pass explicitly, so leaving the
    /// icon out draws an add-style icon. The primary flag only chooses between
    /// StepVisual.PrimaryButton and StepVisual.Button. No other field changes.
    /// </summary>
    private static GuideStep Btn(string label, string text, string icon = "\uE710", bool primary = false) =>
        new() { Visual = primary ? StepVisual.PrimaryButton : StepVisual.Button, Label = label, Icon = icon, Text = text };

    private static GuideStep Save(string text = "Sağ alttaki Kaydet düğmesine basın.") => Btn("Kaydet", text, "\uE74E", primary: true);

    /// <summary>
    /// Field puts the on-screen caption in Label and a sample entry in Value, so a step can show
    /// the box as it looks once filled in. Example: Field("Ürün adı", "Ayran", ...) yields a Field
    /// step captioned "Ürün adı" showing "Ayran". Captions that end in " *" keep the asterisk as
    /// part of the label text, because nothing here strips or interprets it. No icon is set, so
    /// Icon keeps GuideStep's default.
    /// </summary>
    private static GuideStep Field(string label, string value, string text) =>
        new() { Visual = StepVisual.Field, Label = label, Value = value, Text = text };

    /// <summary>
    /// Combo has the same layout as Field but is tagged StepVisual.Combo, so Value is the selection
    /// being shown rather than typed text. Nothing here checks that the value is one of the real
    /// choices on that screen, so a sample such as "★ Tüm menü (tüm kategoriler)" is only display
    /// text.
    /// </summary>
    private static GuideStep Combo(string label, string value, string text) =>
        new() { Visual = StepVisual.Combo, Label = label, Value = value, Text = text };

    /// <summary>
    /// Switch carries only a caption and the explanation. It sets no Value, so the step itself
    /// holds no on or off state, and the wording of Text alone tells the user which way to set it.
    /// </summary>
    private static GuideStep Switch(string label, string text) =>
        new() { Visual = StepVisual.Switch, Label = label, Text = text };

    /// <summary>
    /// Table stores both strings exactly as given and leaves splitting them to whatever renders
    /// Columns and Rows. In the data, Columns separates headers with '|', and Rows separates rows
    /// with ';' and cells with '|'. Within a table, at most one row starts with '*'. Example:
    /// "Ayran|25|" is a row whose third cell is empty, which keeps its cell count equal to the
    /// three headers "Ürün|Normal fiyat|Paket fiyatı". Cell text in the data avoids ';' and '|'
    /// because those characters act as separators.
    /// </summary>
    private static GuideStep Table(string cols, string rows, string text) =>
        new() { Visual = StepVisual.Table, Columns = cols, Rows = rows, Text = text };

    /// <summary>
    /// Tip and Result both carry only Text and differ only in their StepVisual kind. In data the
    /// two look identical, and only the way each kind is drawn tells them apart. Tips hold side
    /// advice, such as a related screen or a rule the program enforces, rather than an action to
    /// perform.
    /// </summary>
    private static GuideStep Tip(string text) => new() { Visual = StepVisual.Tip, Text = text };

    /// <summary>
    /// Result states what the user should see once the preceding steps are done, such as the new
    /// payment button appearing at the till. In these topics it comes at or near the end of the
    /// step list, after the Save step it depends on.
    /// </summary>
    private static GuideStep Result(string text) => new() { Visual = StepVisual.Result, Text = text };

    /// <summary>
    /// Code keeps a multi-line sample in Value, with '\n' line breaks written directly in the data
    /// string. An example is the receipt template whose first line is "[LAYOUT]". The text is not
    /// parsed or escaped here, so the braces and angle-bracket tags reach the view exactly as
    /// typed.
    /// </summary>
    private static GuideStep Code(string value, string text) =>
        new() { Visual = StepVisual.Code, Value = value, Text = text };

    /// <summary>
    /// Info puts the contents of a sample message box in Value and the explanation in Text.
    /// Example: the PC topic's Value is a memory warning line, while its Text says which section
    /// shows such warnings. The first topic uses the same helper to show a screen's description box
    /// next to an explanation of the coloured boxes.
    /// </summary>
    private static GuideStep Info(string value, string text) =>
        new() { Visual = StepVisual.Info, Value = value, Text = text };

    /// <summary>
    /// Number changes the topics in place and returns the same list, which lets it wrap the
    /// initializer expression directly. Numbering restarts at 1 for each topic and follows the
    /// order in which steps were added. Inserting, removing or reordering a step therefore
    /// renumbers everything after it, and no No value is ever written by hand. Example: the first
    /// topic has six steps, which get No 1 through 6. A topic with an empty Steps collection is
    /// skipped by the inner loop.
    /// </summary>
    private static List<GuideTopic> Number(List<GuideTopic> topics)
    {
        // Each helper call creates a new GuideStep, so no step object is shared between topics,
        // and writing No on one cannot change another topic's numbering. The inner loop indexes
        // Steps directly, which relies on that collection exposing Count and a settable element
        // indexer.
        foreach (var t in topics)
            for (int i = 0; i < t.Steps.Count; i++)
                t.Steps[i].No = i + 1;
        // Returning the argument rather than a copy means the Topics field holds the very list
        // built in the initializer, with every step number already filled. GuideViewModel then
        // reads this same instance.
        return topics;
    }

    /// <summary>Bir ekranın kılavuz konusu: önce sayfa sahibi, olmazsa onun işlevi.</summary>
    public static GuideTopic? ForPage(string? key) =>
        key == null ? null
        : Topics.FirstOrDefault(t => t.Pages.Contains(key))
          ?? Topics.FirstOrDefault(t => t.Target == key);
}
