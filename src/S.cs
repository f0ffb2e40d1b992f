using System;
using System.Globalization;

namespace CyneRex.WebSetup {
    /// <summary>
    /// Строки интерфейса на русском и английском.
    /// </summary>
    internal static class S {
        /// <summary>
        /// Выбирает язык интерфейса по коду локали: "ru" включает русский,
        /// любой другой код английский.
        /// </summary>
        public static void UseLocale(string locale) {
            // Ignores case, so "RU" also selects Russian; null or any other code selects English.
            Ru = string.Equals(locale, "ru", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads Ru on every call, so each property returns text in the current language and
        /// changes follow UseLocale immediately.
        /// </summary>
        private static string T(string ru, string en) { return Ru ? ru : en; }

        public static string Subtitle(string version) {
            return T("Версия " + version + " · установка через интернет", "Version " + version + " · online setup");
        }
        public static string Loading     { get { return T("Получаем сведения о версии…", "Checking the latest version…"); } }
        public static string Cancel      { get { return T("Отмена", "Cancel"); } }
        public static string Close       { get { return T("Закрыть", "Close"); } }
        public static string Retry       { get { return T("Повторить", "Retry"); } }
        public static string OpenLog     { get { return T("Открыть журнал", "Open log"); } }
        public static string DeleteFiles { get { return T("Удалить файлы", "Delete files"); } }
        public static string OfflineLink { get { return T("Скачать полный установщик", "Download the full installer"); } }

        public static string DownloadingTitle(string product) { return T("Загрузка " + product, "Downloading " + product); }
        public static string AddingTitle      { get { return T("Загрузка недостающих частей", "Downloading the missing parts"); } }
        public static string WhyDownload(string total) {
            return T("Скачиваем все, что нужно для работы программы: " + total + ".",
                     "Downloading everything the program needs: " + total + ".");
        }
        public static string WhyAdd(string total) {
            return T("ZenvalorPoster уже установлен, докачиваем части, которых в нем нет: " + total + ".",
                     "ZenvalorPoster is already installed; downloading the parts it lacks: " + total + ".");
        }
        public static string InstallerTitle       { get { return T("Установщик ZenvalorPoster", "ZenvalorPoster installer"); } }
        public static string InstallerDescription { get { return T("Откроется после загрузки: вход в аккаунт и установка", "Opens after the download: sign-in and installation"); } }
        public static string PartProgress(string done, string total) { return T(done + " из " + total, done + " of " + total); }
        public static string BuildingHint     { get { return T("Распаковываем загруженное для установщика, это может занять несколько минут.", "Unpacking the download for the installer, this can take a few minutes."); } }
        public static string AlreadyInstalledTitle { get { return T("Уже установлено", "Already installed"); } }
        public static string AlreadyInstalled(string product, string version) {
            return T(product + " " + version + " уже установлен целиком, загружать нечего. Запустите программу с рабочего стола или из меню «Пуск».",
                     product + " " + version + " is already fully installed, there is nothing to download. Start it from the desktop or the Start menu.");
        }
        public static string Downloading      { get { return T("Загрузка компонентов", "Downloading components"); } }
        public static string Building         { get { return T("Подготовка установщика", "Preparing the installer"); } }
        public static string Applying         { get { return T("Установка компонентов", "Installing components"); } }
        public static string Launching        { get { return T("Запускаем установщик ZenvalorPoster…", "Starting the ZenvalorPoster installer…"); } }
        public static string LaunchingHint    { get { return T("Обычно его окно открывается через несколько секунд.", "Its window usually opens in a few seconds."); } }
        public static string InstallerOpen    { get { return T("Установщик ZenvalorPoster открыт", "The ZenvalorPoster installer is open"); } }
        public static string InstallerRunning { get { return T("Продолжите установку в его окне. Это окно закроется само, когда установка завершится.", "Continue in the installer window. This window closes by itself when setup is complete."); } }
        public static string ResumeHint       { get { return T("Окно можно закрыть: при следующем запуске загрузка продолжится с того же места.", "You can close this window: the next run resumes where it stopped."); } }
        /// <summary>
        /// Speed and eta are optional, and a null value omits that segment. For example, "1.2 GB",
        /// "3.0 GB", "5.0 MB/s" and a null eta give "Downloaded 1.2 GB of 3.0 GB · 5.0 MB/s".
        /// </summary>
        public static string TotalProgress(string done, string total, string speed, string eta) {
            string s = T("Скачано " + done + " из " + total, "Downloaded " + done + " of " + total);
            if (speed != null) s += " · " + speed;
            if (eta != null) s += " · " + T("до конца загрузки около " + eta, "about " + eta + " of download left");
            return s;
        }
        public static string PerSecond(string size) { return T(size + "/с", size + "/s"); }
        public static string DoneTitle           { get { return T("Готово", "Done"); } }
        public static string ComponentsAdded     { get { return T("Компоненты установлены. Их можно использовать сразу; если ZenvalorPoster открыт, перезапустите его.", "Components are installed. Restart ZenvalorPoster if it is running."); } }
        public static string NotFinishedTitle    { get { return T("Установка не завершена", "Setup was not completed"); } }
        /// <summary>
        /// A null kept value selects the shorter text, which gives no size and no advice to delete
        /// the files.
        /// </summary>
        public static string NotFinished(string kept) {
            if (kept == null) return T("Загруженные файлы сохранены, повторный запуск не будет скачивать их заново.",
                "Downloaded files are kept, so the next run will not download them again.");
            return T("Загруженные файлы сохранены (" + kept + "), повторный запуск не будет скачивать их заново. Если устанавливать не будете, удалите их.",
                "Downloaded files are kept (" + kept + "), so the next run will not download them again. If you are not going to install, delete them.");
        }
        public static string FilesDeleted        { get { return T("Загруженные файлы удалены. Повторный запуск скачает их заново.", "Downloaded files are deleted. The next run downloads them again."); } }
        public static string ErrorTitle          { get { return T("Не удалось установить", "Setup failed"); } }
        public static string NetworkError        { get { return T("Не удалось связаться с сервером загрузки. Проверьте подключение к интернету и повторите попытку.", "Could not reach the download server. Check your internet connection and try again."); } }
        public static string ChecksumError       { get { return T("Загруженный файл поврежден, и повторная загрузка не помогла. Попробуйте позже или скачайте полный установщик.", "A downloaded file is corrupted and downloading it again did not help. Try later or use the full installer."); } }
        public static string DiskError(string drive, string need, string free) {
            string ru = "Недостаточно места на диске " + drive + ": нужно около " + need + ", свободно " + free + ".";
            return T(ru, "Not enough space on drive " + drive + ": about " + need + " is needed, " + free + " is free.");
        }
        public static string SignatureError      { get { return T("Не удалось подтвердить подлинность файлов установки, поэтому установка остановлена. Скачайте установщик заново с официального сайта или используйте полный установщик.", "Setup stopped because it could not verify that the downloaded files are genuine. Download the setup again from the official website or use the full installer."); } }
        public static string ElevationCancelled  { get { return T("Для установки нужны права администратора. Запуск отменен.", "Setup needs administrator rights. It was cancelled."); } }
        public static string UnexpectedError(string message) { return T("Ошибка: " + message, "Error: " + message); }
        /// <summary>
        /// As in NotFinished, a null kept value gives the bare question without the size or the
        /// resume note.
        /// </summary>
        public static string ConfirmCancel(string kept) {
            if (kept == null) return T("Прервать установку?", "Stop setup?");
            return T("Прервать установку? Скачанное останется на диске (" + kept + "), и при следующем запуске загрузка продолжится с того же места.",
                     "Stop setup? The download so far stays on disk (" + kept + ") and the next run resumes where it stopped.");
        }

        /// <summary>
        /// Uses binary units. From 1000 MB upward it switches to GB, so 1000 MB shows as 1.0 GB
        /// rather than a four-digit MB count. One decimal is kept below 10 units. For example,
        /// 5,242,880 bytes gives 5.0 MB, 52,428,800 gives 50 MB, and 12 GB gives 12 GB.
        /// </summary>
        public static string Size(long bytes) {
            double mb = bytes / (1024.0 * 1024.0);
            if (mb >= 1000) {
                double gb = mb / 1024;
                return gb.ToString(mb >= 1024 * 10 ? "0" : "0.0", Culture) + T(" ГБ", " GB");
            }
            return mb.ToString(mb >= 10 ? "0" : "0.0", Culture) + T(" МБ", " MB");
        }
        public static string Duration(TimeSpan t) {
            // Under a minute it shows whole seconds, at least 1, so 0.4 s reads 1 s. Under an hour
            // it rounds minutes up, so 61 s reads 2 min and 59.5 min reads 60 min. Longer spans
            // show truncated hours plus the minutes component, so 125.9 minutes reads 2 h 5 min.
            if (t.TotalSeconds < 60) return Math.Max(1, (int)t.TotalSeconds) + T(" с", " s");
            if (t.TotalMinutes < 60) return (int)Math.Ceiling(t.TotalMinutes) + T(" мин", " min");
            return (int)t.TotalHours + T(" ч ", " h ") + t.Minutes + T(" мин", " min");
        }
        private static CultureInfo Culture {
            // Russian uses ru-RU, so decimals print with a comma, as in 5,0 МБ. English uses the
            // invariant culture, with a period.
            get { return Ru ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Starts from the operating system's UI language. The field is public and writable, so
        /// UseLocale can override it after startup.
        /// </summary>
        public static bool Ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
    }
}
