/*
 * Holds the localized text for the subscription and upgrade screen, and decides which language to
 * show. CurrentLang resolves a DesktopLang in one of two ways. Given an explicit culture name, it
 * maps that single name. Otherwise it uses LanguagePreference's override or the system language
 * settings. TryFromNames turns a list of culture names into a language by prefix matching. ForLang
 * then builds the full set of strings for the chosen language, so callers normally call
 * CurrentLang and pass the result to ForLang.
 */
namespace TalneTec.Core;

/// <summary>
/// The strings are positional, so each ForLang arm must pass them in exactly this order; swapping
/// two arguments compiles fine but shows the wrong text in the wrong place. Lang records which
/// language the set was built for, which is Vi for the default arm.
/// </summary>
public sealed record UpgradeCopy(
    DesktopLang Lang,
    string ExpiredTitle, string NoneTitle, string ExpiredBody,
    string OfflineTitle, string OfflineBody,
    string ProTitle, string ProDesc, string PromaxTitle, string PromaxDesc,
    string MobileGuideTitle, string MobileGuideBody,
    string CheckSubscriptionBtn, string CheckingBtn, string SignInAnotherBtn, string StartTrialBtn,
    string ControlsLockedNote)
{
    /// <summary>
    /// With no argument, a non-null override wins outright and the system lists are never read.
    /// Otherwise the system's preferred languages are tried in order, and the UI culture name is
    /// appended last so it only counts when none of the preferred names match. FromSystem then
    /// tries the region, then English. Passing a cultureName bypasses the override and the region
    /// step: "vi-VN" gives Vi, while "de-DE" gives En.
    /// </summary>
    public static DesktopLang CurrentLang(string? cultureName = null) => cultureName is null
        ? LanguagePreference.Override ?? FromSystem(
            LanguagePreference.SystemPreferred.Append(LanguagePreference.SystemUiCulture.Name),
            LanguagePreference.SystemRegion)
        : FromNames(new[] { cultureName });

    /// <summary>UI localization mirrors system language. The region fallback is
    /// intentionally last so a Vietnamese-speaking user in another region keeps Vietnamese.</summary>
    public static DesktopLang FromSystem(IEnumerable<string> uiLanguages, string region) =>
        TryFromNames(uiLanguages) ?? LanguagePreference.FromRegion(region) ?? DesktopLang.En;

    /// <summary>
    /// Never returns null: an empty sequence or one with no recognized name gives En, with no
    /// region step in between.
    /// </summary>
    public static DesktopLang FromNames(IEnumerable<string> names) =>
        TryFromNames(names) ?? DesktopLang.En;

    /// <summary>
    /// Returns null rather than a default so callers can chain their own fallbacks with ??. Names
    /// are checked in sequence order and the first recognized one wins. Later names are never
    /// consulted once a match is found; unrecognized names are simply skipped.
    /// </summary>
    public static DesktopLang? TryFromNames(IEnumerable<string> names)
    {
        // Each name is tested against every prefix below before moving to the next name, so
        // ["de-DE", "fr-FR", "en-US"] yields Fr.
        foreach (var name in names)
        {
            // A null entry becomes an empty string, which matches no prefix and is skipped.
            // Invariant lowercasing lets "ZH-TW" and "zh-tw" match alike whatever the current
            // culture is.
            var lower = (name ?? "").ToLowerInvariant();
            // Prefix matching accepts both bare codes and region-qualified names, so "vi" and
            // "vi-VN" both give Vi.
            if (lower.StartsWith("vi")) return DesktopLang.Vi;
            // Every name starting with "zh" returns from this branch. Traditional Chinese is
            // chosen for the hant script tag or the TW, HK and MO regions, so "zh-Hant-TW" and
            // "zh-HK" give ZhHant. Other forms such as "zh", "zh-CN" or "zh-Hans-SG" give Zh.
            if (lower.StartsWith("zh"))
                return lower.StartsWith("zh-hant") || lower.StartsWith("zh-tw") || lower.StartsWith("zh-hk") || lower.StartsWith("zh-mo")
                    ? DesktopLang.ZhHant
                    : DesktopLang.Zh;
            // These two-letter prefixes do not overlap one another, so their order among
            // themselves does not change the result for any single name.
            if (lower.StartsWith("es")) return DesktopLang.Es;
            // Matching English here stops the scan, so an "en-US" entry placed before a later
            // "vi-VN" keeps the user in English.
            if (lower.StartsWith("en")) return DesktopLang.En;
            // Every Portuguese name maps to the Brazilian variant, including "pt-PT".
            if (lower.StartsWith("pt")) return DesktopLang.PtBr;
            if (lower.StartsWith("fr")) return DesktopLang.Fr;
            if (lower.StartsWith("ko")) return DesktopLang.Ko;
            // Besides the "id" prefix, "in" is accepted on its own or followed by a hyphen. So
            // "in" and "in-ID" give Id, while a name like "inx" does not match.
            if (lower.StartsWith("id") || lower == "in" || lower.StartsWith("in-")) return DesktopLang.Id;
            if (lower.StartsWith("pl")) return DesktopLang.Pl;
        }
        // Reached when names is empty or nothing matched; FromNames turns this into En, and
        // FromSystem first tries the region.
        return null;
    }

    /// <summary>
    /// Each call builds a new record. There is no arm for DesktopLang.Vi; it falls through to the
    /// discard arm, as does any value not listed, so unmatched values get Vietnamese text rather
    /// than English. The prices are fixed text inside each translation and are not computed, so
    /// changing a price means editing every arm.
    /// </summary>
    public static UpgradeCopy ForLang(DesktopLang lang) => lang switch
    {
        DesktopLang.En => new UpgradeCopy(DesktopLang.En,
            "Subscription or 14-day trial has ended", "No active subscription",
            "Your family devices, rules, and history are safely preserved. Upgrade on iOS or Android to resume remote management.",
            "Offline — unable to verify subscription", "Could not reach the server to check your plan. Your existing device settings remain intact. Reconnect and click Check subscription.",
            "TalneTec Pro · Up to 5 devices", "99,000 VND/month or 999,000 VND/year (Store price varies by country/tax)",
            "TalneTec ProMax · Up to 10 devices", "129,000 VND/month or 1,300,000 VND/year (Store price varies by country/tax)",
            "How to upgrade", "Open TalneTec on iPhone, iPad, or Android, sign in with the same Email & Password account, and subscribe via the App Store or Google Play.",
            "Check subscription", "Checking...", "Sign in with another account", "Start 14-day free trial",
            "Paid remote controls are paused until your plan is active."),
        DesktopLang.Zh => new UpgradeCopy(DesktopLang.Zh,
            "14 天试用或订阅已到期", "尚未激活订阅套餐",
            "您的家庭设备、限制规则和历史记录均已安全保留。请在 iOS 或 Android 上升级以恢复远程管理。",
            "离线 — 无法验证订阅状态", "暂时无法连接服务器检查套餐状态，现有设备设置不会丢失。恢复网络后请点击检查订阅。",
            "TalneTec Pro · 最多 5 台设备", "99,000 VND/月 或 999,000 VND/年（商店实际价格以国家与税费为准）",
            "TalneTec ProMax · 最多 10 台设备", "129,000 VND/月 或 1,300,000 VND/年（商店实际价格以国家与税费为准）",
            "升级步骤", "在 iPhone、iPad 或 Android 上打开 TalneTec，使用相同的邮箱和密码登录，并通过 App Store 或 Google Play 购买套餐。",
            "检查订阅", "正在检查...", "使用其他账号登录", "开启 14 天免费试用",
            "套餐激活前，远程管理操作已暂停。"),
        DesktopLang.Es => new UpgradeCopy(DesktopLang.Es,
            "La prueba de 14 días o suscripción ha vencido", "Sin suscripción activa",
            "Tus dispositivos, reglas e historial se mantienen a salvo. Mejora tu plan en iOS o Android para reanudar la gestión remota.",
            "Sin conexión — no se pudo verificar la suscripción", "No se pudo conectar con el servidor. Tu configuración actual sigue intacta. Conéctate y pulsa Comprobar suscripción.",
            "TalneTec Pro · Hasta 5 dispositivos", "99.000 VND/mes o 999.000 VND/año (el precio en tienda varía según país e impuestos)",
            "TalneTec ProMax · Hasta 10 dispositivos", "129.000 VND/mes o 1.300.000 VND/año (el precio en tienda varía según país e impuestos)",
            "Cómo mejorar tu plan", "Abre TalneTec en iPhone, iPad o Android, inicia sesión con el mismo correo y contraseña y suscríbete en App Store o Google Play.",
            "Comprobar suscripción", "Comprobando...", "Iniciar sesión con otra cuenta", "Iniciar prueba gratis de 14 días",
            "Los controles remotos de pago están en pausa hasta activar un plan."),
        DesktopLang.PtBr => new UpgradeCopy(DesktopLang.PtBr,
            "O teste de 14 dias ou a assinatura terminou", "Nenhuma assinatura ativa",
            "Os dispositivos, as regras e o histórico da sua família continuam guardados. Faça o upgrade no iOS ou Android para retomar o gerenciamento remoto.",
            "Sem conexão — não foi possível verificar a assinatura", "Não foi possível conectar ao servidor para verificar seu plano. As configurações atuais continuam intactas. Reconecte e clique em Verificar assinatura.",
            "TalneTec Pro · Até 5 dispositivos", "99.000 VND/mês ou 999.000 VND/ano (o preço na loja varia conforme país e impostos)",
            "TalneTec ProMax · Até 10 dispositivos", "129.000 VND/mês ou 1.300.000 VND/ano (o preço na loja varia conforme país e impostos)",
            "Como fazer o upgrade", "Abra o TalneTec no iPhone, iPad ou Android, entre com a mesma conta de e-mail e senha e assine pela App Store ou Google Play.",
            "Verificar assinatura", "Verificando...", "Entrar com outra conta", "Iniciar teste grátis de 14 dias",
            "Os controles remotos pagos ficam pausados até seu plano ser ativado."),
        DesktopLang.Fr => new UpgradeCopy(DesktopLang.Fr,
            "L'essai de 14 jours ou l'abonnement a expiré", "Aucun abonnement actif",
            "Les appareils, règles et historique de votre famille sont conservés. Passez à un forfait sur iOS ou Android pour reprendre la gestion à distance.",
            "Hors ligne — impossible de vérifier l'abonnement", "Impossible de joindre le serveur pour vérifier votre forfait. Vos réglages actuels restent intacts. Reconnectez-vous puis cliquez sur Vérifier l'abonnement.",
            "TalneTec Pro · Jusqu'à 5 appareils", "99 000 VND/mois ou 999 000 VND/an (le prix en boutique varie selon le pays et les taxes)",
            "TalneTec ProMax · Jusqu'à 10 appareils", "129 000 VND/mois ou 1 300 000 VND/an (le prix en boutique varie selon le pays et les taxes)",
            "Comment passer à un forfait", "Ouvrez TalneTec sur iPhone, iPad ou Android, connectez-vous avec le même compte e-mail et mot de passe, puis abonnez-vous via l'App Store ou Google Play.",
            "Vérifier l'abonnement", "Vérification...", "Se connecter avec un autre compte", "Commencer l'essai gratuit de 14 jours",
            "Les contrôles à distance payants sont en pause jusqu'à l'activation de votre forfait."),
        DesktopLang.Ko => new UpgradeCopy(DesktopLang.Ko,
            "14일 체험 또는 구독이 끝났어요", "활성화된 구독이 없어요",
            "가족의 기기, 규칙, 기록은 안전하게 보관되어 있어요. 원격 관리를 다시 사용하려면 iOS 또는 Android에서 업그레이드하세요.",
            "오프라인 — 구독을 확인할 수 없어요", "요금제를 확인하기 위해 서버에 연결할 수 없어요. 현재 기기 설정은 그대로 유지돼요. 다시 연결한 뒤 구독 확인을 누르세요.",
            "TalneTec Pro · 최대 5대", "월 99,000 VND 또는 연 999,000 VND (스토어 가격은 국가와 세금에 따라 달라요)",
            "TalneTec ProMax · 최대 10대", "월 129,000 VND 또는 연 1,300,000 VND (스토어 가격은 국가와 세금에 따라 달라요)",
            "업그레이드 방법", "iPhone, iPad 또는 Android에서 TalneTec를 열고 같은 이메일·비밀번호 계정으로 로그인한 뒤 App Store 또는 Google Play에서 구독하세요.",
            "구독 확인", "확인 중...", "다른 계정으로 로그인", "14일 무료 체험 시작",
            "요금제가 활성화될 때까지 유료 원격 제어가 일시 중지돼요."),
        DesktopLang.Id => new UpgradeCopy(DesktopLang.Id,
            "Uji coba 14 hari atau langganan telah berakhir", "Tidak ada langganan aktif",
            "Perangkat, aturan, dan riwayat keluarga Anda tetap tersimpan dengan aman. Tingkatkan paket di iOS atau Android untuk melanjutkan pengelolaan jarak jauh.",
            "Offline — tidak dapat memverifikasi langganan", "Tidak dapat terhubung ke server untuk memeriksa paket Anda. Pengaturan perangkat saat ini tetap utuh. Sambungkan kembali lalu klik Periksa langganan.",
            "TalneTec Pro · Hingga 5 perangkat", "99.000 VND/bulan atau 999.000 VND/tahun (harga di Store bervariasi menurut negara/pajak)",
            "TalneTec ProMax · Hingga 10 perangkat", "129.000 VND/bulan atau 1.300.000 VND/tahun (harga di Store bervariasi menurut negara/pajak)",
            "Cara meningkatkan paket", "Buka TalneTec di iPhone, iPad, atau Android, masuk dengan akun Email & Kata sandi yang sama, lalu berlangganan lewat App Store atau Google Play.",
            "Periksa langganan", "Memeriksa...", "Masuk dengan akun lain", "Mulai uji coba gratis 14 hari",
            "Kontrol jarak jauh berbayar dijeda sampai paket Anda aktif."),
        DesktopLang.ZhHant => new UpgradeCopy(DesktopLang.ZhHant,
            "14 天試用或訂閱已到期", "尚未啟用訂閱方案",
            "您的家庭裝置、限制規則和歷史紀錄都已安全保留。請在 iOS 或 Android 上升級以恢復遠端管理。",
            "離線 — 無法驗證訂閱狀態", "暫時無法連線伺服器檢查方案狀態，現有裝置設定不會遺失。恢復網路後請點選檢查訂閱。",
            "TalneTec Pro · 最多 5 台裝置", "99,000 VND/月 或 999,000 VND/年（商店實際價格依國家與稅費而定）",
            "TalneTec ProMax · 最多 10 台裝置", "129,000 VND/月 或 1,300,000 VND/年（商店實際價格依國家與稅費而定）",
            "升級步驟", "在 iPhone、iPad 或 Android 上開啟 TalneTec，使用相同的電子郵件和密碼登入，並透過 App Store 或 Google Play 購買方案。",
            "檢查訂閱", "正在檢查...", "使用其他帳號登入", "開始 14 天免費試用",
            "方案啟用前，付費遠端管理操作已暫停。"),
        DesktopLang.Pl => new UpgradeCopy(DesktopLang.Pl,
            "14-dniowy okres próbny lub subskrypcja wygasły", "Brak aktywnej subskrypcji",
            "Urządzenia, zasady i historia Twojej rodziny są bezpiecznie zachowane. Wykup plan na iOS lub Androidzie, aby wznowić zdalne zarządzanie.",
            "Offline — nie można zweryfikować subskrypcji", "Nie udało się połączyć z serwerem, aby sprawdzić plan. Obecne ustawienia urządzeń pozostają bez zmian. Połącz się ponownie i kliknij Sprawdź subskrypcję.",
            "TalneTec Pro · Do 5 urządzeń", "99 000 VND/mies. lub 999 000 VND/rok (cena w sklepie zależy od kraju i podatków)",
            "TalneTec ProMax · Do 10 urządzeń", "129 000 VND/mies. lub 1 300 000 VND/rok (cena w sklepie zależy od kraju i podatków)",
            "Jak wykupić plan", "Otwórz TalneTec na iPhonie, iPadzie lub Androidzie, zaloguj się na to samo konto (e-mail i hasło) i wykup subskrypcję w App Store lub Google Play.",
            "Sprawdź subskrypcję", "Sprawdzanie...", "Zaloguj się na inne konto", "Rozpocznij 14-dniowy bezpłatny okres próbny",
            "Płatne zdalne sterowanie jest wstrzymane do czasu aktywacji planu."),
        _ => new UpgradeCopy(DesktopLang.Vi,
            "Gói dùng thử 14 ngày hoặc thuê bao đã hết hạn", "Chưa kích hoạt gói dịch vụ",
            "Gia đình, thiết bị, cấu hình giới hạn và lịch sử vẫn được giữ nguyên. Hãy nâng cấp trên iOS hoặc Android để tiếp tục quản lý.",
            "Đang mất mạng — chưa thể xác minh gói dịch vụ", "Không thể kết nối máy chủ để kiểm tra quyền sử dụng. Cấu hình hiện tại vẫn được giữ nguyên. Hãy kết nối lại rồi nhấn Kiểm tra gói.",
            "TalneTec Pro · Tối đa 5 thiết bị", "99.000đ/tháng hoặc 999.000đ/năm (giá thực tế theo Store và thuế)",
            "TalneTec ProMax · Tối đa 10 thiết bị", "129.000đ/tháng hoặc 1.300.000đ/năm (giá thực tế theo Store và thuế)",
            "Hướng dẫn nâng cấp", "Mở TalneTec trên iPhone, iPad hoặc Android, đăng nhập cùng tài khoản Email/Mật khẩu và mua gói qua App Store hoặc Google Play.",
            "Kiểm tra gói", "Đang kiểm tra...", "Đăng nhập tài khoản khác", "Bắt đầu 14 ngày miễn phí",
            "Các thao tác điều khiển trả phí tạm khóa cho tới khi gói được kích hoạt."),
    };
}
