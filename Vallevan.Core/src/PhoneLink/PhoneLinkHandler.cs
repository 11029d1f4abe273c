/*
 * Handles the two phone-link endpoints and chooses between them by request path. Pairing parses
 * the body, checks capacity and hands the code to the pairing session. On a correct code it waits
 * for the user to confirm on the computer, then creates a token and stores the phone. After a
 * correct code, every exit reports its result to the session through Complete. Status looks up the
 * phone by its bearer token, parses the snapshot, records it and then raises SnapshotReceived.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// /eslestir (kod ve bilgisayarda onay ile eşleme) ve /durum (eşli
/// telefonun anahtarıyla gönderdiği özet) isteklerini karşılar; hiçbir yol
/// sessizce kabul etmiyor.
/// </summary>
public sealed class PhoneLinkHandler
{
    private readonly PhoneStore _store;
    private readonly PairingSession _pairing;
    /// <summary>
    /// Receives the trimmed phone name and a token that is cancelled on timeout or when the request
    /// is cancelled; true means the user approved.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> _confirm;
    private readonly TimeSpan _confirmTimeout;

    /// <param name="confirm">Bilgisayarda kullanıcının "doğru telefon" demesini bekleyen iş.</param>
    public PhoneLinkHandler(
        PhoneStore store,
        PairingSession pairing,
        Func<string, CancellationToken, Task<bool>> confirm,
        TimeSpan? confirmTimeout = null)
    {
        _store = store;
        _pairing = pairing;
        _confirm = confirm;
        _confirmTimeout = confirmTimeout ?? PhoneLinkProtocol.ConfirmTimeout;
    }

    /// <summary>Özet kaydedildiğinde, isteği işleyen iş parçacığında çağrılıyor.</summary>
    public event Action<PairedPhone>? SnapshotReceived;

    /// <summary>
    /// Only the pairing path is awaited; any other path gets a 404.
    /// </summary>
    public async Task<HttpResponse> HandleAsync(
        HttpRequest request, CancellationToken ct) =>
        request.Path switch
        {
            PhoneLinkProtocol.PairPath => await PairAsync(request, ct).ConfigureAwait(false),
            PhoneLinkProtocol.StatusPath => Status(request),
            _ => HttpResponse.Error(404, "yok", "Bilinmeyen adres."),
        };

    private async Task<HttpResponse> PairAsync(HttpRequest request, CancellationToken ct)
    {
        (PairRequest? pair, string? problem) =
            PhoneSnapshotJson.ParsePair(request.Body);
        if (pair is null)
        {
            return HttpResponse.Error(400, "gecersiz", problem ?? "Geçersiz istek.");
        }
        // Checked before Submit, so a full store rejects the request without using up a code
        // attempt.
        if (_store.IsFull)
        {
            return HttpResponse.Error(409, "dolu",
                $"Bu bilgisayara en çok {PhoneLinkProtocol.MaxPhones} telefon eşlenebilir.");
        }

        PairAttempt attempt = _pairing.Submit(pair.Code, pair.Name.Trim());
        // Outcomes not listed here mean the code was correct; these early returns never call
        // Complete.
        switch (attempt.Outcome)
        {
            case PairAttemptOutcome.WrongCode:
                return HttpResponse.Error(403, "kod-yanlis", "Kod yanlış.", attempt.AttemptsLeft);
            case PairAttemptOutcome.Locked:
                return HttpResponse.Error(429, "kod-kilitlendi",
                    "Çok fazla yanlış deneme; bilgisayarda yeni kod oluşturun.", 0);
            case PairAttemptOutcome.Busy:
                return HttpResponse.Error(409, "mesgul",
                    "Bilgisayar başka bir telefon için onay bekliyor.");
            case PairAttemptOutcome.NoActiveCode:
                return HttpResponse.Error(410, "kod-yok",
                    "Etkin eşleme kodu yok; bilgisayarda yeni kod oluşturun.");
        }

        // Doğru kod: şimdi bilgisayarda insan onayı. Zaman aşımı ya da
        // onay sırasında bir hata temiz bir ret sayılıyor.
        bool approved;
        // The linked source cancels when the caller's token does or when _confirmTimeout elapses,
        // whichever comes first.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(_confirmTimeout);
            try
            {
                approved = await _confirm(pair.Name.Trim(), timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                approved = false;
            }
            catch (Exception)
            {
                // Any failure inside the confirmation counts as a rejection, so it never reaches
                // the HTTP caller as an error.
                approved = false;
            }
        }

        // The caller's token is checked again because confirm may return true after the request
        // was already cancelled.
        if (!approved || ct.IsCancellationRequested)
        {
            _pairing.Complete(false);
            return HttpResponse.Error(403, "reddedildi", "Bilgisayarda onaylanmadı.");
        }

        string token = PhoneTokens.New();
        // The store may have filled while confirmation was pending; a null result is reported as
        // full, and the session is still completed.
        if (_store.Add(pair.Name.Trim(), token) is null)
        {
            _pairing.Complete(false);
            return HttpResponse.Error(409, "dolu",
                $"Bu bilgisayara en çok {PhoneLinkProtocol.MaxPhones} telefon eşlenebilir.");
        }
        // Success is reported only after the token is stored, so the session never completes for a
        // phone that was not saved.
        _pairing.Complete(true);
        return new HttpResponse(200, JsonSerializer.Serialize(
            new PairResponse(PhoneLinkProtocol.Schema, token),
            PhoneSnapshotJson.WriteOptions));
    }

    private HttpResponse Status(HttpRequest request)
    {
        // A missing or unknown bearer token gives null and a 401.
        PairedPhone? phone = _store.Authenticate(request.BearerToken());
        if (phone is null)
        {
            return HttpResponse.Error(401, "anahtar",
                "Bu telefon eşli değil; yeniden eşleyin.");
        }
        (PhoneSnapshot? snapshot, string? problem) =
            PhoneSnapshotJson.Parse(request.Body);
        if (snapshot is null)
        {
            return HttpResponse.Error(400, "gecersiz", problem ?? "Geçersiz özet.");
        }
        // A failed Record gets the same 401 as an unknown token, telling the phone to pair again.
        if (!_store.Record(phone.Id, snapshot))
        {
            return HttpResponse.Error(401, "anahtar",
                "Bu telefon eşli değil; yeniden eşleyin.");
        }
        // Raised synchronously after the snapshot is stored, so handlers run before the response
        // is returned.
        SnapshotReceived?.Invoke(phone);
        return new HttpResponse(200, JsonSerializer.Serialize(
            new OkResponse(PhoneLinkProtocol.Schema, true),
            PhoneSnapshotJson.WriteOptions));
    }

    public sealed record PairResponse(
        [property: JsonPropertyName("schema")] int Schema,
        [property: JsonPropertyName("token")] string Token);

    public sealed record OkResponse(
        [property: JsonPropertyName("schema")] int Schema,
        [property: JsonPropertyName("ok")] bool Ok);
}
