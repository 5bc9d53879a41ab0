using TallaFen.Native;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;

namespace TallaFen.Services;

/// <summary>
/// Значки в трее — не только этого процесса, а любые: по ним можно открыть окно приложения, спрятанного в трей.
///
/// <para>Видимые значки читаем через UI Automation из панели задач и окна переполнения: это элементы
/// с <c>AutomationId</c> "NotifyItemIcon", а их имя — подсказка значка. Скрытые значки берём из настроек
/// зоны уведомлений в реестре.</para>
/// </summary>
public static class TrayIcons
{
    private const int QtTrayMessage = 32869;
    private const int NIN_SELECT = 1024;
    private const string IconSettings = "Control Panel\\NotifyIconSettings";

    /// <summary>Как часто перепрашиваем дерево автоматизации.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(4);
    private static string[] _names = [];
    private static DateTime _refreshedAt = DateTime.MinValue;
    private static int _busy;

    /// <summary>Элементы видимых значков по имени — чтобы нажать нужный.</summary>
    private static Dictionary<string, AutomationElement> _elements = [];

    /// <summary>Скрытые значки: имя и ключ в настройках зоны уведомлений.</summary>
    private static Dictionary<string, string> _hidden = [];

    /// <summary>
    /// Raised on a thread-pool thread from RefreshInBackground, so subscribers must marshal to the
    /// UI themselves.
    /// </summary>
    public static event Action? Updated;

    /// <summary>Найденные в трее значки по имени; дерево перечитывается в фоне не чаще раза в <see cref="Every"/>.</summary>
    public static IReadOnlyList<string> Names
    {
        // Returns the last snapshot at once. Before the first background read finishes it is an
        // empty array.
        get
        {
            RefreshInBackground();
            return _names;
        }
    }

    /// <summary>
    /// Ищет значок, подходящий приложению: по его названию, по имени exe или по заголовку окна.
    /// Сравнение идёт только по буквам, без учёта регистра.
    /// </summary>
    public static string? Find(string appTitle, string app, string windowTitle)
    {
        var keys = Keys(appTitle, app);
        var window = Normalize(windowTitle);
        return Names.FirstOrDefault(name =>
        {
            var n = Normalize(name);
            // An empty normalized name is skipped because k.Contains("") is true for every key. A
            // window title is used only from 6 letters up. Example: the key "cleanshotx" matches
            // the icon "CleanShot X — recording", which normalizes to "cleanshotxrecording".
            return n.Length > 0 && (keys.Any(k => n.Contains(k) || k.Contains(n)) || window.Length >= 6 && n.Contains(window));
        });
    }

