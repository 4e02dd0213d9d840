using System;

namespace WelroVex.Studio.Domain.Library;

public sealed class SessionLimitReachedException : InvalidOperationException
{
  /// <summary>
  /// Code is for a reached session limit; TrialEndedCode is for an ended trial.
  /// </summary>
  public const string Code = "SESSION_LIMIT_REACHED";
  public const string TrialEndedCode = "TRIAL_ENDED";

  public int? MaxSessions { get; }
  public bool TrialEnded { get; }
}
