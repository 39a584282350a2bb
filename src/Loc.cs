/*
 * Turns string keys into user interface text in English, Russian or Armenian, using three
 * dictionaries that share the same keys. The static Current holds the active language code and
 * starts as "en". The Table property reads Current on every lookup, so after a call to Set, every
 * later T or F call returns text in the new language, while text already shown is left as it was.
 * ResolveSystem only works out a code from the operating system's UI culture; a caller has to pass
 * that code to Set for it to take effect. If a key is missing from the active dictionary, T
 * returns the key itself rather than the English text. F sends the looked-up text to
 * string.Format, so the {0}…{n} placeholders in every language's version of a key must be covered
 * by the arguments passed.
 */
using System.Globalization;

namespace DiskSpaceAnalyzer;

// Локализация интерфейса: языки hy/en/ru, определяемые по системной культуре UI.
public static class Loc
{
    // Текущий язык: "hy", "en" или "ru".
    public static string Current { get; private set; } = "en";

    // Английская таблица строк; используется для любого языка, кроме hy/ru.
    private static readonly Dictionary<string, string> En = new()
    {
        // Команды меню «Анализ»
        ["m_analyze"] = "Analysis",
        ["m_stop"] = "Stop",
        ["m_back"] = "Back",
        ["m_explorer"] = "Explorer",
        ["m_cmd"] = "Command prompt",
        ["m_props"] = "Properties",
        ["m_delete"] = "Delete to Recycle Bin",
        ["m_settings"] = "Settings",
        ["m_help"] = "Help",
        // Подсказки кнопок панели инструментов
        ["tip_analyze"] = "Analyze a drive or folder",
        ["tip_stop"] = "Stop scanning",
        ["tip_back"] = "Up one level (Backspace)",
        ["tip_explorer"] = "Open selection in Explorer",
        ["tip_cmd"] = "Open command prompt in the selected folder",
        ["tip_props"] = "Properties of the selected file or folder",
        ["tip_delete"] = "Delete selection to Recycle Bin (Del).\nArrow — permanent delete (Shift+Del)",
        ["tip_filter"] = "Filter current list rows by name",
        ["filter_placeholder"] = "Filter (Ctrl+F)",
        ["m_help_instructions"] = "User guide",
        ["m_help_about"] = "About",
        ["m_help_checkupdate"] = "Check for updates",
        ["m_delete_menu_recycle"] = "Delete to Recycle Bin",
        ["m_delete_menu_perm"] = "Delete permanently…",
        // Вкладки и заголовки столбцов
        ["tab_folders"] = "Files and folders",
        ["tab_ext"] = "File types",
        ["col_name"] = "Name",
        ["col_size"] = "Size",
        ["col_percent"] = "%",
        ["col_files"] = "Files",
        ["col_folders"] = "Folders",
        ["col_filename"] = "File name",
        ["col_location"] = "Location",
        ["col_ext"] = "Extension",
        // Категории типов файлов
        ["cat_all"] = "All",
        ["cat_video"] = "Videos",
        ["cat_music"] = "Music",
        ["cat_docs"] = "Documents",
        ["cat_images"] = "Images",
        ["cat_archives"] = "Archives",
        // Контекстное меню
        ["ctx_open"] = "Open",
        ["ctx_explorer"] = "Open in Explorer",
        ["ctx_copy"] = "Copy path",
        ["ctx_delete_perm"] = "Delete permanently",
        // Строка состояния и сообщения
        ["status_ready"] = "Ready",
        ["status_pick"] = "Pick a drive or folder in the Analysis menu to start.",
        ["status_scanning"] = "Scanning…",
        ["status_progress"] = "Scanning: {0} — {1} files, {2}, {3}",
        ["status_done"] = "Done: {0} files, {1} folders, {2} in {3}.",
        ["status_done_skipped"] = " Skipped folders (no access): {0}.",
        ["status_cancelled"] = "Scanning cancelled.",
        ["status_scan_error"] = "Scanning error.",
        ["status_all_done"] = "Analysis finished: {0} drive(s). Pick a drive or folder in the tree on the left.",
        ["status_all_errors"] = "Analysis finished with errors: {0}",
        ["status_no_drives"] = "No available local drives.",
        ["status_drive_not_scanned"] = "This drive is not analyzed yet. Press Analysis or F5.",
        ["status_deleted_recycle"] = "Moved to Recycle Bin: {0}.",
        ["status_deleted_perm"] = "Permanently deleted: {0}.",
        ["status_delete_errors"] = "Deletion finished with errors ({0}): {1}",
        ["status_perm_errors"] = "Permanent deletion finished with errors ({0}): {1}",
        ["status_copied_one"] = "Path copied: {0}",
        ["status_copied_many"] = "Paths copied: {0}.",
        // Сводка и подсказки
        ["summary_drive"] = "Drive {0}   Total: {1}   Free: {2}   Used: {3} ({4})",
        ["summary_notready"] = "Drive {0} is not ready.",
        ["summary_scan"] = "Analyzed: {0} files, {1} folders, {2} in {3}",
        ["summary_skipped"] = "   Skipped (no access): {0} — click to view",
        ["summary_nodata"] = "No analysis data.",
        ["hint_start"] = "No data yet.\nPress Analysis and pick a drive or folder —\nor click here.\n\nDouble-click a row to open,\nright-click for the context menu.",
        ["hint_filter"] = "Nothing matches filter \"{0}\".\nEsc clears the filter.",
        ["hint_folder_empty"] = "This folder is empty.",
        ["crumb_nopath"] = "No path selected",
        ["pie_empty"] = "No data for the chart",
        ["pie_rest"] = "Others",
        ["pie_click"] = "Click to open the folder",
        ["ext_none"] = "(no extension)",
        ["files_header"] = "{0} — {1} files, {2}",
        ["files_filter_suffix"] = "   (filter: {0} of {1})",
        // Диалоги
        ["dlg_delete_title"] = "Delete",
        ["dlg_delete_msg"] = "Move {0} item(s), {1} total, to the Recycle Bin?\n\n{2}",
        ["dlg_perm_title"] = "Permanent delete",
        ["dlg_perm_msg"] = "PERMANENTLY delete {0} item(s), {1} total?\n\nItems will NOT go to the Recycle Bin — recovery will be impossible.\n\n{2}",
        ["dlg_skipped_title"] = "Skipped folders (no access)",
        ["dlg_skipped_more"] = "… and {0} more (first {1} shown)",
        ["dlg_close"] = "Close",
        ["dlg_copy_list"] = "Copy list",
        ["dlg_settings_title"] = "Settings",
        ["dlg_language"] = "Interface language",
        ["dlg_lang_system"] = "System default",
        ["dlg_lang_hy"] = "Հայերեն",
        ["dlg_lang_en"] = "English",
        ["dlg_lang_ru"] = "Русский",
        ["dlg_autoupdate"] = "Automatically check for updates at startup",
        ["dlg_save"] = "Save",
        ["dlg_cancel"] = "Cancel",
        ["dlg_about_title"] = "About",
        ["about_version"] = "Version {0}",
        ["about_desc"] = "Portable disk space analyzer for Windows.",
        ["dlg_instructions_title"] = "User guide",
        ["instructions_body"] =
            "1. Analysis\n" +
            "The Analysis menu: all local drives, a single drive, a chosen folder or recent scans. F5 repeats the analysis of the current session. Progress and the Stop button are in the status bar.\n\n" +
            "2. Navigation\n" +
            "The tree on the left and double-clicking a row open a folder. Back and Backspace go one level up. The breadcrumb trail above the list leads to any path segment. Clicking a pie slice opens its folder.\n\n" +
            "3. Lists and filter\n" +
            "Sort by clicking a column header. Name filter: Ctrl+F, clear: Esc. Bars in the % column show the size share.\n\n" +
            "4. File types\n" +
            "The File types tab: categories and extensions. Clicking an extension lists all such files with their locations.\n\n" +
            "5. Deleting\n" +
            "Select rows and press Del (Recycle Bin) or Shift+Del (permanent, with a warning). Right-click opens the context menu: Explorer, properties, copy path. Sizes are recalculated after deletion.\n\n" +
            "6. Updates and settings\n" +
            "Help → Check for updates downloads a new version from the SELBENIX site, verifies its signature and checksum, and replaces the program file. Settings: interface language and automatic update check at startup.\n\n" +
            "Skipped folders (no access) are listed via the link in the summary below the list.",
        // Обновление
        ["upd_title"] = "Update",
        ["upd_available"] = "Version {0} is available (you have {1}), {2}.\nDownload and install now?",
        ["upd_latest"] = "You have the latest version ({0}).",
        ["upd_check_fail"] = "Could not check for updates: {0}",
        ["upd_downloading"] = "Downloading update… {0}%",
        ["upd_verify_fail"] = "Downloaded file checksum mismatch. Update cancelled.",
        ["upd_apply_fail"] = "Could not apply the update: {0}",
        ["upd_bad_manifest"] = "Update manifest is corrupted or unsigned.",
        // Ошибки и меню дисков
        ["err_unexpected"] = "Unexpected application error:\n\n{0}\n\nIf it repeats, please report it to the developer.",
        ["err_open_file"] = "Open file",
        ["err_explorer"] = "Explorer",
        ["err_cmd"] = "Command prompt",
        ["err_props"] = "Properties",
        ["err_props_msg"] = "Could not open the properties dialog for:\n{0}",
        ["err_clipboard"] = "Clipboard",
        ["menu_all_drives"] = "All local drives",
        ["menu_drive"] = "{0} — {1} free of {2}",
        ["menu_pick_folder"] = "Choose folder…",
        ["menu_recent"] = "Recent:",
        ["folder_dlg_title"] = "Choose a folder to analyze",
        ["scan_error_title"] = "Scanning error",
        ["no_drives_title"] = "Analysis",
    };