    /// <summary>Значок нажимали меньше полутора секунд назад.</summary>
    public static bool ClickedRecently(string name) => LastClick.TryGetValue(name, out var at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(1.5);

    private static readonly Dictionary<string, DateTime> LastClick = [];

    /// <summary>
    /// Три пути, по порядку:
    /// 1) у Qt-приложения есть своё окно значка — шлём ему сообщение напрямую;
    /// 2) скрытый значок показываем на миг через реестр и нажимаем;
    /// 3) видимый значок нажимаем через UI Automation, при неудаче перечитав дерево.
    /// </summary>
    public static void Click(string name, IntPtr window, Action<bool> done)
    {
        // The time is stored before the background work starts, so ClickedRecently is true at
        // once.
        LastClick[name] = DateTime.UtcNow;
        Task.Run(() =>
        {
            var invoked = false;
            try
            {
                // The Qt path goes first. Hidden icons come before visible ones because hidden
                // icons are never in _elements.
                if (ClickQt(window))
                {
                    done(true);
                    return;
                }
                if (_hidden.TryGetValue(name, out var stored))
                {
                    done(InvokeHidden(name, stored, window));
                    return;
                }
                // The cached element may be stale. If invoking it fails, the tree is read again
                // and the click is retried once.
                invoked = Invoke(_elements.GetValueOrDefault(name));
                if (!invoked)
                {
                    Remember(Query());
                    invoked = Invoke(_elements.GetValueOrDefault(name));
                }
                if (invoked) DoubleClickIfStillHidden(name, _elements.GetValueOrDefault(name), window);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Значок в трее не нажался: " + name + " — " + ex.Message);
            }
            // done runs on a thread-pool thread, not on the caller's thread.
            done(invoked);
        });
    }

    private static void RefreshInBackground()
    {
        // Skips the refresh if the last one finished less than 4 s ago. Exchange lets only the
        // caller that saw 0 start a new read.
        if (DateTime.UtcNow - _refreshedAt < Every || Interlocked.Exchange(ref _busy, 1) == 1) return;
        Task.Run(() =>
        {
            try
            {
                var visible = Remember(Query());
                // Names already visible are left out of the hidden set.
                _hidden = Hidden(visible);
                var names = visible.Concat(_hidden.Keys).ToArray();
                // The comparison keeps order, so the same names in a different order still raise
                // Updated.
                var changed = !names.SequenceEqual(_names);
                _names = names;
                if (changed) Updated?.Invoke();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Значки в трее не прочитались: " + ex.Message);
            }
            finally
            {
                // The time is set even after a failure, so a failed read waits the full interval
                // before the next try.
                _refreshedAt = DateTime.UtcNow;
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    /// <summary>
    /// У Qt-приложения значок обслуживает отдельное окно класса <c>...TrayIconMessageWindowClass</c>.
    /// Если у процесса оно ровно одно — шлём ему сообщение о выборе значка; если окно так и не показалось
    /// за секунду — шлём ещё раз.
    /// </summary>
    private static bool ClickQt(IntPtr window)
    {
        Win32.GetWindowThreadProcessId(window, out var processId);
        var trays = new List<IntPtr>();
        Win32.EnumWindows((hwnd, _) =>
        {
            Win32.GetWindowThreadProcessId(hwnd, out var owner);
            if (owner == processId && Win32.GetClassName(hwnd).EndsWith("TrayIconMessageWindowClass", StringComparison.Ordinal))
                trays.Add(hwnd);
            return true;
        }, IntPtr.Zero);
        // If there is no message window, or more than one, the caller falls through to the
        // registry and UI Automation paths.
        if (trays.Count != 1) return false;

        // Lets the target process bring its window to the foreground when it reacts to the
        // message.
        Win32.AllowSetForegroundWindow((int)processId);
        if (!Win32.PostMessage(trays[0], QtTrayMessage, IntPtr.Zero, new IntPtr(NIN_SELECT))) return false;

        // Waits up to 40 × 25 ms = 1 s for the window to show.
        for (var waited = 0; waited < 40 && Win32.IsHiddenByApp(window); waited++) Thread.Sleep(25);
        if (Win32.IsHiddenByApp(window))
        {
            AppLog.Info("Окно из трея не открылось с первого клика — нажимаем значок ещё раз.");
            Win32.AllowSetForegroundWindow((int)processId);
            Win32.PostMessage(trays[0], QtTrayMessage, IntPtr.Zero, new IntPtr(NIN_SELECT));
        }
        // Returns true even if the window is still hidden after the second post.
        return true;
    }

    /// <summary>Если окно после нажатия за полторы секунды так и не показалось — дважды щёлкаем мышью по значку.</summary>
    private static void DoubleClickIfStillHidden(string name, AutomationElement? icon, IntPtr window)
    {
        if (icon == null || window == IntPtr.Zero) return;
        // Waits up to 60 × 25 ms = 1.5 s. It stops early if the window has been destroyed.
        for (var waited = 0; waited < 60 && Win32.IsHiddenByApp(window); waited++) Thread.Sleep(25);
        if (!Win32.IsWindow(window) || !Win32.IsHiddenByApp(window)) return;

        try
        {
            var bounds = icon.Current.BoundingRectangle;
            if (bounds.IsEmpty || icon.Current.IsOffscreen) return;
            AppLog.Info("Окно не открылось по клику на значок «" + name + "» — щёлкаем по нему дважды.");
            // Clicks the centre of the icon in screen coordinates. With X = 100 and Width = 24 it
            // clicks at x = 112.
            Win32.DoubleClickAt((int)(bounds.X + bounds.Width / 2), (int)(bounds.Y + bounds.Height / 2));
        }
        catch (ElementNotAvailableException)
        {
            // значок закрылся сам — стучать больше некуда
        }
    }

    /// <summary>Нажимает значок через InvokePattern; false, если элемента нет или он уже исчез.</summary>
    private static bool Invoke(AutomationElement? icon)
    {
        try
        {
            if (icon?.GetCurrentPattern(InvokePattern.Pattern) is InvokePattern pattern)
            {
                pattern.Invoke();
                return true;
            }
        }
        catch (ElementNotAvailableException)
        {
            // значок успел исчезнуть
        }
        return false;
    }

    /// <summary>Запоминает элементы значков по имени; значки без имени пропускаем.</summary>
    private static string[] Remember(List<AutomationElement> icons)
    {
        var elements = new Dictionary<string, AutomationElement>();
        foreach (var icon in icons)
        {
            var name = icon.Current.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;
            // When two icons share a name, the later one wins.
            elements[name] = icon;
        }
        _elements = elements;
        return [.. elements.Keys];
    }

    /// <summary>Видимые значки — из <c>Shell_TrayWnd</c> и <c>TopLevelWindowForOverflowXamlIsland</c>.</summary>
    private static List<AutomationElement> Query()
    {
        var found = new List<AutomationElement>();
        var condition = new PropertyCondition(AutomationElement.AutomationIdProperty, "NotifyItemIcon");
        foreach (var className in new[] { "Shell_TrayWnd", "TopLevelWindowForOverflowXamlIsland" })
        {
            // Only direct children of the desktop root are searched for the tray windows.
            var tray = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ClassNameProperty, className));
            if (tray != null)
                found.AddRange(tray.FindAll(TreeScope.Descendants, condition).Cast<AutomationElement>());
        }
        return found;
    }

    /// <summary>
    /// Скрытые значки — из реестра оболочки: там лежат путь к exe и подсказка.
    /// При <c>IsPromoted = 0</c> значка нет в дереве автоматизации, поэтому нажать его напрямую нельзя.
    /// </summary>
    private static Dictionary<string, string> Hidden(string[] visible)
    {
        var hidden = new Dictionary<string, string>();
        using var settings = Registry.CurrentUser.OpenSubKey(IconSettings);
        if (settings == null)
            return hidden;

        foreach (var id in settings.GetSubKeyNames())
        {
            using var item = settings.OpenSubKey(id);
            var path = item?.GetValue("ExecutablePath") as string;
            if (path == null)
                continue;
            // Only the value 1 counts as shown. A missing value or any other value is treated as
            // hidden.
            if (item!.GetValue("IsPromoted") is 1 || !IsRunning(path))
                continue; // показанные значки уже есть в дереве, а у незапущенных нажимать нечего

            var app = Path.GetFileNameWithoutExtension(path);
            var tip = (item!.GetValue("InitialTooltip") as string)?.Trim();
            // For C:\Apps\foo.exe with the tip "Foo", the name is "foo — Foo". Without a tip it is
            // just "foo".
            var name = string.IsNullOrEmpty(tip) ? app : app + " — " + tip;
            if (!visible.Contains(name))
                hidden.TryAdd(name, id);
        }
        return hidden;
    }

    private static bool IsRunning(string path)
    {
        // For "{X}\App\a.exe", tail is "\App\a.exe". The tail keeps its leading backslash, so
        // EndsWith cannot match inside a longer folder name.
        var tail = path.StartsWith('{') && path.IndexOf("}\\", StringComparison.Ordinal) is var i and > 0 ? path[(i + 1)..] : null;
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            using (process)
            {
                // путь вида {GUID}\... — известная папка, сверяем только хвост; путь процесса не прочитался — считаем запущенным
                var processPath = Win32.GetProcessPath((uint)process.Id);
                if (processPath == null || (tail == null ? string.Equals(processPath, path, StringComparison.OrdinalIgnoreCase)
                    : processPath.EndsWith(tail, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Показывает спрятанный значок на миг, нажимает и сразу возвращает как было.
    ///
    /// <para>Появления нового значка в дереве ждём до двух секунд.</para>
    /// </summary>
    private static bool InvokeHidden(string name, string id, IntPtr window)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Path.Combine(IconSettings, id), writable: true);
        if (key == null)
            return false;

        // The original value is kept for the restore in finally. If it was missing, it is deleted
        // again.
        var original = key.GetValue("IsPromoted");
        // Runtime ids are taken before promotion, so the icon that appears after it is the one not
        // in this set.
        var before = new HashSet<string>(Query().Select(RuntimeId));
        key.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
        try
        {
            // Polls 40 × 50 ms = 2 s for the icon to appear.
            for (var i = 0; i < 40; i++)
            {
                Thread.Sleep(50);
                var icon = Query().FirstOrDefault(e => !before.Contains(RuntimeId(e)));
                if (icon == null)
                    continue;
                AppLog.Info("Скрытый значок «" + name + "» показан на миг, чтобы нажать.");
                var clicked = Invoke(icon);
                if (clicked) DoubleClickIfStillHidden(name, icon, window);
                Thread.Sleep(400); // иначе приложение еще не отреагирует до возврата значка
                return clicked;
            }
            return false;
        }
        finally
        {
            // The registry value is restored even if invoking the icon throws.
            if (original == null)
                key.DeleteValue("IsPromoted", throwOnMissingValue: false);
            else
                key.SetValue("IsPromoted", original, RegistryValueKind.DWord);
        }
    }

    /// <summary>Уникальный id значка: им отличаем еще не показанный спрятанный значок от остальных.</summary>
    private static string RuntimeId(AutomationElement element)
    {
        try { return string.Join(".", element.GetRuntimeId()); }
        catch (ElementNotAvailableException) { return string.Empty; }
    }

    /// <summary>Варианты, под которые подходит значок: название приложения и первое слово имени exe.</summary>
    private static List<string> Keys(string appTitle, string app)
    {
        var keys = new List<string>();
        var byTitle = Normalize(appTitle);
        // Titles shorter than 4 letters are never used as keys.
        if (byTitle.Length >= 4) keys.Add(byTitle);

        // Only the first word of the exe name is used. "Telegram Desktop.exe" gives "telegram",
        // while "my_app.exe" gives "my", which is too short and dropped.
        var file = Normalize(Path.GetFileNameWithoutExtension(app).Split(['_', '-', '.', ' '])[0]);
        if (file.Length >= 4) keys.Add(file);

        return keys;
    }

    /// <summary>«CleanShot X» и «CleanShotX» — одно и то же: оставляем только буквы в нижнем регистре.</summary>
    private static string Normalize(string text)
    {
        // FormKC turns compatibility forms such as full-width letters into plain ones before the
        // letters are filtered.
        text = text.Normalize(NormalizationForm.FormKC);
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            if (char.IsLetter(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }
}
