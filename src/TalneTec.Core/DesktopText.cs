/*
 * Holds the desktop UI strings as one static table that maps dotted keys to rows of translations,
 * with one column per app language. The table is built once, when the class is first used: the
 * literal entries are merged with the rows from DesktopTextData.Rows, and any key clash stops
 * initialization. T picks the column for a given language, or for the one
 * UpgradeCopy.CurrentLang() reports at call time. It falls back to the English column when a cell
 * is missing or empty, then fills {name} tokens from name/value pairs. LanguageTag and Culture
 * turn the same language into a language tag and a CultureInfo, and Keys, Row and Placeholders
 * expose the raw table and the token names used in a text. None of these methods writes to the
 * table after it is built.
 */
namespace TalneTec.Core;

/// <summary>
/// Desktop UI strings (settings, pairing). Resolves by the CURRENT app
/// language, not the Windows culture.
/// </summary>
public static class DesktopText
{
    /// <summary>
    /// Each dotted key, such as settings., gate. or lend., maps to a row with one string per
    /// language. The rows here list Vietnamese first, then English, Simplified Chinese, Spanish,
    /// Portuguese, French, Korean, Indonesian, Traditional Chinese and Polish. T reads column
    /// (int)lang, so the DesktopLang integer values must follow that same order. These entries use
    /// index initializers, so a key repeated inside this literal replaces the earlier row without
    /// an error. Merge only catches clashes with DesktopTextData.Rows. Keys use the default string
    /// comparer, so "Gate.title" would not find "gate.title".
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = Merge(new()
    {
        ["settings.title"] = new[] { "Cài đặt", "Settings", "设置", "Ajustes", "Configurações", "Réglages", "설정", "Setelan", "設定", "Ustawienia" },
        ["settings.add_device"] = new[] { "Thêm thiết bị", "Add device", "添加设备", "Añadir dispositivo", "Adicionar dispositivo", "Ajouter un appareil", "기기 추가", "Tambah perangkat", "新增裝置", "Dodaj urządzenie" },
        ["settings.pick_apps"] = new[] { "Quản lý ứng dụng cần giới hạn", "Manage limited apps", "管理受限应用", "Gestionar apps limitadas", "Gerenciar apps limitados", "Gérer les applis limitées", "제한할 앱 관리", "Kelola aplikasi yang dibatasi", "管理受限的應用程式", "Zarządzaj ograniczanymi aplikacjami" },
        ["settings.pin"] = new[] { "Mã PIN phụ huynh", "Parent PIN", "家长 PIN 码", "PIN de padres", "PIN dos pais", "PIN parent", "보호자 PIN", "PIN orang tua", "家長 PIN 碼", "PIN rodzica" },
        ["settings.sessions"] = new[] { "Thiết bị đã đăng nhập", "Signed-in devices", "已登录的设备", "Dispositivos con sesión", "Dispositivos conectados", "Appareils connectés", "로그인된 기기", "Perangkat yang masuk", "已登入的裝置", "Zalogowane urządzenia" },
        ["settings.rename_family"] = new[] { "Đổi tên gia đình", "Rename family", "修改家庭名称", "Cambiar nombre de familia", "Renomear família", "Renommer la famille", "가족 이름 변경", "Ganti nama keluarga", "重新命名家庭", "Zmień nazwę rodziny" },
        ["settings.logout"] = new[] { "Đăng xuất", "Sign out", "退出登录", "Cerrar sesión", "Sair", "Se déconnecter", "로그아웃", "Keluar", "登出", "Wyloguj" },
        ["settings.delete_account"] = new[] { "Xóa tài khoản", "Delete account", "删除账户", "Eliminar cuenta", "Excluir conta", "Supprimer le compte", "계정 삭제", "Hapus akun", "刪除帳戶", "Usuń konto" },

        ["add.title"] = new[] { "Thêm thiết bị", "Add device", "添加设备", "Añadir dispositivo", "Adicionar dispositivo", "Ajouter un appareil", "기기 추가", "Tambah perangkat", "新增裝置", "Dodaj urządzenie" },
        ["add.child_device"] = new[] { "Máy riêng của con", "Child's own device", "孩子自己的设备", "Equipo propio del niño", "Dispositivo do próprio filho", "Appareil de l'enfant", "자녀 전용 기기", "Perangkat milik anak", "孩子自己的裝置", "Własne urządzenie dziecka" },
        ["add.child_device_hint"] = new[]
        {
            "Nhập mã ghép nối hiện trên máy của con.",
            "Enter the pairing code shown on your child's device.",
            "输入孩子设备上显示的配对码。",
            "Escribe el código de vinculación que aparece en el equipo del niño.",
            "Digite o código de pareamento exibido no dispositivo do seu filho.",
            "Saisissez le code d'association affiché sur l'appareil de votre enfant.",
            "자녀 기기에 표시된 연결 코드를 입력하세요.",
            "Masukkan kode pemasangan yang tampil di perangkat anak Anda.",
            "輸入孩子裝置上顯示的配對碼。",
            "Wpisz kod parowania widoczny na urządzeniu dziecka.",
        },
        ["add.this_device"] = new[] { "Máy này", "This device", "本机", "Este equipo", "Este dispositivo", "Cet appareil", "이 기기", "Perangkat ini", "本機", "To urządzenie" },
        ["add.this_device_hint"] = new[]
        {
            "Cho con mượn máy này. Giới hạn áp ngay trên máy.",
            "Lend this device to your child. Limits apply right here.",
            "把本机借给孩子使用，限制立即在本机生效。",
            "Presta este equipo a tu hijo. Los límites se aplican aquí mismo.",
            "Empreste este dispositivo ao seu filho. Os limites valem aqui mesmo.",
            "Prêtez cet appareil à votre enfant. Les limites s'appliquent directement ici.",
            "이 기기를 자녀에게 빌려주세요. 제한이 이 기기에 바로 적용돼요.",
            "Pinjamkan perangkat ini ke anak Anda. Batasan langsung berlaku di sini.",
            "把本機借給孩子使用，限制會立即在本機生效。",
            "Pożycz to urządzenie dziecku. Limity działają od razu na nim.",
        },
        ["lend.started"] = new[]
        {
            "Máy này đang cho con mượn. Để dùng lại: Dành cho ba mẹ › Về màn hình chính › Cài đặt.",
            "This device is lent to your child. To use it again: For parents › Go to home screen › Settings.",
            "本机正在借给孩子使用。要恢复使用：家长专用 › 返回主页 › 设置。",
            "Este equipo está prestado a tu hijo. Para volver a usarlo: Para padres › Ir a la pantalla principal › Ajustes.",
            "Este dispositivo está emprestado ao seu filho. Para usá-lo de novo: Para os pais › Ir para a tela inicial › Configurações.",
            "Cet appareil est prêté à votre enfant. Pour le réutiliser : Pour les parents › Aller à l'écran d'accueil › Réglages.",
            "이 기기를 자녀에게 빌려준 상태예요. 다시 사용하려면: 보호자용 › 홈 화면으로 이동 › 설정",
            "Perangkat ini sedang dipinjamkan ke anak Anda. Untuk memakainya lagi: Untuk orang tua › Ke layar utama › Setelan.",
            "本機正借給孩子使用。若要恢復使用：家長專用 › 返回主畫面 › 設定。",
            "To urządzenie jest pożyczone dziecku. Aby znów z niego korzystać: Dla rodziców › Przejdź do ekranu głównego › Ustawienia.",
        },
        ["lend.enroll_failed"] = new[]
        {
            "Chưa thêm được máy này: {error}",
            "Couldn't add this device: {error}",
            "未能添加本机：{error}",
            "No se pudo añadir este equipo: {error}",
            "Não foi possível adicionar este dispositivo: {error}",
            "Impossible d'ajouter cet appareil : {error}",
            "이 기기를 추가하지 못했어요: {error}",
            "Tidak dapat menambahkan perangkat ini: {error}",
            "無法新增本機：{error}",
            "Nie udało się dodać tego urządzenia: {error}",
        },
        ["lend.need_login"] = new[]
        {
            "Đăng nhập tài khoản gia đình trước khi thêm máy này.",
            "Sign in to your family account before adding this device.",
            "请先登录家庭账户再添加本机。",
            "Inicia sesión en la cuenta familiar antes de añadir este equipo.",
            "Entre na conta da família antes de adicionar este dispositivo.",
            "Connectez-vous à votre compte famille avant d'ajouter cet appareil.",
            "이 기기를 추가하기 전에 가족 계정에 로그인하세요.",
            "Masuk ke akun keluarga Anda sebelum menambahkan perangkat ini.",
            "請先登入家庭帳號，再新增本機。",
            "Zaloguj się na konto rodziny, zanim dodasz to urządzenie.",
        },
        ["lend.this_device_label"] = new[]
        {
            "{name} (máy này)",
            "{name} (this device)",
            "{name}（本机）",
            "{name} (este equipo)",
            "{name} (este dispositivo)",
            "{name} (cet appareil)",
            "{name} (이 기기)",
            "{name} (perangkat ini)",
            "{name}（本機）",
            "{name} (to urządzenie)",
        },
        ["lend.paused_note"] = new[]
        {
            "Đang tạm dừng cho mượn: giới hạn chưa áp. Bật lại: Cài đặt › Thêm thiết bị › Máy này.",
            "Lending is paused: limits aren't applied. Turn on again: Settings › Add device › This device.",
            "借用已暂停，限制未生效。重新开启：设置 › 添加设备 › 本机。",
            "Préstamo en pausa: los límites no se aplican. Para activarlo: Ajustes › Añadir dispositivo › Este equipo.",
            "Empréstimo pausado: os limites não estão sendo aplicados. Para reativar: Configurações › Adicionar dispositivo › Este dispositivo.",
            "Prêt en pause : les limites ne s'appliquent pas. Pour le réactiver : Réglages › Ajouter un appareil › Cet appareil.",
            "빌려주기가 일시 중지됐어요. 제한이 적용되지 않아요. 다시 켜려면: 설정 › 기기 추가 › 이 기기",
            "Peminjaman dijeda: batasan tidak berlaku. Aktifkan lagi: Setelan › Tambah perangkat › Perangkat ini.",
            "借用已暫停，限制未生效。重新開啟：設定 › 新增裝置 › 本機。",
            "Pożyczanie wstrzymane: limity nie działają. Aby włączyć ponownie: Ustawienia › Dodaj urządzenie › To urządzenie.",
        },
        ["self.not_managed"] = new[]
        {
            "Máy này chưa có trong gia đình. Vào Cài đặt › Thêm thiết bị › Máy này.",
            "This device isn't in your family yet. Go to Settings › Add device › This device.",
            "本机尚未加入家庭。请前往 设置 › 添加设备 › 本机。",
            "Este equipo aún no está en tu familia. Ve a Ajustes › Añadir dispositivo › Este equipo.",
            "Este dispositivo ainda não faz parte da sua família. Vá em Configurações › Adicionar dispositivo › Este dispositivo.",
            "Cet appareil ne fait pas encore partie de votre famille. Allez dans Réglages › Ajouter un appareil › Cet appareil.",
            "이 기기는 아직 가족에 추가되지 않았어요. 설정 › 기기 추가 › 이 기기로 이동하세요.",
            "Perangkat ini belum ada di keluarga Anda. Buka Setelan › Tambah perangkat › Perangkat ini.",
            "本機尚未加入家庭。請前往 設定 › 新增裝置 › 本機。",
            "To urządzenie nie należy jeszcze do rodziny. Przejdź do Ustawienia › Dodaj urządzenie › To urządzenie.",
        },
        ["self.applied"] = new[]
        {
            "{command}: đã áp dụng trên máy này.",
            "{command}: applied on this device.",
            "{command}：已在本机生效。",
            "{command}: aplicado en este equipo.",
            "{command}: aplicado neste dispositivo.",
            "{command} : appliqué sur cet appareil.",
            "{command}: 이 기기에 적용됐어요.",
            "{command}: diterapkan di perangkat ini.",
            "{command}：已在本機生效。",
            "{command}: zastosowano na tym urządzeniu.",
        },
        ["self.failed"] = new[]
        {
            "{command}: chưa thực hiện được trên máy này. {detail}",
            "{command}: couldn't be done on this device. {detail}",
            "{command}：未能在本机执行。{detail}",
            "{command}: no se pudo hacer en este equipo. {detail}",
            "{command}: não foi possível fazer neste dispositivo. {detail}",
            "{command} : impossible sur cet appareil. {detail}",
            "{command}: 이 기기에서 실행하지 못했어요. {detail}",
            "{command}: tidak dapat dilakukan di perangkat ini. {detail}",
            "{command}：無法在本機執行。{detail}",
            "{command}: nie udało się wykonać na tym urządzeniu. {detail}",
        },
        ["self.not_recorded"] = new[]
        {
            "Đã thực hiện trên máy này nhưng chưa ghi được lịch sử: {error}",
            "Done on this device, but history wasn't saved: {error}",
            "已在本机执行，但未能记录历史：{error}",
            "Hecho en este equipo, pero no se guardó el historial: {error}",
            "Feito neste dispositivo, mas o histórico não foi salvo: {error}",
            "Effectué sur cet appareil, mais l'historique n'a pas été enregistré : {error}",
            "이 기기에서 실행됐지만 기록을 저장하지 못했어요: {error}",
            "Selesai di perangkat ini, tetapi riwayat tidak tersimpan: {error}",
            "已在本機執行，但未能記錄歷史：{error}",
            "Wykonano na tym urządzeniu, ale nie zapisano historii: {error}",
        },

        ["gate.title"] = new[] { "Quyền phụ huynh", "Parent access", "家长权限", "Acceso de padres", "Acesso dos pais", "Accès parent", "보호자 권한", "Akses orang tua", "家長權限", "Dostęp rodzica" },
        ["gate.heading"] = new[] { "Chỉ ba mẹ mới làm được thao tác này.", "Only parents can do this.", "只有家长可以进行此操作。", "Solo los padres pueden hacer esto.", "Só os pais podem fazer isso.", "Seuls les parents peuvent faire cela.", "보호자만 할 수 있어요.", "Hanya orang tua yang dapat melakukan ini.", "只有家長可以進行此操作。", "Tylko rodzice mogą to zrobić." },
        ["gate.pin"] = new[] { "Mã PIN phụ huynh", "Parent PIN", "家长 PIN 码", "PIN de padres", "PIN dos pais", "PIN parent", "보호자 PIN", "PIN orang tua", "家長 PIN 碼", "PIN rodzica" },
        ["gate.pin_hint"] = new[] { "4 đến 6 chữ số", "4 to 6 digits", "4 到 6 位数字", "De 4 a 6 dígitos", "4 a 6 dígitos", "4 à 6 chiffres", "4~6자리 숫자", "4 hingga 6 digit", "4 到 6 位數字", "Od 4 do 6 cyfr" },
        ["gate.confirm"] = new[] { "Xác nhận", "Confirm", "确认", "Confirmar", "Confirmar", "Confirmer", "확인", "Konfirmasi", "確認", "Potwierdź" },
        ["gate.checking"] = new[] { "Đang kiểm tra...", "Checking...", "正在检查...", "Comprobando...", "Verificando…", "Vérification…", "확인 중…", "Memeriksa…", "正在檢查…", "Sprawdzanie…" },
        ["gate.forgot"] = new[] { "Quên PIN?", "Forgot PIN?", "忘记 PIN 码？", "¿Olvidaste el PIN?", "Esqueceu o PIN?", "PIN oublié ?", "PIN을 잊으셨나요?", "Lupa PIN?", "忘記 PIN 碼？", "Nie pamiętasz PIN-u?" },
        ["gate.back_to_pin"] = new[] { "Quay lại nhập PIN", "Back to PIN", "返回输入 PIN 码", "Volver al PIN", "Voltar ao PIN", "Retour au PIN", "PIN 입력으로 돌아가기", "Kembali ke PIN", "返回輸入 PIN 碼", "Wróć do PIN-u" },
        ["gate.email"] = new[] { "Email phụ huynh", "Parent email", "家长邮箱", "Correo de padres", "E-mail dos pais", "E-mail du parent", "부모님 이메일", "Email orang tua", "家長電子郵件", "E-mail rodzica" },
        ["gate.password"] = new[] { "Mật khẩu", "Password", "密码", "Contraseña", "Senha", "Mot de passe", "비밀번호", "Sandi", "密碼", "Hasło" },
        ["gate.new_pin"] = new[] { "Mã PIN mới", "New PIN", "新 PIN 码", "PIN nuevo", "Novo PIN", "Nouveau PIN", "새 PIN", "PIN baru", "新 PIN 碼", "Nowy PIN" },
        ["gate.new_pin_confirm"] = new[] { "Nhập lại mã PIN mới", "Re-enter new PIN", "再次输入新 PIN 码", "Repite el PIN nuevo", "Digite o novo PIN de novo", "Saisissez à nouveau le nouveau PIN", "새 PIN 다시 입력", "Masukkan lagi PIN baru", "再次輸入新 PIN 碼", "Wpisz ponownie nowy PIN" },
        ["gate.reset"] = new[] { "Đặt lại PIN", "Reset PIN", "重设 PIN 码", "Restablecer PIN", "Redefinir PIN", "Réinitialiser le PIN", "PIN 재설정", "Atur ulang PIN", "重設 PIN 碼", "Zresetuj PIN" },
        ["gate.cancel"] = new[] { "Hủy", "Cancel", "取消", "Cancelar", "Cancelar", "Annuler", "취소", "Batal", "取消", "Anuluj" },
        ["gate.required"] = new[] { "Vui lòng nhập đủ thông tin.", "Please fill in all fields.", "请填写完整信息。", "Completa todos los campos.", "Preencha todos os campos.", "Veuillez remplir tous les champs.", "모든 항목을 입력해 주세요.", "Harap isi semua kolom.", "請填寫完整資訊。", "Wypełnij wszystkie pola." },
        ["gate.pin_format"] = new[] { "Mã PIN phải gồm 4 đến 6 chữ số.", "The PIN must be 4 to 6 digits.", "PIN 码须为 4 到 6 位数字。", "El PIN debe tener de 4 a 6 dígitos.", "O PIN deve ter de 4 a 6 dígitos.", "Le PIN doit comporter 4 à 6 chiffres.", "PIN은 4~6자리 숫자여야 해요.", "PIN harus terdiri dari 4 hingga 6 digit.", "PIN 碼須為 4 到 6 位數字。", "PIN musi mieć od 4 do 6 cyfr." },
        ["gate.pin_mismatch"] = new[] { "Mã PIN nhập lại không khớp.", "The PINs don't match.", "两次输入的 PIN 码不一致。", "Los PIN no coinciden.", "Os PINs não coincidem", "Les PIN ne correspondent pas", "PIN이 일치하지 않아요", "PIN tidak cocok", "兩次輸入的 PIN 碼不一致", "PIN-y się nie zgadzają" },
        ["gate.pin_incorrect"] = new[] { "Mã PIN chưa đúng.", "Incorrect PIN.", "PIN 码不正确。", "PIN incorrecto.", "PIN incorreto!", "PIN incorrect !", "PIN이 올바르지 않아요!", "PIN salah!", "PIN 碼不正確！", "Nieprawidłowy PIN!" },
        ["gate.pin_locked"] = new[] { "Nhập sai quá nhiều lần. Thử lại sau 5 phút.", "Too many wrong tries. Try again in 5 minutes.", "错误次数过多，请 5 分钟后再试。", "Demasiados intentos. Vuelve a intentarlo en 5 minutos.", "Muitas tentativas erradas. Tente de novo em 5 minutos.", "Trop d'essais incorrects. Réessayez dans 5 minutes.", "잘못 입력한 횟수가 너무 많아요. 5분 후에 다시 시도해 주세요.", "Terlalu banyak percobaan salah. Coba lagi dalam 5 menit.", "錯誤次數過多，請 5 分鐘後再試。", "Zbyt wiele błędnych prób. Spróbuj ponownie za 5 minut." },
        ["gate.pin_not_set"] = new[]
        {
            "Gia đình chưa có mã PIN. Bấm \"Quên PIN?\" để tạo bằng Email và mật khẩu.",
            "Your family has no PIN yet. Tap \"Forgot PIN?\" to create one with your email and password.",
            "家庭尚未设置 PIN 码。点“忘记 PIN 码？”用邮箱和密码创建。",
            "Tu familia aún no tiene PIN. Pulsa \"¿Olvidaste el PIN?\" para crearlo con tu correo y contraseña.",
            "Sua família ainda não tem PIN. Toque em \"Esqueceu o PIN?\" para criar um com seu e-mail e senha.",
            "Votre famille n'a pas encore de PIN. Appuyez sur « PIN oublié ? » pour en créer un avec votre e-mail et votre mot de passe.",
            "가족에 아직 PIN이 없어요. \"PIN을 잊으셨나요?\"를 눌러 이메일과 비밀번호로 만드세요.",
            "Keluarga Anda belum punya PIN. Ketuk \"Lupa PIN?\" untuk membuatnya dengan email dan sandi Anda.",
            "家庭尚未設定 PIN 碼。點「忘記 PIN 碼？」用電子郵件和密碼建立。",
            "Twoja rodzina nie ma jeszcze PIN-u. Kliknij „Nie pamiętasz PIN-u?”, aby utworzyć go za pomocą e-maila i hasła.",
        },
        ["gate.offline_no_verifiers"] = new[]
        {
            "Không kết nối được máy chủ để kiểm PIN. Máy vẫn giữ giới hạn; hãy thử lại khi có mạng.",
            "Can't reach the server to check the PIN. Limits stay on; try again when online.",
            "无法连接服务器验证 PIN 码。限制保持不变，请联网后再试。",
            "No se puede conectar con el servidor para comprobar el PIN. Los límites siguen activos; inténtalo con conexión.",
            "Não foi possível conectar ao servidor para verificar o PIN. Os limites continuam ativos; tente de novo quando estiver online.",
            "Impossible de joindre le serveur pour vérifier le PIN. Les limites restent actives ; réessayez une fois en ligne.",
            "PIN을 확인할 서버에 연결할 수 없어요. 제한은 그대로 유지돼요. 인터넷에 연결되면 다시 시도하세요.",
            "Tidak dapat terhubung ke server untuk memeriksa PIN. Batasan tetap aktif; coba lagi saat online.",
            "無法連線到伺服器驗證 PIN 碼。限制維持不變，請連上網路後再試。",
            "Nie można połączyć się z serwerem, aby sprawdzić PIN. Limity nadal działają; spróbuj ponownie po połączeniu z internetem.",
        },
        ["gate.reset_failed"] = new[]
        {
            "Chưa đặt lại được PIN: {error}",
            "Couldn't reset the PIN: {error}",
            "未能重设 PIN 码：{error}",
            "No se pudo restablecer el PIN: {error}",
            "Não foi possível redefinir o PIN: {error}",
            "Impossible de réinitialiser le PIN : {error}",
            "PIN을 재설정하지 못했어요: {error}",
            "Tidak dapat mengatur ulang PIN: {error}",
            "無法重設 PIN 碼：{error}",
            "Nie udało się zresetować PIN-u: {error}",
        },
        ["gate.legacy_hint"] = new[]
        {
            "Nhập mã PIN cũ của máy, hoặc Email và mật khẩu của gia đình.",
            "Enter this device's old PIN, or your family email and password.",
            "输入本机原来的 PIN 码，或家庭邮箱和密码。",
            "Escribe el PIN antiguo de este equipo, o el correo y la contraseña de la familia.",
            "Digite o PIN antigo deste dispositivo ou o e-mail e a senha da família.",
            "Saisissez l'ancien PIN de cet appareil, ou l'e-mail et le mot de passe de la famille.",
            "이 기기의 기존 PIN 또는 가족 이메일과 비밀번호를 입력하세요.",
            "Masukkan PIN lama perangkat ini, atau email dan sandi keluarga Anda.",
            "輸入本機原本的 PIN 碼，或家庭電子郵件和密碼。",
            "Wpisz stary PIN tego urządzenia albo e-mail i hasło rodziny.",
        },
        ["gate.wrong_family"] = new[]
        {
            "Tài khoản này không thuộc gia đình quản lý máy.",
            "This account isn't in the family that manages this device.",
            "该账户不属于管理本机的家庭。",
            "Esta cuenta no pertenece a la familia que gestiona este equipo.",
            "Esta conta não pertence à família que gerencia este dispositivo.",
            "Ce compte ne fait pas partie de la famille qui gère cet appareil.",
            "이 계정은 이 기기를 관리하는 가족에 속하지 않아요.",
            "Akun ini bukan bagian dari keluarga yang mengelola perangkat ini.",
            "這個帳戶不屬於管理這部裝置的家庭。",
            "To konto nie należy do rodziny, która zarządza tym urządzeniem.",
        },

        ["menu.plus"] = new[] { "+{n} phút", "+{n} min", "+{n} 分钟", "+{n} min", "+{n} min", "+{n} min", "+{n}분", "+{n} mnt", "+{n} 分鐘", "+{n} min" },
        ["menu.minus"] = new[] { "−{n} phút", "−{n} min", "−{n} 分钟", "−{n} min", "−{n} min", "−{n} min", "−{n}분", "−{n} mnt", "−{n} 分鐘", "−{n} min" },
        ["menu.stop_limit"] = new[] { "Dừng giới hạn giờ", "Stop time limit", "停止时间限制", "Detener límite de tiempo", "Parar limite de tempo", "Arrêter la limite", "시간 제한 끄기", "Hentikan batas waktu", "停止時間限制", "Wyłącz limit czasu" },
        ["menu.limit"] = new[] { "Giới hạn giờ", "Limit time", "限制时间", "Limitar tiempo", "Limitar tempo", "Limiter le temps", "시간 제한", "Batasi waktu", "限制時間", "Ogranicz czas" },

        ["unpair.failed"] = new[]
        {
            "Chưa gỡ được máy khỏi gia đình: {error}. Giới hạn vẫn giữ.",
            "Couldn't remove the device from your family: {error}. Limits stay on.",
            "未能将设备移出家庭：{error}。限制保持不变。",
            "No se pudo quitar el equipo de tu familia: {error}. Los límites siguen activos.",
            "Não foi possível remover o dispositivo da sua família: {error}. Os limites continuam ativos.",
            "Impossible de retirer l'appareil de votre famille : {error}. Les limites restent actives.",
            "가족에서 기기를 삭제하지 못했어요: {error}. 제한은 그대로 유지돼요.",
            "Tidak dapat menghapus perangkat dari keluarga Anda: {error}. Batasan tetap aktif.",
            "無法將裝置移出家庭：{error}。限制維持不變。",
            "Nie udało się usunąć urządzenia z rodziny: {error}. Limity nadal działają.",
        },
        ["unpair.offline"] = new[]
        {
            "Cần có mạng để gỡ máy khỏi gia đình. Giới hạn vẫn giữ.",
            "You need a connection to remove the device from your family. Limits stay on.",
            "需要联网才能将设备移出家庭。限制保持不变。",
            "Necesitas conexión para quitar el equipo de tu familia. Los límites siguen activos.",
            "Você precisa de conexão para remover o dispositivo da sua família. Os limites continuam ativos.",
            "Une connexion est nécessaire pour retirer l'appareil de votre famille. Les limites restent actives.",
            "가족에서 기기를 삭제하려면 인터넷 연결이 필요해요. 제한은 그대로 유지돼요.",
            "Perlu koneksi internet untuk menghapus perangkat dari keluarga Anda. Batasan tetap aktif.",
            "需要連上網路才能將裝置移出家庭。限制維持不變。",
            "Aby usunąć urządzenie z rodziny, potrzebne jest połączenie z internetem. Limity nadal działają.",
        },
        ["auth.device_locked"] = new[]
        {
            "Máy này đang được một gia đình khác quản lý nên không đăng nhập tài khoản này được. Giới hạn vẫn giữ.",
            "This device is managed by another family, so this account can't sign in here. Limits stay on.",
            "本机由其他家庭管理，无法登录此账户。限制保持不变。",
            "Este equipo lo gestiona otra familia, así que esta cuenta no puede iniciar sesión aquí. Los límites siguen activos.",
            "Este dispositivo é gerenciado por outra família, por isso esta conta não pode entrar aqui. Os limites continuam ativos.",
            "Cet appareil est géré par une autre famille : ce compte ne peut donc pas s'y connecter. Les limites restent actives.",
            "이 기기는 다른 가족이 관리하고 있어 이 계정으로 로그인할 수 없어요. 제한은 그대로 유지돼요.",
            "Perangkat ini dikelola keluarga lain, jadi akun ini tidak dapat masuk di sini. Batasan tetap aktif.",
            "本機由其他家庭管理，因此無法在此登入這個帳號。限制維持不變。",
            "To urządzenie jest zarządzane przez inną rodzinę, więc nie można się na nim zalogować tym kontem. Limity nadal działają.",
        },
        ["reauth.title"] = new[] { "Xác nhận mật khẩu", "Confirm password", "确认密码", "Confirmar contraseña", "Confirmar senha", "Confirmer le mot de passe", "비밀번호 확인", "Konfirmasi sandi", "確認密碼", "Potwierdź hasło" },
        ["reauth.body"] = new[]
        {
            "Để an toàn, nhập lại mật khẩu tài khoản TalneTec.",
            "For your security, enter your TalneTec account password again.",
            "为了安全，请再次输入 TalneTec 账户密码。",
            "Por seguridad, vuelve a escribir la contraseña de tu cuenta TalneTec.",
            "Por segurança, digite de novo a senha da sua conta TalneTec.",
            "Pour votre sécurité, saisissez à nouveau le mot de passe de votre compte TalneTec.",
            "안전을 위해 TalneTec 계정 비밀번호를 다시 입력하세요.",
            "Demi keamanan, masukkan lagi sandi akun TalneTec Anda.",
            "為了安全，請再次輸入 TalneTec 帳號密碼。",
            "Ze względów bezpieczeństwa wpisz ponownie hasło do konta TalneTec.",
        },
        ["reauth.ok"] = new[] { "Xác nhận", "Confirm", "确认", "Confirmar", "Confirmar", "Confirmer", "확인", "Konfirmasi", "確認", "Potwierdź" },
        ["reauth.cancelled"] = new[] { "Đã hủy xác nhận mật khẩu.", "Password confirmation cancelled.", "已取消密码确认。", "Confirmación de contraseña cancelada.", "Confirmação de senha cancelada.", "Confirmation du mot de passe annulée.", "비밀번호 확인이 취소됐어요.", "Konfirmasi sandi dibatalkan.", "已取消密碼確認。", "Anulowano potwierdzenie hasła." },
        ["reauth.invalid"] = new[] { "Mật khẩu chưa đúng.", "Incorrect password.", "密码不正确。", "Contraseña incorrecta.", "Senha incorreta.", "Mot de passe incorrect.", "비밀번호가 올바르지 않아요.", "Sandi salah.", "密碼不正確。", "Nieprawidłowe hasło." },
        ["reauth.not_set"] = new[]
        {
            "Tài khoản chưa có mật khẩu. Ở màn đăng nhập, bấm \"Quên mật khẩu\" để đặt mật khẩu.",
            "This account has no password yet. On the sign-in screen, tap \"Forgot password\" to set one.",
            "该账户尚未设置密码。请在登录页点“忘记密码”设置。",
            "Esta cuenta aún no tiene contraseña. En la pantalla de inicio de sesión, pulsa \"¿Olvidaste la contraseña?\" para crearla.",
            "Esta conta ainda não tem senha. Na tela de login, toque em \"Esqueceu a senha\" para criar uma.",
            "Ce compte n'a pas encore de mot de passe. Sur l'écran de connexion, appuyez sur « Mot de passe oublié » pour en définir un.",
            "이 계정에는 아직 비밀번호가 없어요. 로그인 화면에서 \"비밀번호 찾기\"를 눌러 설정하세요.",
            "Akun ini belum punya sandi. Di layar masuk, ketuk \"Lupa sandi\" untuk membuatnya.",
            "這個帳號尚未設定密碼。請在登入畫面點「忘記密碼」設定。",
            "To konto nie ma jeszcze hasła. Na ekranie logowania kliknij „Nie pamiętasz hasła”, aby je ustawić.",
        },
        ["reauth.locked"] = new[] { "Thử sai quá nhiều lần. Vui lòng thử lại sau ít phút.", "Too many tries. Please try again in a few minutes.", "尝试次数过多，请几分钟后再试。", "Demasiados intentos. Inténtalo de nuevo en unos minutos.", "Muitas tentativas. Tente de novo em alguns minutos.", "Trop de tentatives. Veuillez réessayer dans quelques minutes.", "시도 횟수가 너무 많아요. 몇 분 후에 다시 시도해 주세요.", "Terlalu banyak percobaan. Coba lagi dalam beberapa menit.", "嘗試次數過多，請幾分鐘後再試。", "Zbyt wiele prób. Spróbuj ponownie za kilka minut." },

        ["gate.done_applied"] = new[]
        {
            "{command}: đã áp dụng trên máy này.",
            "{command}: applied on this device.",
            "{command}：已在本机生效。",
            "{command}: aplicado en este equipo.",
            "{command}: aplicado neste dispositivo.",
            "{command} : appliqué sur cet appareil.",
            "{command}: 이 기기에 적용됐어요.",
            "{command}: diterapkan di perangkat ini.",
            "{command}：已在本機生效。",
            "{command}: zastosowano na tym urządzeniu.",
        },
        ["gate.done_failed"] = new[]
        {
            "{command}: chưa thực hiện được. {detail}",
            "{command}: couldn't be done. {detail}",
            "{command}：未能执行。{detail}",
            "{command}: no se pudo hacer. {detail}",
            "{command}: não foi possível fazer. {detail}",
            "{command} : impossible à effectuer. {detail}",
            "{command}: 실행하지 못했어요. {detail}",
            "{command}: tidak dapat dilakukan. {detail}",
            "{command}：無法執行。{detail}",
            "{command}: nie udało się wykonać. {detail}",
        },
        ["gate.history_not_saved"] = new[]
        {
            "(chưa ghi được lịch sử)",
            "(history not saved yet)",
            "（尚未记录历史）",
            "(historial aún no guardado)",
            "(histórico ainda não salvo)",
            "(historique pas encore enregistré)",
            "(아직 기록이 저장되지 않음)",
            "(riwayat belum tersimpan)",
            "（尚未記錄歷史）",
            "(historia jeszcze niezapisana)",
        },

        ["leave.confirm"] = new[]
        {
            "Máy này sẽ rời gia đình {family} và không còn bị giới hạn. Chỉ máy này bị ảnh hưởng. Tiếp tục?",
            "This device will leave the {family} family and won't be limited anymore. Only this device is affected. Continue?",
            "本机将离开 {family} 家庭，不再受限制。只影响本机。继续吗？",
            "Este equipo saldrá de la familia {family} y ya no tendrá límites. Solo afecta a este equipo. ¿Continuar?",
            "Este dispositivo vai sair da família {family} e não terá mais limites. Só este dispositivo será afetado. Continuar?",
            "Cet appareil va quitter la famille {family} et ne sera plus limité. Seul cet appareil est concerné. Continuer ?",
            "이 기기는 {family} 가족에서 나가며 더 이상 제한되지 않아요. 이 기기만 영향을 받아요. 계속할까요?",
            "Perangkat ini akan keluar dari keluarga {family} dan tidak dibatasi lagi. Hanya perangkat ini yang terpengaruh. Lanjutkan?",
            "本機將離開 {family} 家庭，不再受到限制。只會影響本機。要繼續嗎？",
            "To urządzenie opuści rodzinę {family} i nie będzie już ograniczane. Dotyczy to tylko tego urządzenia. Kontynuować?",
        },
        ["leave.family_unknown"] = new[] { "hiện tại", "current", "当前", "actual", "atual", "actuelle", "현재", "saat ini", "目前", "obecnej" },
        ["link.other_family"] = new[]
        {
            "Máy này đang thuộc một gia đình khác. Gia đình đó cần gỡ máy trước.",
            "This device belongs to another family. That family needs to remove it first.",
            "本机属于另一个家庭，需要该家庭先移除本机。",
            "Este equipo pertenece a otra familia. Esa familia debe quitarlo primero.",
            "Este dispositivo pertence a outra família. Essa família precisa removê-lo primeiro.",
            "Cet appareil appartient à une autre famille. Cette famille doit d'abord le retirer.",
            "이 기기는 다른 가족에 속해 있어요. 해당 가족이 먼저 기기를 삭제해야 해요.",
            "Perangkat ini milik keluarga lain. Keluarga itu perlu menghapusnya terlebih dahulu.",
            "這部裝置屬於另一個家庭，需要該家庭先將它移除。",
            "To urządzenie należy do innej rodziny. Ta rodzina musi je najpierw usunąć.",
        },

        ["settings.remember"] = new[] { "Ghi nhớ đăng nhập", "Remember sign-in", "记住登录", "Recordar inicio de sesión", "Lembrar login", "Mémoriser la connexion", "로그인 정보 기억", "Ingat info masuk", "記住登入狀態", "Zapamiętaj logowanie" },
        ["login.back_to_child"] = new[] { "Quay lại màn của con", "Back to child screen", "返回孩子页面", "Volver a la pantalla del niño", "Voltar à tela da criança", "Retour à l'écran enfant", "자녀 화면으로 돌아가기", "Kembali ke layar anak", "返回孩子畫面", "Wróć do ekranu dziecka" },
        ["login.back"] = new[] { "Quay lại", "Back", "返回", "Volver", "Voltar", "Retour", "뒤로", "Kembali", "返回", "Wstecz" },
        ["login.needed_for_settings"] = new[] { "Đăng nhập Email và mật khẩu để vào quản lý.", "Sign in with email and password to manage.", "请用邮箱和密码登录以进入管理。", "Inicia sesión con correo y contraseña para gestionar.", "Entre com e-mail e senha para gerenciar.", "Connectez-vous avec votre e-mail et votre mot de passe pour gérer.", "관리하려면 이메일과 비밀번호로 로그인하세요.", "Masuk dengan email dan sandi untuk mengelola.", "請用電子郵件和密碼登入以進入管理。", "Zaloguj się e-mailem i hasłem, aby zarządzać." },
        ["menu.go_home"] = new[] { "Về màn hình chính", "Go to home screen", "返回主页", "Ir a la pantalla principal", "Ir para a tela inicial", "Aller à l'écran d'accueil", "홈 화면으로 가기", "Ke layar utama", "返回主畫面", "Przejdź do ekranu głównego" },
        ["lend.ended"] = new[]
        {
            "Đã kết thúc cho mượn. Máy vẫn ở trong gia đình, giới hạn tạm dừng.",
            "Lending ended. The device stays in your family; limits are paused.",
            "已结束借用。本机仍在家庭中，限制已暂停。",
            "Préstamo terminado. El equipo sigue en tu familia; los límites están en pausa.",
            "Empréstimo encerrado. O dispositivo continua na sua família; os limites estão pausados.",
            "Prêt terminé. L'appareil reste dans votre famille ; les limites sont en pause.",
            "빌려주기가 끝났어요. 기기는 가족에 그대로 있고 제한은 일시 중지됐어요.",
            "Peminjaman selesai. Perangkat tetap di keluarga Anda; batasan dijeda.",
            "已結束借用。本機仍在家庭中，限制已暫停。",
            "Wypożyczenie zakończone. Urządzenie pozostaje w rodzinie; limity są wstrzymane.",
        },
        ["limit.turn_on"] = new[] { "Bật giới hạn", "Turn on limits", "开启限制", "Activar límites", "Ativar limites", "Activer les limites", "제한 켜기", "Nyalakan batasan", "開啟限制", "Włącz limity" },
        ["limit.turn_off"] = new[] { "Tắt giới hạn", "Turn off limits", "关闭限制", "Desactivar límites", "Desativar limites", "Désactiver les limites", "제한 끄기", "Matikan batasan", "關閉限制", "Wyłącz limity" },
        ["limit.lock_now"] = new[] { "Khóa ngay", "Lock now", "立即锁定", "Bloquear ahora", "Bloquear agora", "Verrouiller", "지금 잠그기", "Kunci sekarang", "立即鎖定", "Zablokuj teraz" },
        ["device.remove_this"] = new[] { "Xóa máy này", "Remove this device", "移除本机", "Quitar este equipo", "Remover este dispositivo", "Retirer cet appareil", "이 기기 삭제", "Hapus perangkat ini", "移除本機", "Usuń to urządzenie" },
        ["device.remove"] = new[] { "Xóa thiết bị", "Remove device", "移除设备", "Quitar dispositivo", "Remover dispositivo", "Retirer l'appareil", "기기 삭제", "Hapus perangkat", "移除裝置", "Usuń urządzenie" },
        ["device.rename"] = new[] { "Đổi tên", "Rename", "重命名", "Cambiar nombre", "Renomear", "Renommer", "이름 변경", "Ganti nama", "重新命名", "Zmień nazwę" },
        ["device.apps_other_only_view"] = new[]
        {
            "Ứng dụng cần giới hạn chỉ chỉnh được trên chính máy đó (Cài đặt › Quản lý ứng dụng cần giới hạn).",
            "Limited apps can only be changed on that device itself (Settings › Manage limited apps).",
            "受限应用只能在该设备上修改（设置 › 管理受限应用）。",
            "Las apps limitadas solo se cambian en ese mismo equipo (Ajustes › Gestionar apps limitadas).",
            "Os apps limitados só podem ser alterados no próprio dispositivo (Configurações › Gerenciar apps limitados).",
            "Les applis limitées ne peuvent être modifiées que sur l'appareil lui-même (Réglages › Gérer les applis limitées).",
            "제한된 앱은 해당 기기에서만 변경할 수 있어요 (설정 › 제한할 앱 관리).",
            "Aplikasi yang dibatasi hanya bisa diubah di perangkat itu sendiri (Setelan › Kelola aplikasi yang dibatasi).",
            "受限應用程式只能在該裝置上修改（設定 › 管理受限的應用程式）。",
            "Ograniczane aplikacje można zmienić tylko na tym urządzeniu (Ustawienia › Zarządzaj ograniczanymi aplikacjami).",
        },

        ["welcome.title"] = new[] { "Chào mừng đến với TalneTec", "Welcome to TalneTec", "欢迎使用 TalneTec", "Te damos la bienvenida a TalneTec", "Boas-vindas ao TalneTec", "Bienvenue dans TalneTec", "TalneTec에 오신 것을 환영해요", "Selamat datang di TalneTec", "歡迎使用 TalneTec", "Witaj w TalneTec" },
        ["welcome.subtitle"] = new[] { "Máy tính này sẽ được dùng như thế nào?", "How will this computer be used?", "这台电脑将如何使用？", "¿Cómo se usará este equipo?", "Como este computador será usado?", "Comment cet ordinateur sera-t-il utilisé ?", "이 컴퓨터를 어떻게 사용할까요?", "Bagaimana komputer ini akan digunakan?", "這台電腦將如何使用？", "Jak będzie używany ten komputer?" },
        ["welcome.child"] = new[] { "Máy riêng của con", "Child's own device", "孩子自己的设备", "Equipo propio del niño", "Dispositivo da criança", "Appareil de l'enfant", "자녀 전용 기기", "Perangkat milik anak", "孩子自己的裝置", "Urządzenie dziecka" },
        ["welcome.child_hint"] = new[] { "Kết nối với gia đình bằng mã ghép nối.", "Connect to your family with a pairing code.", "用配对码连接家庭。", "Conéctalo a tu familia con un código de vinculación.", "Conecte à sua família com um código de pareamento.", "Connectez-le à votre famille avec un code d'association.", "연결 코드로 가족과 연결하세요.", "Hubungkan ke keluarga Anda dengan kode pemasangan.", "用配對碼連結家庭。", "Połącz z rodziną za pomocą kodu parowania." },
        ["welcome.parent"] = new[] { "Tôi là ba mẹ: đăng nhập để quản lý gia đình", "I'm a parent: sign in to manage my family", "我是家长：登录以管理家庭", "Soy padre/madre: iniciar sesión para gestionar mi familia", "Sou pai/mãe: entrar para gerenciar minha família", "Je suis parent : me connecter pour gérer ma famille", "부모님이에요: 로그인해서 가족 관리하기", "Saya orang tua: masuk untuk mengelola keluarga", "我是家長：登入以管理家庭", "Jestem rodzicem: zaloguj się, aby zarządzać rodziną" },
        ["welcome.parent_hint"] = new[] { "Đăng nhập bằng Email và mật khẩu để quản lý thiết bị của con.", "Sign in with email and password to manage your child's devices.", "使用电子邮件和密码登录，管理孩子的设备。", "Inicia sesión con correo y contraseña para gestionar los dispositivos de tu hijo.", "Entre com e-mail e senha para gerenciar os dispositivos do seu filho.", "Connectez-vous avec votre e-mail et votre mot de passe pour gérer les appareils de votre enfant.", "이메일과 비밀번호로 로그인하여 자녀의 기기를 관리하세요.", "Masuk dengan email dan sandi untuk mengelola perangkat anak Anda.", "使用電子郵件和密碼登入，管理孩子的裝置。", "Zaloguj się e-mailem i hasłem, aby zarządzać urządzeniami dziecka." },
        ["welcome.privacy"] = new[] { "TalneTec không chụp màn hình, không ghi phím gõ, không đọc nội dung riêng tư.", "TalneTec doesn't take screenshots, record keystrokes or read private content.", "TalneTec 不截屏、不记录按键、不读取隐私内容。", "TalneTec no hace capturas, no registra teclas ni lee contenido privado.", "O TalneTec não faz capturas de tela, não registra o que é digitado e não lê conteúdo privado.", "TalneTec ne fait pas de captures d'écran, n'enregistre pas les frappes et ne lit pas les contenus privés.", "TalneTec는 화면을 캡처하거나 키 입력을 기록하거나 개인 콘텐츠를 읽지 않아요.", "TalneTec tidak mengambil tangkapan layar, merekam ketikan, atau membaca konten pribadi.", "TalneTec 不截圖、不記錄按鍵，也不讀取私人內容。", "TalneTec nie robi zrzutów ekranu, nie rejestruje naciśnięć klawiszy i nie czyta prywatnych treści." },
        ["child.for_parents"] = new[] { "Dành cho ba mẹ", "For parents", "家长专用", "Para padres", "Para os pais", "Pour les parents", "부모님용", "Untuk Orang Tua", "家長專區", "Dla rodziców" },
        ["settings.language"] = new[] { "Ngôn ngữ", "Language", "语言", "Idioma", "Idioma", "Langue", "언어", "Bahasa", "語言", "Język" },
        ["settings.language_system"] = new[] { "Theo hệ thống", "Use system language", "跟随系统", "Según el sistema", "Usar idioma do sistema", "Langue du système", "시스템 언어 사용", "Gunakan bahasa sistem", "跟隨系統", "Język systemu" },
        ["pin.need_password"] = new[] { "Mật khẩu tài khoản (để tạo PIN)", "Account password (to create the PIN)", "账户密码（用于创建 PIN 码）", "Contraseña de la cuenta (para crear el PIN)", "Senha da conta (para criar o PIN)", "Mot de passe du compte (pour créer le PIN)", "계정 비밀번호 (PIN 만들기용)", "Sandi akun (untuk membuat PIN)", "帳號密碼（用於建立 PIN 碼）", "Hasło konta (do utworzenia PIN)" },
    });