    // Русская таблица строк.
    private static readonly Dictionary<string, string> Ru = new()
    {
        ["m_analyze"] = "Анализ",
        ["m_stop"] = "Стоп",
        ["m_back"] = "Назад",
        ["m_explorer"] = "Проводник",
        ["m_cmd"] = "Командная строка",
        ["m_props"] = "Свойства",
        ["m_delete"] = "Удалить в Корзину",
        ["m_settings"] = "Настройки",
        ["m_help"] = "Помощь",
        ["tip_analyze"] = "Анализ диска или папки",
        ["tip_stop"] = "Остановить сканирование",
        ["tip_back"] = "На уровень вверх (Backspace)",
        ["tip_explorer"] = "Открыть выбранное в проводнике",
        ["tip_cmd"] = "Открыть командную строку в выбранной папке",
        ["tip_props"] = "Свойства выбранного файла или папки",
        ["tip_delete"] = "Удалить выбранное в корзину (Del).\nСтрелка рядом — безвозвратное удаление (Shift+Del)",
        ["tip_filter"] = "Фильтр строк текущего списка по имени",
        ["filter_placeholder"] = "Фильтр (Ctrl+F)",
        ["m_help_instructions"] = "Инструкция по использованию",
        ["m_help_about"] = "О программе",
        ["m_help_checkupdate"] = "Проверить обновления",
        ["m_delete_menu_recycle"] = "Удалить в корзину",
        ["m_delete_menu_perm"] = "Удалить безвозвратно…",
        ["tab_folders"] = "Файлы и папки",
        ["tab_ext"] = "Типы файлов",
        ["col_name"] = "Имя",
        ["col_size"] = "Размер",
        ["col_percent"] = "%",
        ["col_files"] = "Файлов",
        ["col_folders"] = "Папок",
        ["col_filename"] = "Имя файла",
        ["col_location"] = "Расположение",
        ["col_ext"] = "Расширение",
        ["cat_all"] = "Все",
        ["cat_video"] = "Видео",
        ["cat_music"] = "Музыка",
        ["cat_docs"] = "Документы",
        ["cat_images"] = "Изображения",
        ["cat_archives"] = "Архивы",
        ["ctx_open"] = "Открыть",
        ["ctx_explorer"] = "Открыть в проводнике",
        ["ctx_copy"] = "Копировать путь",
        ["ctx_delete_perm"] = "Удалить безвозвратно",
        ["status_ready"] = "Готово",
        ["status_pick"] = "Выберите диск или папку в меню «Анализ», чтобы начать.",
        ["status_scanning"] = "Сканирование…",
        ["status_progress"] = "Сканирование: {0} — {1} файлов, {2}, {3}",
        ["status_done"] = "Готово: {0} файлов, {1} папок, {2} за {3}.",
        ["status_done_skipped"] = " Пропущено каталогов (нет доступа): {0}.",
        ["status_cancelled"] = "Сканирование отменено.",
        ["status_scan_error"] = "Ошибка сканирования.",
        ["status_all_done"] = "Анализ завершён: {0} диск(ов). Выберите диск или папку в дереве слева.",
        ["status_all_errors"] = "Анализ завершён с ошибками: {0}",
        ["status_no_drives"] = "Нет доступных локальных дисков.",
        ["status_drive_not_scanned"] = "Диск ещё не проанализирован. Нажмите «Анализ» или F5.",
        ["status_deleted_recycle"] = "Удалено в корзину: {0}.",
        ["status_deleted_perm"] = "Удалено безвозвратно: {0}.",
        ["status_delete_errors"] = "Удаление завершено с ошибками ({0}): {1}",
        ["status_perm_errors"] = "Безвозвратное удаление завершено с ошибками ({0}): {1}",
        ["status_copied_one"] = "Путь скопирован: {0}",
        ["status_copied_many"] = "Скопировано путей: {0}.",
        ["summary_drive"] = "Диск {0}   Всего: {1}   Свободно: {2}   Занято: {3} ({4})",
        ["summary_notready"] = "Диск {0} не готов.",
        ["summary_scan"] = "Проанализировано: {0} файлов, {1} папок, {2} за {3}",
        ["summary_skipped"] = "   Пропущено (нет доступа): {0} — кликните, чтобы посмотреть",
        ["summary_nodata"] = "Нет данных анализа.",
        ["hint_start"] = "Пока нет данных.\nНажмите «Анализ» и выберите диск или папку —\nили кликните здесь.\n\nДвойной клик по строке — открыть,\nправый клик — контекстное меню.",
        ["hint_filter"] = "По фильтру «{0}» ничего не найдено.\nEsc — сбросить фильтр.",
        ["hint_folder_empty"] = "Эта папка пуста.",
        ["crumb_nopath"] = "Путь не выбран",
        ["pie_empty"] = "Нет данных для диаграммы",
        ["pie_rest"] = "Остальные",
        ["pie_click"] = "Клик — открыть папку",
        ["ext_none"] = "(без расширения)",
        ["files_header"] = "{0} — {1} файлов, {2}",
        ["files_filter_suffix"] = "   (фильтр: {0} из {1})",
        ["dlg_delete_title"] = "Удаление",
        ["dlg_delete_msg"] = "Удалить в корзину {0} элемент(ов) общим размером {1}?\n\n{2}",
        ["dlg_perm_title"] = "Безвозвратное удаление",
        ["dlg_perm_msg"] = "Удалить БЕЗВОЗВРАТНО {0} элемент(ов) общим размером {1}?\n\nЭлементы НЕ будут помещены в корзину — восстановить их будет невозможно.\n\n{2}",
        ["dlg_skipped_title"] = "Пропущенные каталоги (нет доступа)",
        ["dlg_skipped_more"] = "… и ещё {0} (показаны первые {1})",
        ["dlg_close"] = "Закрыть",
        ["dlg_copy_list"] = "Копировать список",
        ["dlg_settings_title"] = "Настройки",
        ["dlg_language"] = "Язык интерфейса",
        ["dlg_lang_system"] = "Как в системе",
        ["dlg_lang_hy"] = "Հայերեն",
        ["dlg_lang_en"] = "English",
        ["dlg_lang_ru"] = "Русский",
        ["dlg_autoupdate"] = "Автоматически проверять обновления при запуске",
        ["dlg_save"] = "Сохранить",
        ["dlg_cancel"] = "Отмена",
        ["dlg_about_title"] = "О программе",
        ["about_version"] = "Версия {0}",
        ["about_desc"] = "Portable-анализатор места на дисках Windows.",
        ["dlg_instructions_title"] = "Инструкция по использованию",
        ["instructions_body"] =
            "1. Анализ\n" +
            "Меню «Анализ»: все локальные диски, отдельный диск, выбранная папка или недавние сканирования. F5 повторяет анализ текущей сессии. Прогресс и кнопка «Стоп» — в строке состояния.\n\n" +
            "2. Навигация\n" +
            "Дерево слева и двойной клик по строке открывают папку. «Назад» и Backspace — на уровень вверх. Хлебные крошки над списком ведут в любой сегмент пути. Клик по сектору диаграммы открывает папку.\n\n" +
            "3. Списки и фильтр\n" +
            "Сортировка — клик по заголовку столбца. Фильтр по имени — Ctrl+F, сброс — Esc. Полосы в столбце «%» показывают долю размера.\n\n" +
            "4. Типы файлов\n" +
            "Вкладка «Типы файлов»: категории и расширения. Клик по расширению открывает список всех таких файлов с расположением.\n\n" +
            "5. Удаление\n" +
            "Выделите строки и нажмите Del (в корзину) или Shift+Del (безвозвратно, с предупреждением). Правый клик — контекстное меню: проводник, свойства, копирование пути. После удаления размеры пересчитываются.\n\n" +
            "6. Обновления и настройки\n" +
            "«Помощь → Проверить обновления» скачивает новую версию с сайта SELBENIX, проверяет подпись и контрольную сумму и заменяет файл программы. «Настройки»: язык интерфейса и автопроверка обновлений при запуске.\n\n" +
            "Пропущенные каталоги (нет доступа) доступны по ссылке в сводке под списком.",
        ["upd_title"] = "Обновление",
        ["upd_available"] = "Доступна версия {0} (у вас {1}), {2}.\nСкачать и установить сейчас?",
        ["upd_latest"] = "У вас последняя версия ({0}).",
        ["upd_check_fail"] = "Не удалось проверить обновления: {0}",
        ["upd_downloading"] = "Скачивание обновления… {0}%",
        ["upd_verify_fail"] = "Контрольная сумма скачанного файла не совпала. Обновление отменено.",
        ["upd_apply_fail"] = "Не удалось применить обновление: {0}",
        ["upd_bad_manifest"] = "Манифест обновления повреждён или не подписан.",
        ["err_unexpected"] = "Непредвиденная ошибка приложения:\n\n{0}\n\nЕсли ошибка повторяется, сообщите о ней разработчику.",
        ["err_open_file"] = "Открытие файла",
        ["err_explorer"] = "Проводник",
        ["err_cmd"] = "Командная строка",
        ["err_props"] = "Свойства",
        ["err_props_msg"] = "Не удалось открыть окно свойств для:\n{0}",
        ["err_clipboard"] = "Буфер обмена",
        ["menu_all_drives"] = "Все локальные диски",
        ["menu_drive"] = "{0} — свободно {1} из {2}",
        ["menu_pick_folder"] = "Выбрать папку…",
        ["menu_recent"] = "Недавние:",
        ["folder_dlg_title"] = "Выберите папку для анализа",
        ["scan_error_title"] = "Ошибка сканирования",
        ["no_drives_title"] = "Анализ",
    };

