using System.Net;

namespace Zalrezo.Academy;

/// <summary>
///   Hält das Lease und hält es aktuell. Nach <see cref="StartAsync"/> sendet sie im
///   eingeräumten <c>heartbeat_seconds</c>-Takt sequenziell Heartbeats; ohne erreichbare
///   Academy gilt das Offline-Fenster des aktuell gültigen Lease-Tokens.
///
///   Die Academy-Sperrlogik lebt hier aber nicht: ob eine Sitzung starten oder fertig
///   kalkulieren darf, entscheidet der Host-Gate nach
///   <see cref="Status"/>. Diese Klasse liefert nur die Wahrheit aus der Academy.
/// </summary>
public sealed partial class LeaseManager : IAsyncDisposable
{
    /// <summary>
    ///   Vor dem Tokenende (= Offline-Fensterende) meldet <see cref="Status"/> ab hier
    ///   <see cref="LeaseState.GraceRunningOut"/>. Nutzer/*-in kann noch in Projekte schauen,
    ///   eine Kalkulation sollte aber gespeichert/erledigt sein – der Host-Gate entscheidet.
    /// </summary>
    public static readonly TimeSpan GraceWarning = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(5);

    private readonly AcademyClient _client;
    private readonly DeviceInfo _device;
    private readonly LeaseTokenVerifier _verifier;
    private readonly TimeProvider _time;

    /// <summary>Serialisiert alle Netzwerkoperationen (Start/Heartbeat/Abbau).</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _statusLock = new();

    private LeaseInfo? _lease;
    private LeaseTokenPayload? _payload;
    private QuotaInfo? _quota;
    private LeaseStatus _status = LeaseStatus.Inactive;
    private TimeSpan _period = TimeSpan.FromSeconds(60);
    private DateTimeOffset _retryNotBefore = DateTimeOffset.MinValue;
    private bool _silentReacquireUsed;
    private PeriodicTimer? _timer;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private bool _disposed;

    public LeaseManager(
        AcademyClient client,
        DeviceInfo device,
        LeaseTokenVerifier? verifier = null,
        TimeProvider? time = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _time = time ?? TimeProvider.System;
        _verifier = verifier ?? new LeaseTokenVerifier(AcademyKeys.Known, _time);
    }

    /// <summary>Wird bei jedem Zustandswechsel ausgelöst (Status von vorher/nachher).</summary>
    public event EventHandler<LeaseStateChangedEventArgs>? StateChanged;

    /// <summary>Aktueller Zustand der Lizenz.</summary>
    public LeaseStatus Status
    {
        get { lock (_statusLock) return _status; }
    }

    /// <summary>Das aktuell wirksame Lease-Token (kompakte Form) – für gespeicherte Liefernachweise.</summary>
    public string? Token
    {
        get { lock (_statusLock) return _lease?.Token; }
    }

    /// <summary>Der vollständige, geprüfte Token-Claimset – <c>null</c> ohne gültige Lizenz.</summary>
    public LeaseTokenPayload? TokenPayload
    {
        get { lock (_statusLock) return _payload; }
    }

    /// <summary>Die letzten von der Academy gemeldeten Kontingentstände.</summary>
    public QuotaInfo? Quota
    {
        get { lock (_statusLock) return _quota; }
    }

    /// <summary>
    ///   Erwirbt das Lease und startet den Heartbeat-Takt mit dem Intervall der Academy-Antwort.
    ///
    ///   Vorsatz statt Nachsicht (Spec §18, §20): vor jedem Pfad – Konflikt, 429, Ablauf,
    ///   Neuanlage – muss der alte Takt stehen, sonst läuft neben dem frisch erworbenen
    ///   Lease ein weiterer Tick weiter, der dabei Lease und Token der neuen Sitzung liest.
    /// </summary>
    public async Task<LeaseStatus> StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Task? loop;
            lock (_statusLock) loop = _loopTask;

