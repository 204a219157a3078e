/*
 * Holds the localized UI text, a field-only file record and the program entry point. Strings keeps
 * the current language in the static Lang, and S(i) returns entry i from that language's array.
 * Main sets the TLS protocols and WinForms rendering defaults, deletes a leftover ".old" copy of
 * the running executable and calls Settings.Load before running MainForm.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace L2Launcher
{
    static class Strings
    {
        // English is the fallback (index 0). Arrays are aligned by index.
        // Order: Play, Repair, Language, Window, Resolution, News, Status, Online, Offline,
        //        players, CheckFiles, Downloading, Ready, NotInstalled, NoServer, Register, Updated
        public static readonly string[] Langs = { "en", "tr", "ru", "uk", "pt", "es", "el", "pl" };
        public static readonly Dictionary<string, string> LangNames = new Dictionary<string, string>
        {
            { "en", "English" }, { "tr", "Türkçe" }, { "ru", "Русский" }, { "uk", "Українська" },
            { "pt", "Português (BR)" }, { "es", "Español" }, { "el", "Ελληνικά" }, { "pl", "Polski" }
        };

        /// <summary>
        /// Every array must keep the English length and order, because S uses the same index in
        /// every language and an index past the end throws. Each code in Langs also needs an entry
        /// in LangNames, since MainForm looks up LangNames by every Langs entry.
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
        {
            { "en", new[] { "PLAY", "Check & repair", "Language", "Window mode", "Resolution", "News", "Server status", "Online", "Offline", "players online", "Checking files…", "Downloading", "Ready to play", "Put the launcher in your Lineage II folder (next to the 'system' folder).", "Could not reach the server.", "Create account", "Launcher updated. Please start it again." } },
            { "tr", new[] { "OYNA", "Kontrol et & onar", "Dil", "Pencere modu", "Çözünürlük", "Haberler", "Sunucu durumu", "Açık", "Kapalı", "oyuncu çevrimiçi", "Dosyalar kontrol ediliyor…", "İndiriliyor", "Oynamaya hazır", "Launcher'ı Lineage II klasörüne ('system' klasörünün yanına) koy.", "Sunucuya ulaşılamadı.", "Hesap oluştur", "Launcher güncellendi. Lütfen yeniden başlat." } },
            { "ru", new[] { "ИГРАТЬ", "Проверить файлы", "Язык", "Оконный режим", "Разрешение", "Новости", "Состояние сервера", "Онлайн", "Офлайн", "игроков онлайн", "Проверка файлов…", "Загрузка", "Готово к игре", "Помести лаунчер в папку Lineage II (рядом с папкой 'system').", "Не удалось связаться с сервером.", "Создать аккаунт", "Лаунчер обновлён. Запусти его снова." } },
            { "uk", new[] { "ГРАТИ", "Перевірити файли", "Мова", "Віконний режим", "Роздільність", "Новини", "Стан сервера", "Онлайн", "Офлайн", "гравців онлайн", "Перевірка файлів…", "Завантаження", "Готово до гри", "Поклади лаунчер у теку Lineage II (поруч із текою 'system').", "Не вдалося зв'язатися із сервером.", "Створити акаунт", "Лаунчер оновлено. Запусти його знову." } },
            { "pt", new[] { "JOGAR", "Verificar e reparar", "Idioma", "Modo janela", "Resolução", "Notícias", "Status do servidor", "Online", "Offline", "jogadores online", "Verificando arquivos…", "Baixando", "Pronto para jogar", "Coloque o launcher na pasta do Lineage II (ao lado da pasta 'system').", "Não foi possível conectar ao servidor.", "Criar conta", "Launcher atualizado. Abra-o novamente." } },
            { "es", new[] { "JUGAR", "Comprobar y reparar", "Idioma", "Modo ventana", "Resolución", "Noticias", "Estado del servidor", "En línea", "Fuera de línea", "jugadores en línea", "Comprobando archivos…", "Descargando", "Listo para jugar", "Coloca el launcher en la carpeta de Lineage II (junto a la carpeta 'system').", "No se pudo conectar con el servidor.", "Crear cuenta", "Launcher actualizado. Ábrelo de nuevo." } },
            { "el", new[] { "ΠΑΙΞΕ", "Έλεγχος & επισκευή", "Γλώσσα", "Παράθυρο", "Ανάλυση", "Νέα", "Κατάσταση server", "Online", "Offline", "παίκτες online", "Έλεγχος αρχείων…", "Λήψη", "Έτοιμο για παιχνίδι", "Βάλε τον launcher στον φάκελο του Lineage II (δίπλα στον φάκελο 'system').", "Δεν ήταν δυνατή η σύνδεση με τον server.", "Δημιουργία λογαριασμού", "Ο launcher ενημερώθηκε. Άνοιξέ τον ξανά." } },
            { "pl", new[] { "GRAJ", "Sprawdź i napraw", "Język", "Tryb okna", "Rozdzielczość", "Aktualności", "Stan serwera", "Online", "Offline", "graczy online", "Sprawdzanie plików…", "Pobieranie", "Gotowe do gry", "Umieść launcher w folderze Lineage II (obok folderu 'system').", "Nie udało się połączyć z serwerem.", "Załóż konto", "Launcher zaktualizowany. Uruchom go ponownie." } }
        };

        /// <summary>
        /// MainForm sets this on load and whenever the language box changes.
        /// </summary>
        public static string Lang = "en";
        /// <summary>
        /// A language missing from T falls back to English. For example, S(12) with Lang "pt"
        /// returns "Pronto para jogar".
        /// </summary>
        public static string S(int i)
        {
            string[] a; return (T.TryGetValue(Lang, out a) ? a : T["en"])[i];
        }
    }

    class FileEntry { public string Path; public string Url; public string Sha256; public long Size; }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This is set before any web request, so later ServicePointManager-based connections
            // negotiate TLS 1.2 or 1.3.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12
                | System.Net.SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The name is the running executable's path plus ".old". Failure to delete it is
                // ignored, so the delete is tried again on the next start.
                string selfUpdated = System.Reflection.Assembly.GetExecutingAssembly().Location + ".old";
                if (System.IO.File.Exists(selfUpdated)) System.IO.File.Delete(selfUpdated);
            }
            catch { }
            Settings.Load();
            Application.Run(new MainForm());
        }
    }
}