    // Армянская таблица строк.
    private static readonly Dictionary<string, string> Hy = new()
    {
        ["m_analyze"] = "Վերլուծություն",
        ["m_stop"] = "Կանգ",
        ["m_back"] = "Հետ",
        ["m_explorer"] = "Ուղեցույց",
        ["m_cmd"] = "Հրամանային տող",
        ["m_props"] = "Հատկություններ",
        ["m_delete"] = "Ջնջել Աղբարկղ",
        ["m_settings"] = "Կարգավորումներ",
        ["m_help"] = "Օգնություն",
        ["tip_analyze"] = "Վերլուծել սկավառակը կամ թղթապանակը",
        ["tip_stop"] = "Կանգնեցնել սկանավորումը",
        ["tip_back"] = "Մեկ մակարդակ վերև (Backspace)",
        ["tip_explorer"] = "Բացել ընտրվածը Ուղեցույցում",
        ["tip_cmd"] = "Բացել հրամանային տողը ընտրված թղթապանակում",
        ["tip_props"] = "Ընտրված ֆայլի կամ թղթապանակի հատկությունները",
        ["tip_delete"] = "Ջնջել ընտրվածը Աղբարկղ (Del).\nՍլաքը՝ անվերադարձ ջնջում (Shift+Del)",
        ["tip_filter"] = "Զտել ընթացիկ ցուցակի տողերն ըստ անվան",
        ["filter_placeholder"] = "Զտիչ (Ctrl+F)",
        ["m_help_instructions"] = "Օգտագործման հրահանգ",
        ["m_help_about"] = "Ծրագրի մասին",
        ["m_help_checkupdate"] = "Ստուգել թարմացումները",
        ["m_delete_menu_recycle"] = "Ջնջել Աղբարկղ",
        ["m_delete_menu_perm"] = "Ջնջել անվերադարձ…",
        ["tab_folders"] = "Ֆայլեր և թղթապանակներ",
        ["tab_ext"] = "Ֆայլերի տեսակներ",
        ["col_name"] = "Անուն",
        ["col_size"] = "Չափ",
        ["col_percent"] = "%",
        ["col_files"] = "Ֆայլեր",
        ["col_folders"] = "Թղթապանակներ",
        ["col_filename"] = "Ֆայլի անուն",
        ["col_location"] = "Տեղադրություն",
        ["col_ext"] = "Ընդլայնում",
        ["cat_all"] = "Բոլորը",
        ["cat_video"] = "Տեսանյութեր",
        ["cat_music"] = "Երաժշտություն",
        ["cat_docs"] = "Փաստաթղթեր",
        ["cat_images"] = "Պատկերներ",
        ["cat_archives"] = "Արխիվներ",
        ["ctx_open"] = "Բացել",
        ["ctx_explorer"] = "Բացել Ուղեցույցում",
        ["ctx_copy"] = "Պատճենել ուղին",
        ["ctx_delete_perm"] = "Ջնջել անվերադարձ",
        ["status_ready"] = "Պատրաստ",
        ["status_pick"] = "Սկսելու համար ընտրեք սկավառակ կամ թղթապանակ «Վերլուծություն» ցանկում:",
        ["status_scanning"] = "Սկանավորում…",
        ["status_progress"] = "Սկանավորում. {0} — {1} ֆայլ, {2}, {3}",
        ["status_done"] = "Պատրաստ է. {0} ֆայլ, {1} թղթապանակ, {2}, {3}-ում:",
        ["status_done_skipped"] = " Բաց թողնված թղթապանակներ (մուտք չկա). {0}:",
        ["status_cancelled"] = "Սկանավորումը չեղարկված է:",
        ["status_scan_error"] = "Սկանավորման սխալ:",
        ["status_all_done"] = "Վերլուծությունն ավարտված է. {0} սկավառակ: Ընտրեք սկավառակ կամ թղթապանակ ձախ ծառում:",
        ["status_all_errors"] = "Վերլուծությունն ավարտված է սխալներով. {0}",
        ["status_no_drives"] = "Հասանելի լոկալ սկավառակներ չկան:",
        ["status_drive_not_scanned"] = "Սկավառակը դեռ վերլուծված չէ: Սեղմեք «Վերլուծություն» կամ F5:",
        ["status_deleted_recycle"] = "Տեղափոխված է Աղբարկղ. {0}:",
        ["status_deleted_perm"] = "Ջնջված է անվերադարձ. {0}:",
        ["status_delete_errors"] = "Ջնջումն ավարտված է սխալներով ({0}). {1}",
        ["status_perm_errors"] = "Անվերադարձ ջնջումն ավարտված է սխալներով ({0}). {1}",
        ["status_copied_one"] = "Ուղին պատճենված է. {0}",
        ["status_copied_many"] = "Պատճենված ուղիներ. {0}:",
        ["summary_drive"] = "Սկավառակ {0}   Ընդամենը. {1}   Ազատ. {2}   Զբաղված. {3} ({4})",
        ["summary_notready"] = "{0} սկավառակը պատրաստ չէ:",
        ["summary_scan"] = "Վերլուծված է. {0} ֆայլ, {1} թղթապանակ, {2}, {3}-ում",
        ["summary_skipped"] = "   Բաց թողնված (մուտք չկա). {0} — սեղմեք դիտելու համար",
        ["summary_nodata"] = "Վերլուծության տվյալներ չկան:",
        ["hint_start"] = "Դեռ տվյալներ չկան:\nՍեղմեք «Վերլուծություն» և ընտրեք սկավառակ կամ թղթապանակ՝\nկամ սեղմեք այստեղ:\n\nԿրկնակի սեղում տողին՝ բացել,\nաջ սեղում՝ համատեքստային ցանկ:",
        ["hint_filter"] = "«{0}» զտիչով ոչինչ չի գտնվել:\nEsc՝ զտիչը մաքրելու համար:",
        ["hint_folder_empty"] = "Այս թղթապանակը դատարկ է:",
        ["crumb_nopath"] = "Ուղի ընտրված չէ",
        ["pie_empty"] = "Դիագրամի համար տվյալներ չկան",
        ["pie_rest"] = "Մնացածը",
        ["pie_click"] = "Սեղմեք՝ թղթապանակը բացելու համար",
        ["ext_none"] = "(առանց ընդլայնման)",
        ["files_header"] = "{0} — {1} ֆայլ, {2}",
        ["files_filter_suffix"] = "   (զտիչ. {0} / {1})",
        ["dlg_delete_title"] = "Ջնջում",
        ["dlg_delete_msg"] = "Տեղափոխե՞լ Աղբարկղ {0} տարր ({1} ընդհանուր):\n\n{2}",
        ["dlg_perm_title"] = "Անվերադարձ ջնջում",
        ["dlg_perm_msg"] = "ԱՆՎԵՐԱԴԱՐՁ ջնջե՞լ {0} տարր ({1} ընդհանուր):\n\nՏարրերը ՉԵՆ տեղափոխվի Աղբարկղ՝ վերականգնումն անհնար կլինի:\n\n{2}",
        ["dlg_skipped_title"] = "Բաց թողնված թղթապանակներ (մուտք չկա)",
        ["dlg_skipped_more"] = "… և ևս {0} (ցուցադրված են առաջին {1}-ը)",
        ["dlg_close"] = "Փակել",
        ["dlg_copy_list"] = "Պատճենել ցուցակը",
        ["dlg_settings_title"] = "Կարգավորումներ",
        ["dlg_language"] = "Միջերեսի լեզուն",
        ["dlg_lang_system"] = "Համակարգային",
        ["dlg_lang_hy"] = "Հայերեն",
        ["dlg_lang_en"] = "English",
        ["dlg_lang_ru"] = "Русский",
        ["dlg_autoupdate"] = "Ավտոմատ ստուգել թարմացումները մեկնարկին",
        ["dlg_save"] = "Պահպանել",
        ["dlg_cancel"] = "Չեղարկել",
        ["dlg_about_title"] = "Ծրագրի մասին",
        ["about_version"] = "Տարբերակ {0}",
        ["about_desc"] = "Windows-ի սկավառակի տեղի պորտատիվ վերլուծիչ:",
        ["dlg_instructions_title"] = "Օգտագործման հրահանգ",
        ["instructions_body"] =
            "1. Վերլուծություն\n" +
            "«Վերլուծություն» ցանկը՝ բոլոր լոկալ սկավառակները, առանձին սկավառակ, ընտրված թղթապանակ կամ վերջին սկանավորումները: F5-ը կրկնում է ընթացիկ սեսիայի վերլուծությունը: Առաջընթացը և «Կանգ» կոճակը կարգավիճակի տողում են:\n\n" +
            "2. Նավիգացիա\n" +
            "Ձախ ծառը և կրկնակի սեղումը տողին բացում են թղթապանակը: «Հետ» և Backspace՝ մեկ մակարդակ վերև: Ցուցակի վերևի ուղու շղթան տանում է ուղու ցանկացած հատված: Դիագրամի հատվածին սեղմելը բացում է թղթապանակը:\n\n" +
            "3. Ցուցակներ և զտիչ\n" +
            "Տեսակավորում՝ սյան վերնագրին սեղմելով: Անվան զտիչ՝ Ctrl+F, մաքրում՝ Esc: «%» սյան շերտերը ցույց են տալիս չափի բաժինը:\n\n" +
            "4. Ֆայլերի տեսակներ\n" +
            "«Ֆայլերի տեսակներ» ներդիրը՝ կատեգորիաներ և ընդլայնումներ: Ընդլայնմանը սեղմելը բացում է այդպիսի բոլոր ֆայլերի ցուցակը՝ տեղադրությամբ:\n\n" +
            "5. Ջնջում\n" +
            "Ընտրեք տողեր և սեղմեք Del (Աղբարկղ) կամ Shift+Del (անվերադարձ, զգուշացմամբ): Աջ սեղումը բացում է համատեքստային ցանկը՝ Ուղեցույց, հատկություններ, ուղու պատճենում: Ջնջումից հետո չափերը վերահաշվարկվում են:\n\n" +
            "6. Թարմացումներ և կարգավորումներ\n" +
            "«Օգնություն → Ստուգել թարմացումները» ներբեռնում է նոր տարբերակը SELBENIX կայքից, ստուգում ստորագրությունն ու գումարը և փոխարինում ծրագրի ֆայլը: «Կարգավորումներ»՝ միջերեսի լեզուն և թարմացումների ավտոստուգումը մեկնարկին:\n\n" +
            "Բաց թողնված թղթապանակները (մուտք չկա) հասանելի են ցուցակի տակի ամփոփման հղումով:",
        ["upd_title"] = "Թարմացում",
        ["upd_available"] = "Հասանելի է {0} տարբերակը (ձերը՝ {1}), {2}:\nՆերբեռնե՞լ և տեղադրել հիմա:",
        ["upd_latest"] = "Ունեք վերջին տարբերակը ({0}):",
        ["upd_check_fail"] = "Չհաջողվեց ստուգել թարմացումները. {0}",
        ["upd_downloading"] = "Թարմացման ներբեռնում… {0}%",
        ["upd_verify_fail"] = "Ներբեռնված ֆայլի գումարը չհամընկավ: Թարմացումը չեղարկված է:",
        ["upd_apply_fail"] = "Չհաջողվեց կիրառել թարմացումը. {0}",
        ["upd_bad_manifest"] = "Թարմացման մանիֆեստը վնասված է կամ ստորագրված չէ:",
        ["err_unexpected"] = "Ծրագրի անսպասելի սխալ.\n\n{0}\n\nԿրկնվելու դեպքում հաղորդեք մշակողին:",
        ["err_open_file"] = "Ֆայլի բացում",
        ["err_explorer"] = "Ուղեցույց",
        ["err_cmd"] = "Հրամանային տող",
        ["err_props"] = "Հատկություններ",
        ["err_props_msg"] = "Չհաջողվեց բացել հատկությունների պատուհանը.\n{0}",
        ["err_clipboard"] = "Սեղմատախտակ",
        ["menu_all_drives"] = "Բոլոր լոկալ սկավառակները",
        ["menu_drive"] = "{0} — ազատ {1} {2}-ից",
        ["menu_pick_folder"] = "Ընտրել թղթապանակ…",
        ["menu_recent"] = "Վերջինները.",
        ["folder_dlg_title"] = "Ընտրեք թղթապանակ վերլուծության համար",
        ["scan_error_title"] = "Սկանավորման սխալ",
        ["no_drives_title"] = "Վերլուծություն",
    };

