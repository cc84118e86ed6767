/*
 * Binds by reflection to a companion mod's report presenter and uses it to decide whether the
 * ship-return gate keeps waiting and which side writes the XP rows. Resolve runs on first use and
 * caches one outcome. That outcome is Absent when the companion is not loaded, Bound when the
 * protocol version matches and the pending probe exists, and FullCap otherwise. KeepWaiting and
 * DecideRowWriter both go through Resolve and IsPending. A failing probe is caught, warned about
 * once, and mapped to not pending or to the contracted writer. All outside access comes through
 * the injected delegates and reflection.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace MelvoDex;

/// <summary>
/// The ship-return gate's view of ZENRIRIXCompany's performance-report writer: whether that writer is still writing,
/// and whether its report has already been applied. The binding is resolved once and cached.
/// </summary>
internal sealed class CompanyReportWriterLink
{
    /// <summary>
    /// Unresolved is only the starting value; the first call to Resolve replaces it, and it never
    /// comes back.
    /// </summary>
    private enum Mode
    {
        Unresolved = 0,
        Absent,
        Bound,
        FullCap,
    }

    internal const string PresenterTypeName = "ZENRIRIXCompany.Contracts._Shared.PerformanceReportXpPresenter, ZENRIRIXCompany";
    internal const int SupportedProtocolVersion = 1;

    /// <summary>
    /// Appended to both binding-failure warnings in Resolve.
    /// </summary>
    private const string FullCapLoss =
        "the XP lines on the round-end report arrive about a second and a half later.";

    /// <summary>
    /// Injected callbacks: whether the companion is loaded, how to find the presenter type, the
    /// name used in log text, and two log sinks.
    /// </summary>
    private readonly Func<bool> _contractedLoaded;
    private readonly Func<Type?> _findPresenter;
    private readonly Func<string> _label;
    private readonly Action<string> _warn;
    private readonly Action<string> _debug;

    private Mode _mode = Mode.Unresolved;
    /// <summary>
    /// Set only by Bind. Bound is reached only after this is assigned, which the null-forgiving
    /// call in IsPending relies on.
    /// </summary>
    private Func<bool>? _isWritePending;
    private Func<bool>? _isReportApplied;
    /// <summary>
    /// One-shot flags, so each kind of probe failure is warned about once per instance rather than
    /// on every call.
    /// </summary>
    private bool _probeFailureWarned;
    private bool _appliedFailureWarned;

    internal CompanyReportWriterLink(
        Func<bool> contractedLoaded,
        Func<Type?> findPresenter,
        Func<string> label,
        Action<string> warn,
        Action<string> debug)
    {
        _contractedLoaded = contractedLoaded;
        _findPresenter = findPresenter;
        _label = label;
        _warn = warn;
        _debug = debug;
    }

    /// <summary>The ship-return gate's per-frame wait decision. While bound, waits as long as frames remain and the
    /// writer is pending; on a full cap, waits until the frame budget runs out; otherwise does not wait.</summary>
    internal bool KeepWaiting(ref int framesRemaining)
    {
        var mode = Resolve();
        switch (mode)
        {
            case Mode.Bound:
                // The check uses the value before the decrement, so a budget of 2 allows at most
                // two more waiting frames. The decrement happens even when IsPending would say
                // false.
                return framesRemaining-- > 0 && IsPending();
            case Mode.FullCap:
                // FullCap has no probe to ask, so it waits until the frame budget is used up.
                return framesRemaining-- > 0;
            default:
                return false;
        }
    }

    /// <summary>True while the contracted writer reports a pending write. False whenever the link is not bound or the
    /// probe throws, so a failing probe never turns into an indefinite ship-return wait.</summary>
    internal bool IsPending()
    {
        if (Resolve() != Mode.Bound) return false;

        try
        {
            return _isWritePending!();
        }
        catch (Exception ex)
        {
            if (!_probeFailureWarned)
            {
                _probeFailureWarned = true;
                _warn(
                    "[Progression] " + _label() + " failed to report whether its performance-report writer is pending; "
                    + "the XP lines on the round-end report may be written before it finishes.");
                _debug("[Progression] Report-writer probe exception: " + ex);
            }

            return false;
        }
    }

    /// <summary>Decides who writes the XP rows: the upgrades writer when the contracted mod is absent or there is no
    /// note owner, the contracted writer when it is not bound, pending while it is still writing, and otherwise by
    /// whether its report has been applied.</summary>
    internal RowWriter DecideRowWriter(bool hasNoteOwner)
    {
        var mode = Resolve();
        // Absent, or no note owner, always gives Upgrades; FullCap hands the rows to the
        // contracted writer without asking it anything.
        if (mode == Mode.Absent || !hasNoteOwner) return RowWriter.Upgrades;
        if (mode != Mode.Bound) return RowWriter.Contracted;

        // A writer still building would rewrite these rows once it finished, so the decision waits for it.
        if (IsPending()) return RowWriter.ContractedPending;

        // Without the optional member, the report is treated as applied.
        if (_isReportApplied == null) return RowWriter.Contracted;

        try
        {
            // A false answer hands the rows back to this mod's writer.
            return _isReportApplied() ? RowWriter.Contracted : RowWriter.Upgrades;
        }
        catch (Exception ex)
        {
            if (!_appliedFailureWarned)
            {
                _appliedFailureWarned = true;
                _warn(
                    "[MelvoDex.Progression] " + _label() + " failed to report whether its performance report "
                    + "is applied; the crewmates' XP lines on the round-end report are left to it.");
                _debug("[MelvoDex.Progression] Report-applied member exception: " + ex);
            }

            return RowWriter.Contracted;
        }
    }

    private Mode Resolve()
    {
        // Cached, so whether the companion is loaded is checked only once per instance.
        if (_mode != Mode.Unresolved) return _mode;

        if (!_contractedLoaded())
        {
            return _mode = Mode.Absent;
        }

        string? rejection;
        var protocolMismatch = false;
        try
        {
            // An exception from the finder or from the reflection inside Bind is caught as a plain
            // bind failure and leads to FullCap, with protocolMismatch left false.
            rejection = Bind(_findPresenter(), out protocolMismatch);
        }
        catch (Exception ex)
        {
            rejection = "binding threw " + ex;
        }

        if (rejection == null)
        {
            return _mode = Mode.Bound;
        }

        _mode = Mode.FullCap;

        if (protocolMismatch)
        {
            // The rejection text here is the found version or "not an int constant"; version 2
            // gives "protocol is 2, MelvoDex supports 1".
            _warn("[Progression] " + _label() + " performance-report protocol is " + rejection
                  + ", MelvoDex supports " + SupportedProtocolVersion + "; " + FullCapLoss);
        }
        else
        {
            // Other rejections get a generic warning, and the detail goes only to the debug log.
            _warn("[Progression] " + _label() + " does not offer the performance-report writer state MelvoDex waits "
                  + "on; " + FullCapLoss);
            _debug("[Progression] Report-writer bind: " + rejection + ".");
        }

        return _mode;
    }

    /// <summary>Checks the presenter's protocol version, binds the required pending probe and the optional
    /// report-applied member. Returns null on success, otherwise the reason for rejection.</summary>
    private string? Bind(Type? presenter, out bool protocolMismatch)
    {
        protocolMismatch = false;

        if (presenter == null) return "PerformanceReportXpPresenter not found";

        // ProtocolVersion must be a public static const int. A static readonly field fails
        // IsLiteral and is treated as a protocol mismatch.
        var protocol = presenter.GetField("ProtocolVersion", BindingFlags.Public | BindingFlags.Static);
        if (protocol == null) return "PerformanceReportXpPresenter.ProtocolVersion not found";

        int version;
        if (!protocol.IsLiteral || (protocol.GetRawConstantValue() is not int value))
        {
            protocolMismatch = true;
            return "not an int constant";
        }
        version = value;

        if (version != SupportedProtocolVersion)
        {
            protocolMismatch = true;
            return version.ToString(CultureInfo.InvariantCulture);
        }

        // Required: a public static, parameterless method returning bool; without it the bind
        // fails, but not as a protocol mismatch.
        var pending = presenter.GetMethod("IsReportWritePending", BindingFlags.Public | BindingFlags.Static,
            null, Type.EmptyTypes, null);
        if (pending == null || pending.ReturnType != typeof(bool))
        {
            return "PerformanceReportXpPresenter.IsReportWritePending is missing or not public static bool()";
        }
        // Per-frame probes then call a typed delegate instead of going through MethodInfo.Invoke.
        _isWritePending = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), pending);

        // Optional member: without it a bound link leaves the rows to the contracted writer.
        var applied = presenter.GetMethod("IsReportApplied", BindingFlags.Public | BindingFlags.Static,
            null, Type.EmptyTypes, null);
        // A wrong return type is handled the same as a missing member.
        _isReportApplied = applied != null && applied.ReturnType == typeof(bool)
            ? (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), applied)
            : null;

        return null;
    }

    internal enum RowWriter
    {
        /// <summary>
        /// Upgrades means this mod writes the rows; Contracted means the companion's writer owns
        /// them.
        /// </summary>
        Upgrades,
        Contracted,

        /// <summary>The contracted writer is still writing its report, so the rows are not final yet.</summary>
        ContractedPending,
    }
}
