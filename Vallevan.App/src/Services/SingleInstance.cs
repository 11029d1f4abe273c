using System.IO.Pipes;

namespace Vallevan.App.Services;

/// Tek kopya koruması: ikinci bir Vallevan açılırsa mevcut sürece "öne gel" sinyali yollayıp kapanır,
/// aynı anda ikişer ikişer çalışan arka plan servisleri ve durum dosyaları çakıştırılmaz. Adlı boru
/// yalnız oturum açmış kullanıcıya açıktır (farklı kullanıcının başlatmasını engeller).
public sealed class SingleInstance : IDisposable
{
    /// Oturum açılışındaki otomatik başlatma bu bayrakla gelir: ana pencere açılmadan arka plana
    /// düşer. Kullanıcının masaüstü kısayolu bayrağı taşımaz, pencereyi elle açar.
    public const string BackgroundFlag = "--arka-plan";

    /// <summary>
    /// The user name is part of the pipe name, so each user gets their own instance guard.
    /// </summary>
    public static string PipeName => "vallevan-" + Environment.UserName + "-tek-kopya";

    private const string ShowMessage = "goster";
    private readonly CancellationTokenSource _cts = new();
    private Task? _listener;

    /// Tek kopya koruması yalnız argümansız ya da yalnız arka plan bayrağıyla yapılan başlatmaya uygulanır.
    public static bool AppliesTo(IReadOnlyList<string> args) => args.Count == 0 || (args.Count == 1 && args[0] == BackgroundFlag);

    /// Çalışan kopya varsa ona bağlanıp (show=true ise öne gelmesini söyleyerek) true döner.
    public static bool TrySignalExisting(bool show)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The 300 ms wait bounds how long startup blocks when no instance is listening; a
            // timeout means no instance is running.
            pipe.Connect(300);
            // With show false, connecting alone proves that an instance exists and nothing is
            // written.
            if (show)
            {
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(ShowMessage);
            }
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// Bağlanan diğer kopyaların "öne gel" sinyalini yakalar. Sinyal mesajı dışında okunan baytlar
    /// önemsizdir; yanlış alarm (biri pipe'a yazı bastırırsa) bu uygulamada tehlikeli bir eylem değil.
    public void Listen(Action onShow)
    {
        _listener = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_cts.Token);
                    using var reader = new StreamReader(server);
                    var message = await reader.ReadLineAsync(_cts.Token);
                    // onShow runs on the thread-pool thread, so the callback has to marshal to the
                    // UI thread itself.
                    if (message == ShowMessage) onShow();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"[vallevan] tek kopya kanalı kurulamadı: {ex.Message}");
                    // Pipe errors end listening for good; the app keeps running without the show
                    // signal.
                    break;
                }
            }
        });
    }

    /// Sürecin çıkış yolunda (Desktop.Shutdown) açık boru serbest bırakılır; Windows'ta süreç öldürülünce
    /// Pipe handle'ı zaten kapanıyordu, Unix'te boru yolu (`/tmp/CoreFxPipe_...`) OS'a iade edilmiyordu.
    public void Release()
    {
        // Release only runs once, and after Dispose it returns at once because Dispose also
        // cancels.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        try
        {
            // The two-second wait bounds shutdown; a listener that is still stuck is abandoned.
            _listener?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
