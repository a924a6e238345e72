using System.Net;

namespace Zalrezo.Academy;

public sealed partial class LeaseManager
{
    /// <summary>
    ///   Ein Heartbeat gegen die Academy; Aufrufer halten <c>_gate</c>. Liefert <c>true</c>,
    ///   solange das Lease weiterlebt (lizenziert oder im Offline-Fenster), <c>false</c>, wenn
    ///   es weg ist – der Zustand ist dann schon gesetzt.
    /// </summary>
    private async Task<bool> HeartbeatCoreAsync(CancellationToken ct)
    {
        LeaseInfo? lease;
        lock (_statusLock) lease = _lease;
        if (lease is null) return false;

        // Die Academy hat um Geduld gebeten (429): bis dahin keine Anfrage, das Lease gilt weiter.
        var now = _time.GetUtcNow();
        if (now < _retryNotBefore) return true;

        try
        {
            var resp = await _client.HeartbeatAsync(lease.Id, ct).ConfigureAwait(false);
            return ApplyLease(resp);
        }
        catch (Exception e) when (e is AcademyOfflineException or AcademyApiException { IsServerError: true })
        {
            return GoOffline();
        }
        catch (AcademyApiException e) when (e.Is(AcademyErrorCodes.TooManyRequests))
        {
            _retryNotBefore = now + (e.RetryAfter ?? _period);
            return true;
        }
        catch (AcademyApiException e) when (e.Is(AcademyErrorCodes.LeaseEnded)
                                            && e.Reason == LeaseEndReasons.Expired && !_silentReacquireUsed)
        {
            // Abgelaufen (etwa nach Ruhezustand): einmal je Sitzung still neu erwerben.
            _silentReacquireUsed = true;
            return await ReacquireAsync(ct).ConfigureAwait(false);
        }
        catch (AcademyApiException e) when (e.Is(AcademyErrorCodes.LeaseEnded))
        {
            End(e.Reason ?? LeaseEndReasons.Expired, e.Message);
            return false;
        }
        catch (AcademyApiException e) when (e.HttpStatus == HttpStatusCode.Unauthorized)
        {
            End(LeaseClientEndReasons.Unauthorized, e.Message);
            return false;
        }
        catch (AcademyApiException e) when (e.Is(AcademyErrorCodes.AccountDisabled))
        {
            End(LeaseClientEndReasons.AccountDisabled, e.Message);
            return false;
        }
        catch (AcademyApiException)
        {
            // Sonstige Fehler lassen den Zustand stehen; der nächste Takt versucht es erneut.
            return true;
        }
    }

    /// <summary>Stiller Neuerwerb nach Ablauf; Fehler wie beim Start, offline ins Offline-Fenster.</summary>
    private async Task<bool> ReacquireAsync(CancellationToken ct)
    {
        try
        {
            return ApplyLease(await _client.AcquireLeaseAsync(_device, ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is AcademyOfflineException or AcademyApiException { IsServerError: true })
        {
            return GoOffline();
        }
        catch (AcademyApiException e) when (HandleAcquireError(e))
        {
            return false;
        }
        catch (AcademyApiException)
        {
            return true;
        }
    }
}
