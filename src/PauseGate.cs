/*
 * Lets the UI pause and resume download workers through one manual-reset event that all of them
 * share. The event starts signalled, Pause resets it and Resume sets it. WaitIfPaused blocks a
 * worker while the event is reset, and throws OperationCanceledException if the token is cancelled
 * during the wait.
 */
namespace Updater.Core;

/// <summary>
/// Кооперативная пауза загрузки лаунчера. Воркеры ждут гейта
/// между буферами, в момент паузы сеть не потребляется.
/// </summary>
public sealed class PauseGate
{
    private readonly ManualResetEventSlim _gate = new(true);

    /// <summary>True — сейчас пауза.</summary>
    public bool IsPaused => !_gate.IsSet;

    /// <summary>Встать на паузу; воркеры остановятся на ближайшем контрольном буфере.</summary>
    public void Pause() => _gate.Reset();

    /// <summary>Снять паузу — воркеры продолжают сразу.</summary>
    public void Resume() => _gate.Set();

    /// <summary>
    /// Ждать снятия паузы (либо отмены — бросает OperationCanceledException через
    /// <paramref name="ct"/>).
    /// </summary>
    public void WaitIfPaused(CancellationToken ct) => _gate.Wait(ct);
}
