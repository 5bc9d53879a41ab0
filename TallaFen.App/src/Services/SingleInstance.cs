using System.Diagnostics;
using System.IO.Pipes;

namespace TallaFen.Services;

/// <summary>
/// Одна копия программы на сеанс пользователя: первая держит именованный мьютекс и слушает канал,
/// вторая передаёт ей команду («show», «quit») и выходит.
/// </summary>
public static class SingleInstance
{
    /// <summary>Имя на пользователя и сеанс: канал виден всей машине, а мьютекс в Local\ — только сеансу.</summary>
    private static readonly string Name = $"TallaFen.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>Держится до выхода: пока мьютекс жив, эта копия — первая.</summary>
    private static Mutex? _mutex;

    /// <summary>True, если других копий нет и эта стала первой.</summary>
    public static bool TryBecomePrimary()
    {
        var mutex = new Mutex(false, @"Local\" + Name, out bool created);
        if (created) _mutex = mutex;
        else mutex.Dispose();
        return created;
    }

    /// <summary>Передаёт строку первой копии; false, если никто не ответил за seconds секунд.</summary>
    public static bool Send(string text, int seconds)
    {
        var exchange = Task.Run(() =>
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(seconds * 1000);
            // Reader and writer are left undisposed: closing the pipe is enough, and their Dispose
            // would flush into a pipe the other side has already closed.
            new StreamWriter(pipe) { AutoFlush = true }.WriteLine(text);
            return new StreamReader(pipe).ReadLine() == "ok";
        });
        // The wait also bounds a listener that accepted the call but never answers.
        try { return exchange.Wait(TimeSpan.FromSeconds(seconds)) && exchange.Result; }
        catch (AggregateException) { return false; }
    }

    /// <summary>Просит первую копию показать переключатель.</summary>
    public static bool SignalShow(int seconds) => Send("show", seconds);

    /// <summary>Слушает другие копии в фоновом потоке; onMessage зовётся в этом потоке.</summary>
    public static void StartListener(Action<string> onMessage)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    pipe.WaitForConnection();
                    var reader = new StreamReader(pipe);
                    var text = reader.ReadLine();
                    if (text is null) continue;
                    new StreamWriter(pipe) { AutoFlush = true }.WriteLine("ok");
                    onMessage(text);
                    // Closing before the caller has read the answer could drop it, so wait for its hang-up.
                    reader.ReadLine();
                }
                catch (IOException ex)
                {
                    AppLog.Warn("Канал между копиями: " + ex.Message);
                }
            }
        })
        { IsBackground = true, Name = "TallaFen single instance" };
        thread.Start();
    }
}