    /// <summary>
    /// Adds every key/row pair from DesktopTextData.Rows to the dictionary built above and returns
    /// that same instance, so Table ends up holding both sets. This runs inside a static field
    /// initializer, so an exception thrown here reaches callers as a TypeInitializationException on
    /// the first use of DesktopText. The class then stays unusable for the rest of the run. A
    /// duplicated key therefore shows up as soon as any string is looked up, rather than silently
    /// keeping one of two translations.
    /// </summary>
    private static Dictionary<string, string[]> Merge(Dictionary<string, string[]> core)
    {
        // Each element is deconstructed into a key and its row. The row array reference is stored
        // as is, so this table and DesktopTextData.Rows share the same arrays. A key repeated
        // within DesktopTextData.Rows itself also throws, on its second occurrence, because the
        // first one has already been added by then.
        foreach (var (k, v) in DesktopTextData.Rows)
        {
            // TryAdd returns false instead of overwriting an existing row, and the throw turns
            // that into a hard error that names the key. For example, a DesktopTextData row keyed
            // "gate.title" would stop initialization with the message "DesktopText: duplicate key
            // gate.title" rather than replacing the row defined above.
            if (!core.TryAdd(k, v)) throw new InvalidOperationException($"DesktopText: duplicate key {k}");
        }
        // The input dictionary is filled in place and handed back, so the caller's literal and the
        // stored Table are the same object.
        return core;
    }