            // Returning early keeps a second StartAsync from tearing down a live heartbeat loop
            // and acquiring a second seat; a completed loop task means the lease died, so it falls
            // through and re-acquires.
            if (Status.IsLicensed && loop is { IsCompleted: false })
                return Status; // der laufende Takt hält das Lease schon aktuell

            // The old loop must be cancelled before acquiring, or its next tick would heartbeat
            // against the lease and token of the new session.
            StopLoop();
            // Each explicit start re-arms the one silent re-acquire allowed per session.
            _silentReacquireUsed = false;

            try
            {
                var resp = await _client.AcquireLeaseAsync(_device, ct).ConfigureAwait(false);
                // ApplyLease returns false when the token is rejected, and the state is already
                // Ended then, so no loop starts.
                if (ApplyLease(resp))
                    StartLoop(resp.Lease.HeartbeatSeconds);
            }
            catch (AcademyApiException ex) when (HandleAcquireError(ex))
            {
                // Zustand ist gesetzt (no_seat_available / no_quota / unauthorized)
            }

            return Status;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///   Sendet einen Heartbeat außerhalb des Taktes (etwa beim Öffnen einer Kalkulation).
    /// </summary>
    public async Task<LeaseStatus> HeartbeatNowAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Status.IsLicensed) return Status;
            if (!await HeartbeatCoreAsync(ct).ConfigureAwait(false))
                StopLoop();
            return Status;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///   Gibt den Platz sofort zurück (Spec §19) und baut die Lizenz ab. Der Takt stoppt
    ///   vorab, die Rückgabe hat eine eigene Obergrenze. Der Abbau läuft garantiert einmal,
    ///   auch ohne vorheriges <see cref="StartAsync"/>, und ist mehrfach aufrufbar.
    /// </summary>
    public async Task ReleaseAsync()
    {
        // The loop is stopped and awaited before taking the gate, because a tick in progress holds
        // the gate and would otherwise block the release.
        var loop = StopLoop();
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch { /* Takt-Fehler sind hier ohne Belang */ }
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A start that held the gate meanwhile may have started a new loop; it stops here too.
            StopLoop();
            long? id;
            var active = false;
            lock (_statusLock)
            {
                id = _lease?.Id;
                // The server is only told when the lease is still licensed; an ended or
                // offline-expired lease has nothing left to hand back.
                active = _status.IsLicensed;
            }

            if (id is not null && active)
            {
                // The release call has its own five-second cap, so shutdown never hangs on an
                // unreachable server.
                using var cts = new CancellationTokenSource(ReleaseTimeout);
                try { await _client.ReleaseLeaseAsync(id.Value, cts.Token).ConfigureAwait(false); }
                catch { /* offline: Tokenablauf gibt den Platz ohnehin frei */ }
            }

            // Lease and token are cleared even if the release call failed, so after this the
            // manager always reports Inactive.
            lock (_statusLock) { _lease = null; _payload = null; }
            SetStatus(LeaseStatus.Inactive);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stoppt den Takt, baut ab und gibt Ressourcen frei. Der Abbau läuft garantiert.</summary>
    public async ValueTask DisposeAsync()
    {
        // A second dispose is a no-op, and release runs before the flag is set, so ThrowIfDisposed
        // does not fire inside ReleaseAsync.
        if (_disposed) return;
        await ReleaseAsync().ConfigureAwait(false);
        _disposed = true;
        _gate.Dispose();
    }

    private void StartLoop(int heartbeatSeconds)
    {
        // The timer runs on the injected TimeProvider so tests can drive ticks with a fake clock.
        var timer = new PeriodicTimer(Period(heartbeatSeconds), _time);
        var cts = new CancellationTokenSource();
        lock (_statusLock)
        {
            _timer = timer;
            _loopCts = cts;
            // Timer, cancellation source and task are published under one lock so StopLoop sees
            // all three together.
            _loopTask = Task.Run(() => LoopAsync(timer, cts.Token));
        }
    }

    /// <summary>Bricht den Takt ab und gibt das Loop-Task zurück (null ohne laufenden Takt).</summary>
    private Task? StopLoop()
    {
        Task? running;
        lock (_statusLock)
        {
            running = _loopTask;
            // Cancel can race a concurrent dispose of the same source; that race is ignored
            // because the loop ends either way.
            try { _loopCts?.Cancel(); }
            catch (ObjectDisposedException) { /* parallel gelöst – Takt ist ohnehin aus */ }
            // Disposing the timer also ends a pending WaitForNextTickAsync, which then returns
            // false.
            _timer?.Dispose();
            _timer = null;
            _loopCts = null;
            _loopTask = null;
        }
        return running;
    }

    private async Task LoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Each tick takes the same gate as start, manual heartbeat and release, so only
                // one network operation runs at a time.
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Cancellation can arrive while the tick is waiting for the gate; checking
                    // again stops a stopped loop from sending one more heartbeat.
                    if (ct.IsCancellationRequested) return;
                    if (!await HeartbeatCoreAsync(ct).ConfigureAwait(false))
                    {
                        // Lease tot: den Verweis auf genau diesen
                        // Takt löschen – nicht einen bereits neu erworbenen. Ohne den
                        // Vergleich reißt ein Fehler dieses Taktes das frisch gestartete
                        // Lease wieder ab.
                        lock (_statusLock)
                        {
                            // Taking _statusLock again inside StopLoop is fine because C# monitors
                            // are reentrant.
                            if (ReferenceEquals(_timer, timer)) StopLoop();
                        }
                        return;
                    }
                }
                finally { _gate.Release(); }
            }
        }
        catch (OperationCanceledException) { /* regulärer Takt-Abbau */ }
        catch (ObjectDisposedException) { /* Takt vor der Schleife gelöst */ }
    }

    private bool ApplyLease(LeaseResponse resp)
    {
        // Lease-Token schützt Laufzeitzugriffe – derselbe Claimset, den das
        // Gerätetoken und die API tragen. Lease-Token ist Pflicht (Spec §23).
        LeaseTokenCheck chk = _verifier.Verify(resp.Lease.Token!, _device.Id);
        // A rejected token ends the session at once; the server's lease is never taken over
        // without a valid local token.
        if (!chk.IsValid)
        {
            End("token_invalid", $"Lease-Token abgelehnt: {chk.Error} ({chk.Detail})");
            return false;
        }
        // Das Token muss zum Lease der Antwort gehören – sonst würde ein gültiges Token eines anderen Leases übernommen.
        if (chk.Payload!.Lid != resp.Lease.Id)
        {
            End("token_invalid", $"Lease-Token abgelehnt: lid {chk.Payload.Lid} ≠ Lease {resp.Lease.Id}");
            return false;
        }

        // A successful apply clears any back-off that an earlier rate-limit response set.
        _retryNotBefore = DateTimeOffset.MinValue;
        lock (_statusLock)
        {
            _lease = resp.Lease;
            _payload = chk.Payload;
            // A response without quota keeps the last known quota instead of wiping it.
            _quota = resp.Quota ?? _quota;
        }

        // Die Academy gibt das Intervall vor – ein laufender Takt übernimmt es.
        var newPeriod = Period(resp.Lease.HeartbeatSeconds);
        _period = newPeriod;
        lock (_statusLock)
        {
            // Changing Period on a running PeriodicTimer takes effect from the next wait, so a new
            // interval from the server applies without a restart.
            if (_timer is not null && _timer.Period != newPeriod) _timer.Period = newPeriod;
        }

        SetStatus(new LeaseStatus(LeaseState.Licensed,
            LeaseId: resp.Lease.Id, TokenExpiresAt: chk.Payload!.ExpiresAt));
        return true;
    }

    /// <summary>
    ///   Akademie nicht erreichbar: im Offline-Modus weiterarbeiten, solange das aktuell
    ///   gültige Lease-Token es zulässt. Liefert <c>false</c>, wenn kein Lease mehr da ist
    ///   oder das Offline-Fenster (bis zum Tokenablauf) schon abgelaufen ist.
    /// </summary>
    private bool GoOffline()
    {
        LeaseInfo? lease;
        LeaseTokenPayload? payload;
        lock (_statusLock) { lease = _lease; payload = _payload; }

        // Ohne geprüftes Token gibt es kein Offline-Fenster.
        if (payload is null)
        {
            End("grace_expired", null);
            return false;
        }

        // The offline window ends exactly at token expiry; the verifier's clock tolerance is not
        // added here.
        TimeSpan remaining = payload.ExpiresAt - _time.GetUtcNow();
        if (remaining <= TimeSpan.Zero)
        {
            End("grace_expired", "Keine Verbindung zur Academy – die Offline-Zeit ist abgelaufen.");
            return false;
        }

        // In den letzten Minuten vor dem Tokenablauf mit Warnung.
        bool withWarning = remaining <= GraceWarning;
        SetStatus(new LeaseStatus(
            withWarning ? LeaseState.GraceRunningOut : LeaseState.Offline,
            LeaseId: lease?.Id,
            TokenExpiresAt: payload.ExpiresAt,
            GraceRemaining: remaining));
        return true;
    }

    /// <summary>Abbildung aller Startfehler auf den Lease-Zustand. <c>true</c>: der Fehler ist behandelt (Zustand liegt), <c>false</c>: Zustand unverändert.</summary>
    private bool HandleAcquireError(AcademyApiException e)
    {
        if (e.Is("no_seat_available"))
        {
            ClearLease();
            SetStatus(new LeaseStatus(LeaseState.NoSeat, e.ErrorCode, e.Message,
                Seats: e.Seats, InUse: e.InUse));
            return true;
        }
        // A missing organisation counts as no quota, because either way no seat can be used.
        if (e.Is("no_quota") || e.Is("no_organisation"))
        {
            ClearLease();
            SetStatus(new LeaseStatus(LeaseState.NoQuota, e.ErrorCode, e.Message));
            return true;
        }
        // Unauthorized ends the session instead of only setting a state, because a rejected
        // credential leaves no lease worth keeping.
        if (e.HttpStatus == HttpStatusCode.Unauthorized)
        {
            End("unauthorized", e.Message);
            return true;
        }
        // False lets the exception leave StartAsync unhandled; the status stays as it was.
        return false;
    }

    /// <summary>Sitzung aufgegeben (Ende, gesperrter Schlüssel, Ablauf ohne Verlängerung) – Lease und Token abbauen.</summary>
    private void End(string reason, string? message)
    {
        DateTimeOffset? expires;
        long? id;
        // Expiry and id are read before clearing so the Ended status still says which lease ended
        // and when.
        lock (_statusLock) { expires = _payload?.ExpiresAt; id = _lease?.Id; }

        ClearLease();
        SetStatus(new LeaseStatus(LeaseState.Ended, reason, message, LeaseId: id, TokenExpiresAt: expires));
    }

    private void ClearLease()
    {
        lock (_statusLock) { _lease = null; _payload = null; }
    }

    private void SetStatus(LeaseStatus next)
    {
        LeaseStatus previous;
        lock (_statusLock)
        {
            previous = _status;
            // Equal records cause no event, so repeated offline checks with the same values do not
            // fire StateChanged.
            if (previous == next) return;
            _status = next;
        }

        // The event runs outside the lock so handlers may read Status without deadlocking; a
        // handler that throws cannot break the loop.
        try { StateChanged?.Invoke(this, new LeaseStateChangedEventArgs(previous, next)); }
        catch { /* Ereignis-Empfänger gehört nicht zum Takt */ }
    }

    /// <summary>Intervall aus der Academy, als Takt einsatzfähig (5–3600 s).</summary>
    private static TimeSpan Period(int heartbeatSeconds) =>
        TimeSpan.FromSeconds(heartbeatSeconds is >= 5 and <= 3600 ? heartbeatSeconds : 60);

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(LeaseManager));
    }
}
