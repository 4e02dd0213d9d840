/*
 * Exception for reaching a session limit or an ended trial. Because it is an
 * InvalidOperationException, handlers for that type also catch it, and when no message is given it
 * uses TRIAL_ENDED or SESSION_LIMIT_REACHED instead.
 */
using System;

namespace WelroVex.Studio.Domain.Library;

public sealed class SessionLimitReachedException : InvalidOperationException
{
  public const string Code = "SESSION_LIMIT_REACHED";
  public const string TrialEndedCode = "TRIAL_ENDED";

  /// <summary>A null message falls back to the plan code.</summary>
  public SessionLimitReachedException(int? maxSessions, string? message, bool trialEnded = false)
    : base(message ?? (trialEnded ? TrialEndedCode : Code))
  {
    MaxSessions = maxSessions;
    TrialEnded = trialEnded;
  }

  public int? MaxSessions { get; }
  public bool TrialEnded { get; }
}