    /// <summary>
    /// Every key in the merged table, including those added from DesktopTextData.Rows. This is the
    /// dictionary's own key collection, not a snapshot. Its enumeration order is the dictionary's,
    /// which is neither sorted nor promised to match the order of the entries above, so anything
    /// that needs a stable order must sort it.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => Table.Keys;

    /// <summary>
    /// Maps a language to a language tag. The discard arm returns "vi", so Vietnamese, and also any
    /// integer cast to DesktopLang that names no listed member, yields "vi". The two Chinese
    /// variants get script tags, "zh-Hans" and "zh-Hant", Portuguese gets the regional "pt-BR", and
    /// the rest get bare language codes. Culture() builds region-specific culture names instead, so
    /// the two methods can return different strings for the same language.
    /// </summary>
    public static string LanguageTag(DesktopLang lang) => lang switch
    {
        DesktopLang.En => "en",
        DesktopLang.Zh => "zh-Hans",
        DesktopLang.Es => "es",
        DesktopLang.PtBr => "pt-BR",
        DesktopLang.Fr => "fr",
        DesktopLang.Ko => "ko",
        DesktopLang.Id => "id",
        DesktopLang.ZhHant => "zh-Hant",
        DesktopLang.Pl => "pl",
        _ => "vi",
    };
    /// <summary>
    /// Reads the app language through UpgradeCopy.CurrentLang() on every call and maps it with the
    /// overload above. For example, if the current language is DesktopLang.Fr, the result is "fr".
    /// Nothing is cached, so a language change shows up on the next call.
    /// </summary>
    public static string LanguageTag() => LanguageTag(UpgradeCopy.CurrentLang());