    // Текущая таблица строк для активного языка.
    private static Dictionary<string, string> Table => Current switch
    {
        "ru" => Ru,
        "hy" => Hy,
        _ => En,
    };

    // Определяет язык по системной культуре UI: hy/en/ru; иначе — английский.
    public static string ResolveSystem()
    {
        // CurrentUICulture belongs to the calling thread and is read at the time of the call, so
        // the result follows whatever UI culture that thread has right then.
        // TwoLetterISOLanguageName drops the region part of the culture name. For example, "ru-RU"
        // gives "ru" and "hy-AM" gives "hy". A culture such as "de-DE" gives "de", which the next
        // line turns into "en".
        var two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Only the three supported codes pass through unchanged, and any other language code
        // becomes "en". The "en" case and the fallback give the same result. The returned value is
        // always one that Set stores unchanged, so a caller can pass it straight to Set. Tracing
        // "fr-FR": two is "fr", the pattern fails, and the method returns "en", so Table would
        // pick the English dictionary.
        return (two is "hy" or "en" or "ru") ? two : "en";
    }

    // Устанавливает язык; любое значение, кроме hy/ru, считается английским.
    public static void Set(string lang) => Current = (lang is "hy" or "ru") ? lang : "en";

    // Возвращает строку ресурса по ключу; при отсутствии ключа возвращается сам ключ.
    public static string T(string key) => Table.TryGetValue(key, out var value) ? value : key;

    // Форматирует строку ресурса аргументами string.Format.
    public static string F(string key, params object[] args) => string.Format(T(key), args);
}
