/*
 * Writes diagnostics to AppLog over the life of the process. Start runs early: it hooks handlers
 * for unhandled, unobserved and first-chance exceptions, reports a crashed previous run, writes
 * running.flag and logs how the app was launched. AttachUi runs once the UI exists: it routes WPF
 * trace warnings to the log, lists the monitors, starts a watchdog thread that spots UI freezes,
 * and logs a process-state snapshot every 15 minutes. Stop ends the watchdog, takes a last
 * snapshot and deletes running.flag. A flag still present at the next Start therefore means this
 * run never reached Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TallaFen.Core;
using TallaFen.Native;

namespace TallaFen.Services
{
    /// <summary>Диагностика для журнала: кто запустил программу, завершился ли прошлый запуск штатно,
    /// проглоченные исключения, зависания интерфейса и состояние процесса.</summary>
    public static class Diagnostics
    {
        private static Thread? _watchdog;
        /// <summary>
        /// Volatile, so the watchdog thread sees the value Stop writes and leaves its loop.
        /// </summary>
        private static volatile bool _stopping;
        /// <summary>
        /// Tick count written on the UI thread by each pulse and read by the watchdog, both through
        /// Interlocked.
        /// </summary>
        private static long _uiPulse;
        /// <summary>
        /// Holds "type|message" keys already logged. Once it reaches MaxSwallowed entries,
        /// first-chance logging stops for the rest of the run.
        /// </summary>
        private static readonly HashSet<string> SeenSwallowed = [];
        /// <summary>
        /// Identity hash codes of logged exception objects, so one object rethrown with a different
        /// message is not logged again.
        /// </summary>
        private static readonly HashSet<int> SeenObjects = [];
        private const int MaxSwallowed = 60;

        /// <summary>
        /// The flag sits in the logs folder. Its presence at startup is what marks the previous run
        /// as ended without Stop.
        /// </summary>
        private static string RunningFlag => Path.Combine(AppPaths.LogsDir, "running.flag");

        /// <summary>Ранняя часть запуска: обработчики необработанных ошибок и FirstChanceException.
        /// Из первых исключений логируется только то, что прошло через код TallaFen,
        /// каждое сообщение одного типа — один раз и не больше MaxSwallowed записей.</summary>
        public static void Start(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                AppLog.Error($"Необработанная ошибка (программа {(e.IsTerminating ? "закроется" : "продолжит работу")}): {e.ExceptionObject}");
                // Parking.UnparkAll runs inside the handler, before the process may go down.
                Parking.UnparkAll();
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                AppLog.Error("Ошибка в фоновой задаче: " + e.Exception?.ToString());
                e.SetObserved();
            };
            AppDomain.CurrentDomain.FirstChanceException += (_, e) => OnFirstChance(e.Exception);

            // This has to run before WriteRunningFlag, otherwise it would find this run's own
            // fresh flag.
            CheckPreviousRun();
            WriteRunningFlag();

            var me = Process.GetCurrentProcess();
            AppLog.Info($"Запуск. Версия {AppVersion.Details}. PID {me.Id}, ключи: {(args.Length == 0 ? "нет" : string.Join(' ', args))}");
            AppLog.Info("Запустил: " + ParentDescription(me.Id) + ". Программа: " + AppPaths.DataDir);
            AppLog.Info($"Windows {Environment.OSVersion.Version}, .NET {Environment.Version}, {(Environment.Is64BitProcess ? "x64" : "x86")}, язык {CultureInfo.CurrentUICulture.Name}");
        }

        /// <summary>После создания UI: ошибки привязок и словарей ресурсов WPF в журнал, мониторы,
        /// сторожевой поток интерфейса и периодический снимок состояния.</summary>
        public static void AttachUi(Dispatcher dispatcher, Func<string> state)
        {
            _state = state;
            // Trace settings are reloaded before listeners are added and the levels are set.
            PresentationTraceSources.Refresh();
            var listener = new LogTraceListener();
            PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
            // Data binding reports warnings and above; resource dictionaries report only errors.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
            PresentationTraceSources.ResourceDictionarySource.Listeners.Add(listener);
            PresentationTraceSources.ResourceDictionarySource.Switch.Level = SourceLevels.Error;

            foreach (var monitor in Monitors.All())
                AppLog.Info($"Монитор {monitor.Number}{(monitor.IsPrimary ? " (основной)" : string.Empty)}: {monitor.Bounds.Width}×{monitor.Bounds.Height} в ({monitor.Bounds.Left}, {monitor.Bounds.Top}), масштаб {monitor.Scale * 100:0}%");

            StartWatchdog(dispatcher);
            // Background priority lets the snapshot wait for the dispatcher's more urgent work.
            _heartbeat = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMinutes(15) };
            _heartbeat.Tick += (_, _) => Heartbeat();
            _heartbeat.Start();
            // One snapshot is taken straight away, without waiting the first 15 minutes.
            Heartbeat();
        }

        public static void Stop(string reason)
        {
            // The watchdog checks this flag after each 0.5 s sleep, so it ends within one cycle.
            _stopping = true;
            _heartbeat?.Stop();
            Heartbeat();
            AppLog.Info($"Выход: {reason}. Проработала {Uptime()}.");
            // Deleting the flag last is what tells the next Start that this run ended normally.
            try { File.Delete(RunningFlag); } catch { }
        }

        public static string Uptime()
        {
            var span = DateTime.Now - Started;
            // Example: 2 h 5 min 30 s gives "2 ч 5 мин", 90 s gives "1 мин 30 с" and 42 s gives
            // "42 с".
            return span.TotalHours >= 1 ? $"{(int)span.TotalHours} ч {span.Minutes} мин"
                 : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} мин {span.Seconds} с"
                 : $"{span.Seconds} с";
        }

        private static void WriteRunningFlag()
        {
            // Line one holds the PID and line two a round-trip ("O") timestamp, the two lines
            // CheckPreviousRun reads back.
            try { File.WriteAllText(RunningFlag, $"{Environment.ProcessId}\n{DateTime.Now:O}"); }
            catch (Exception ex) { AppLog.Warn("Не записать running.flag: " + ex.Message); }
        }

        private static void CheckPreviousRun()
        {
            try
            {
                if (!File.Exists(RunningFlag)) return;
                var lines = File.ReadAllLines(RunningFlag);
                // If the second line is missing or cannot be parsed, the flag file's last write
                // time stands in as the start time.
                var startedAt = lines.Length > 1 && DateTime.TryParse(lines[1], null, DateTimeStyles.RoundtripKind, out var t)
                    ? t : File.GetLastWriteTime(RunningFlag);
                AppLog.Error($"Прошлый запуск (PID {lines.FirstOrDefault()}, с {startedAt:HH:mm:ss dd.MM}) завершился аварийно: выхода не было — сбой, снятие задачи или выключение Windows.");
                ReportWindowsEvents(startedAt);
            }
            catch (Exception ex) { AppLog.Warn("Не проверить прошлый запуск: " + ex.Message); }
        }

        /// <summary>Из журнала приложений Windows: падения (.NET Runtime) и «TallaFen.App.exe перестал работать» (Application Error).</summary>
        private static void ReportWindowsEvents(DateTime since)
        {
            try
            {
                var span = since - DateTime.Now;
                // The query window in milliseconds is the time since the previous start plus 60 s.
                // Started 10 minutes ago gives 600000+60000 = 660000. A start time in the future
                // is clamped, leaving just 60000.
                var ms = Math.Max(0, (long)(-span.TotalMilliseconds)) + 60000;
                var query = new EventLogQuery("Application", PathType.LogName,
                    $"*[System[(Provider[@Name='.NET Runtime'] or Provider[@Name='Application Error'] or Provider[@Name='Windows Error Reporting']) and TimeCreated[timediff(@SystemTime) <= {ms}]]]");
                using var reader = new EventLogReader(query);
                int shown = 0;
                // At most five matching events are logged. Events that do not match are read and
                // skipped without counting toward the five.
                for (EventRecord? record; shown < 5 && (record = reader.ReadEvent()) is not null;)
                {
                    using (record)
                    {
                        var text = record.FormatDescription() ?? string.Empty;
                        // Only events whose text names TallaFen.App.exe are logged; other
                        // programs' crashes in the same window are skipped.
                        if (!text.Contains("TallaFen.App.exe", StringComparison.OrdinalIgnoreCase)) continue;
                        shown++;
                        AppLog.Error($"Windows записала ({record.ProviderName}, {record.TimeCreated:HH:mm:ss}): {Shorten(text, 3000)}");
                    }
                }
                if (shown == 0) AppLog.Info("В журнале Windows о падении записей нет — скорее всего, процесс сняли или Windows выключили.");
            }
            catch (Exception ex) { AppLog.Warn("Журнал Windows не прочитать: " + ex.Message); }
        }

        private static int _inFirstChance;

        private static void OnFirstChance(Exception ex)
        {
            // This guard is process-wide. An exception thrown while one is being handled, on any
            // thread, is skipped rather than handled recursively.
            if (Interlocked.Exchange(ref _inFirstChance, 1) == 1) return;   // исключения внутри самого логирования
            try
            {
                // OperationCanceledException is never logged, since cancellation throws it in
                // ordinary use.
                if (SeenSwallowed.Count >= MaxSwallowed || ex is OperationCanceledException) return;
                // Skipping one frame leaves this handler out of the stack. Passing false leaves
                // out file and line info.
                var stack = new StackTrace(1, false).ToString();
                // Ignores exceptions that never passed through TallaFen code, and those inside
                // AppLog, which swallows its own errors.
                if (!stack.Contains("TallaFen.", StringComparison.Ordinal)
                    || stack.Contains("TallaFen.Services.AppLog", StringComparison.Ordinal)) return;

                var key = ex.GetType().Name + "|" + ex.Message;
                lock (SeenSwallowed)
                {
                    // Both sets are updated under one lock. A new key whose exception object was
                    // already logged is still added, but produces no entry.
                    if (!SeenSwallowed.Add(key) || !SeenObjects.Add(RuntimeHelpers.GetHashCode(ex))) return;
                }
                AppLog.Write(LogLevel.Trace, $"Исключение {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Shorten(OurFrames(stack), 1500)}");
            }
            catch { }
            finally { Interlocked.Exchange(ref _inFirstChance, 0); }
        }

        /// <summary>
        /// Keeps at most eight frames from TallaFen code and drops the frames of this class itself.
        /// </summary>
        private static string OurFrames(string stack)
            => string.Join(Environment.NewLine, stack.Split(Environment.NewLine).Where(l => l.Contains("TallaFen.", StringComparison.Ordinal) && !l.Contains("Services.Diagnostics.", StringComparison.Ordinal)).Take(8));

        /// <summary>Сторожевой поток вне диспетчера: раз в 0,5 с ставит в очередь интерфейса отметку времени;
        /// если она не обновлялась больше 2 с, интерфейс считается зависшим.</summary>
        private static void StartWatchdog(Dispatcher dispatcher)
        {
            // The pulse is seeded now, so the first gap is not measured from tick zero.
            _uiPulse = Environment.TickCount64;
            _watchdog = new Thread(() =>
            {
                long freezeStart = 0;
                while (!_stopping)
                {
                    Thread.Sleep(500);
                    // With Send priority the pulse runs as soon as the UI thread is free. A
                    // healthy UI therefore shows a gap of about 500 ms, the previous cycle's
                    // pulse.
                    dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => Interlocked.Exchange(ref _uiPulse, Environment.TickCount64)));
                    var gap = Environment.TickCount64 - Interlocked.Read(ref _uiPulse);
                    // freezeStart is set back by the gap, so the reported duration runs from the
                    // last pulse. Recovery needs a gap under 1000 ms, lower than the 2000 ms
                    // trigger, so one slow pulse does not flip the state back and forth.
                    if (gap > 2000 && freezeStart == 0) { freezeStart = Environment.TickCount64 - gap; AppLog.Warn("Интерфейс не отвечает больше 2 с…"); }
                    else if (gap < 1000 && freezeStart != 0) { AppLog.Warn($"Интерфейс снова отвечает: висел {(Environment.TickCount64 - freezeStart) / 1000.0:0.0} с."); freezeStart = 0; }
                }
            })
            { IsBackground = true, Name = "UI watchdog", Priority = ThreadPriority.BelowNormal };
            _watchdog.Start();
        }

        private static DispatcherTimer? _heartbeat;
        private static Func<string>? _state;

        private static void Heartbeat()
        {
            try
            {
                var process = Process.GetCurrentProcess();
                // Flag 0 counts GDI objects and flag 1 counts USER objects.
                var gdi = GetGuiResources(process.Handle, 0);     // лимит GDI-объектов на процесс — 10000
                var user = GetGuiResources(process.Handle, 1);
                // Dividing by 1048576 gives MiB. The text from _state is appended at the end, and
                // it is empty until AttachUi has supplied a delegate.
                AppLog.Info($"Состояние: память {process.WorkingSet64 / 1048576} МБ (управляемая {GC.GetTotalMemory(false) / 1048576} МБ), GDI {gdi}, USER {user}, дескрипторов {process.HandleCount}, потоков {process.Threads.Count}. {_state?.Invoke()}");
            }
            catch (Exception ex) { AppLog.Warn("Состояние не снять: " + ex.Message); }
        }

        private static string ParentDescription(int pid)
        {
            try
            {
                var info = new PROCESS_BASIC_INFORMATION();
                // Info class 0 asks for basic information; a non-zero status counts as failure.
                if (NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info,
                        Marshal.SizeOf(info), out _) != 0) return "неизвестно";
                var parent = (uint)info.InheritedFromUniqueProcessId;
                var path = Win32.GetProcessPath(parent);
                // An empty path is treated as the parent having already exited.
                return string.IsNullOrEmpty(path) ? $"процесс {parent}, уже закрыт (обычно это лаунчер TallaFen.exe)" : $"{Path.GetFileName(path)} (PID {parent}, {path})";
            }
            catch { return "неизвестно"; }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            /// <summary>
            /// Six pointer-sized fields in native order. Only InheritedFromUniqueProcessId, the
            /// parent's PID, is read.
            /// </summary>
            public nint Reserved1, PebBaseAddress, Reserved2a, Reserved2b, UniqueProcessId, InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(nint process, int infoClass, ref PROCESS_BASIC_INFORMATION info, int size, out int returned);

        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(nint process, uint flags);

        /// <summary>
        /// Example: a 3200-character text with max 3000 keeps 3000 characters and adds "…".
        /// </summary>
        private static string Shorten(string text, int max) => text.Length <= max ? text : text[..max] + "…";

        private static readonly DateTime Started = DateTime.Now;

        private sealed class LogTraceListener : TraceListener
        {
            /// <summary>
            /// Counts WriteLine calls. After 200 of them, further WPF messages are dropped for the
            /// rest of the run.
            /// </summary>
            private int _count;
            /// <summary>
            /// Only full lines from WriteLine are logged; Write fragments are ignored.
            /// </summary>
            public override void Write(string? message) { }
            public override void WriteLine(string? message)
            {
                if (message is null || Interlocked.Increment(ref _count) > 200) return;
                AppLog.Warn("WPF: " + message);
            }
        }
    }
}