    /// <summary>
    /// Builds a CultureInfo for the current app language, for formatting that should follow the
    /// in-app choice. Most languages get a region-qualified name, e.g. Es gives "es-ES".
    /// Traditional Chinese maps to "zh-TW", while LanguageTag gives "zh-Hant". Any unlisted value
    /// falls to "vi-VN". GetCultureInfo returns a cached read-only instance, so changing its number
    /// or date formats requires cloning it first. The language is read again on each call.
    /// </summary>
    public static System.Globalization.CultureInfo Culture() => System.Globalization.CultureInfo.GetCultureInfo(UpgradeCopy.CurrentLang() switch
    {
        DesktopLang.En => "en-US",
        DesktopLang.Zh => "zh-Hans",
        DesktopLang.Es => "es-ES",
        DesktopLang.PtBr => "pt-BR",
        DesktopLang.Fr => "fr-FR",
        DesktopLang.Ko => "ko-KR",
        DesktopLang.Id => "id-ID",
        DesktopLang.ZhHant => "zh-TW",
        DesktopLang.Pl => "pl-PL",
        _ => "vi-VN",
    });

    /// <summary>
    /// Convenience overload that resolves against the language UpgradeCopy.CurrentLang() returns at
    /// the moment of the call and passes the placeholder pairs through unchanged. Text already
    /// shown on screen does not update when the language changes; it has to be fetched again.
    /// </summary>
    public static string T(string key, params (string Name, object Value)[] args)
        => T(UpgradeCopy.CurrentLang(), key, args);

