/*
 * Observable model of one top-level window, used for binding. Identity fields are fixed by the
 * constructor. Title, state flags, monitor and icon change in place and raise notifications
 * through Set. Caption shows the user's Name in place of Title when Name is non-empty. Because
 * Caption and HasName are computed, the Name and Title setters raise them directly. Order,
 * HiddenByUser, NoBigTitle, NameRule and TrayName are plain properties without notification.
 */
using System.Windows.Media;
using TallaFen.Core;

namespace TallaFen.Models
{
    /// <summary>
    /// Кэшированный снимок окна. Поля Hwnd/Pid/App/AppTitle/ExePath неизменны;
    /// текст и состояние обновляются на месте.
    /// </summary>
    public sealed class WindowItem : ObservableObject
    {
        private bool _isMinimized, _inTray, _isPinned, _isWide, _attention, _isActive, _busy;
        private ImageSource? _icon;
        private string _title = string.Empty, _name = string.Empty;
        private int _monitor = 1;

        public WindowItem(nint hwnd, uint pid, string app, string appTitle, string exePath)
        {
            Hwnd = hwnd; Pid = pid; App = app; AppTitle = appTitle; ExePath = exePath;
        }

        public nint Hwnd { get; }
        public uint Pid { get; }
        public string App { get; }
        public string AppTitle { get; }
        public string ExePath { get; }
        public int Order { get; set; }

        public bool HiddenByUser { get; set; }

        public bool NoBigTitle { get; set; }

        /// <summary>
        /// Caption is raised only when Set reports true, so assigning the same title causes no
        /// extra refresh.
        /// </summary>
        public string Title { get => _title; set { if (Set(ref _title, value)) Raise(nameof(Caption)); } }

        /// <summary>Отдельная надпись, которой пользователь подменил заголовок; пустая — без подмены.</summary>
        public string Name
        {
            get => _name;
            // HasName and Caption both derive from _name, so they are raised together.
            set { if (Set(ref _name, value)) RaiseMany(nameof(HasName), nameof(Caption)); }
        }

        public bool HasName => !string.IsNullOrEmpty(Name);

        /// <summary>Подпись фокса: подмена пользователя либо обычный заголовок окна.</summary>
        public string Caption => HasName ? Name : Title;

        public NameRule? NameRule { get; set; }

        public bool IsMinimized { get => _isMinimized; set => Set(ref _isMinimized, value); }

        public string? TrayName { get; set; }

        public bool InTray { get => _inTray; set => Set(ref _inTray, value); }
        public bool IsPinned { get => _isPinned; set => Set(ref _isPinned, value); }
        public bool IsWide { get => _isWide; set => Set(ref _isWide, value); }
        public bool Attention { get => _attention; set => Set(ref _attention, value); }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
        public bool Busy { get => _busy; set => Set(ref _busy, value); }
        /// <summary>
        /// Defaults to 1 through _monitor rather than 0.
        /// </summary>
        public int Monitor { get => _monitor; set => Set(ref _monitor, value); }
        public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }

        /// <summary>
        /// A match in any of the four texts counts. For example, query "note" matches App "notepad"
        /// whatever the title is. An empty query matches every item, because Contains with an empty
        /// string returns true.
        /// </summary>
        public bool Matches(string query) =>
            Title.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
            Name.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
            AppTitle.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
            App.Contains(query, System.StringComparison.OrdinalIgnoreCase);
    }
}
