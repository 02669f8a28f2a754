using System;

namespace SyveZa.Core;

/// <summary>
/// Pure connect-attempt adjudication state for active escape.
///
/// State machine (fields):
///   awaiting   : waiting for a connection to succeed or the engine to go DOWN
///   startIssued: Start was issued; distinguishes pre-start DOWN (stale tail) from a real attempt-failing edge
///   attempt    : Monotone nonce
///
/// Invariants:
///   Attempt increments only on Begin(); never on Cancel or resolution.
///   Awaiting = false + StartIssued = false together express "no trial in flight".
///   Cancel is STAMPED: it only fires when the caller's saved stamp equals the current Attempt,
///     so a stale Cancel from an older flow cannot poison the current one.
/// </summary>
public sealed record ConnectAttemptGate
{
    public enum Edge { DownLevel, Connected }
    public enum Adjudication { Proceed, Superseded, Retain }

    public bool Awaiting    { get; private set; }
    public bool StartIssued { get; private set; }
    public int  Attempt     { get; private set; }

    // Awaiting    = an attempt is live and not yet resolved.
    // StartIssued = Start was issued for this attempt.
    // IsPreStart  = Awaiting && !StartIssued.
    public bool IsPreStart => Awaiting && !StartIssued;

    // Called at START_BEGIN: increment nonce, mark as awaiting Start.
    public void Begin()
    {
        // Only Begin advances the nonce, so every earlier stamp stops matching. For example, after
        // two Begin calls Attempt is 2 and Cancel(1) changes nothing.
        Attempt++;
        Awaiting    = true;
        // This reset makes a DOWN seen before the new Start is sent read as pre-start rather than
        // as a failure of this attempt.
        StartIssued = false;
    }

    // Called when the Start message is actually sent.
    public void MarkStartIssued()
    {
        // With no attempt in flight the mark is dropped, so a late call after Cancel or success
        // cannot leave StartIssued true while Awaiting is false.
        if (!Awaiting) return;
        StartIssued = true;
    }

    // STAMPED cancellation: only applies when caller's stamp == Attempt.
    // A stale cancel (stamp from older flow) is a no-op.
    public void Cancel(int stamp)
    {
        // Attempt is left unchanged here. A later DOWN Adjudicate with this stamp still matches
        // the nonce but finds Awaiting false and returns Superseded.
        if (stamp != Attempt) return;
        Awaiting    = false;
        StartIssued = false;
    }

    // Adjudicates the gate before deciding what to do with a connect event.
    //
    // Proceed    = this flow still owns the attempt and may proceed.
    // Superseded = a newer flow exists; the caller drops the event.
    // Retain     = non-DOWN edge (Connected) from an attempt whose nonce is unchanged;
    //              the caller keeps the edge.
    //
    // Proceed is EXACTLY: DOWN + generationIntact + awaiting + attempt-matches + !newerEntry
    //
    // Parameters:
    //   statusDisconnected  — gateway status transitioned to disconnected (DOWN)
    //   generationIntact    — the gateway hasn't cycled (no new server generation)
    //   attempt             — the nonce captured BEFORE any await / async gap
    //   newerEntry          — a newer caller has already entered
    public Adjudication Adjudicate(bool statusDisconnected, bool generationIntact, int attempt, bool newerEntry)
    {
        // This is checked first, so a newer caller wins over both Retain and Proceed.
        if (newerEntry)
            return Adjudication.Superseded;

        // A Connected edge skips the generation and Awaiting checks. It is retained even after
        // Cancel, as long as no Begin has run since the stamp was taken.
        if (!statusDisconnected)
        {
            // Non-DOWN edge (Connected): retain only if the nonce is unchanged.
            return Attempt == attempt ? Adjudication.Retain : Adjudication.Superseded;
        }

        // DOWN edge.
        if (!generationIntact)
            return Adjudication.Superseded;

        if (!Awaiting)
            return Adjudication.Superseded;

        if (Attempt != attempt)
            return Adjudication.Superseded;

        return Adjudication.Proceed;
    }

    // Feeds an engine-level edge (DownLevel or Connected) into the gate.
    //
    // DownLevel no-Awaiting → None (idle DOWN; nothing to do)
    // DownLevel pre-start   → IgnorePreStart
    // DownLevel             → Failed (the attempt failed)
    // Connected             → if Awaiting and !wasServing: clears Awaiting → Succeeded; else None
    public Outcome Feed(Edge edge, bool wasServing)
    {
        switch (edge)
        {
            case Edge.DownLevel:
                // DOWN never clears Awaiting here; the caller resolves the failure, for example
                // with Cancel(Failed.Attempt).
                if (!Awaiting)
                    return new Outcome.None();

                if (IsPreStart)
                    return new Outcome.IgnorePreStart();

                return new Outcome.Failed(Attempt);

            case Edge.Connected:
                // When wasServing is true the attempt stays awaiting and the edge is reported as
                // None.
                if (!Awaiting || wasServing)
                    return new Outcome.None();

                Awaiting    = false;
                StartIssued = false;
                return new Outcome.Succeeded();

            default:
                // This is reached only for a value cast into Edge outside its two members.
                throw new ArgumentOutOfRangeException(nameof(edge));
        }
    }

    // The outcome type returned by Feed — names the attempt when Failed.
    public abstract record Outcome
    {
        /// <summary>
        /// The private constructor means only the nested records can derive, so Feed's results are
        /// limited to these four cases.
        /// </summary>
        private Outcome() { }

        public sealed record IgnorePreStart : Outcome;
        public sealed record Failed(int Attempt) : Outcome;
        public sealed record Succeeded : Outcome;
        public sealed record None : Outcome;
    }
}