    /// <summary>
    /// Resolves in a fixed order. An unknown key returns the key itself. Otherwise the language's
    /// column is read, with a fallback to English when that cell is out of range, null or empty,
    /// and then each {name} token is replaced. For example, T(DesktopLang.Ko, "menu.plus", ("n",
    /// 15)) reads "+{n}분" and returns "+15분". With no pairs the params array is empty, so the text
    /// comes back exactly as stored.
    /// </summary>
    public static string T(DesktopLang lang, string key, params (string Name, object Value)[] args)
    {
        // A missing key does not throw: T("gate.nothing") returns "gate.nothing", and any
        // placeholder pairs are ignored. A key that is absent or mistyped therefore appears on
        // screen as raw text. Row(), by contrast, throws for the same key.
        if (!Table.TryGetValue(key, out var row)) return key;
        // The enum's integer value is the column index, which ties the DesktopLang numbering to
        // the column order of every row in both tables.
        var i = (int)lang;
        // The bounds check turns a negative index, or one past the end of a short row, into an
        // empty string so the next line can fall back. For example, a DesktopTextData row with
        // only two cells, read for Polish, reaches the English fallback instead of throwing.
        var text = i >= 0 && i < row.Length ? row[i] : "";
        // A null or empty cell, whether missing or left blank in a row, is replaced by the English
        // column. The fallback text then goes through the same placeholder replacement below, so
        // {error} and similar tokens are still filled in English.
        if (string.IsNullOrEmpty(text)) text = row[(int)DesktopLang.En];
        // Pairs are applied in the order given, and each Replace swaps every occurrence of
        // "{name}" with ordinal matching. A null value becomes an empty string. Tokens that have
        // no matching pair stay in the output literally, and pairs whose token is absent have no
        // effect. A value that itself contains "{x}" can be rewritten by a later pair named x.
        // Values become text through ToString(), which uses the thread's current culture, not
        // Culture(). Example: T(DesktopLang.Fr, "lend.enroll_failed", ("error", "timeout")) gives
        // "Impossible d'ajouter cet appareil : timeout".
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", value?.ToString() ?? "");
        return text;
    }

    /// <summary>
    /// Lists the placeholder names in a text, without braces, sorted with the default string
    /// comparer, so where a token sits in the sentence does not affect the result. Only lowercase
    /// ASCII letters and underscores count as a name, so "{Name}" or "{n2}" are not reported. Every
    /// occurrence is kept, so a name used twice appears twice. Example: "{command}: couldn't be
    /// done. {detail}" yields command, detail, and "+{n} min" yields n. An empty text yields an
    /// empty sequence.
    /// </summary>
    public static IEnumerable<string> Placeholders(string text) =>
        System.Text.RegularExpressions.Regex.Matches(text, @"\{([a-z_]+)\}")
            .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value)
            .OrderBy(x => x);

    /// <summary>
    /// Returns the stored row for a key, and throws KeyNotFoundException when the key is unknown,
    /// unlike T. It gives back the array held in the table, not a copy. Writing to its elements
    /// changes what T returns for that key from then on, and for rows that came from
    /// DesktopTextData.Rows it changes the array held there too.
    /// </summary>
    public static string[] Row(string key) => Table[key];
}
