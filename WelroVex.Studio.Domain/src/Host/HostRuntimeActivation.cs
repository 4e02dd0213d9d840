/*
 * Immutable record of a pending clip reply; None holds every default, with no reply or switch
 * target.
 */
using System;

namespace WelroVex.Studio.Domain.Host;

public sealed record ClipReplyPending(ClipReplyGroup? Reply = null,
                                      Guid? SwitchTo = null,
                                      bool Welcome = false,
                                      int Turn = 0)
{
  public static readonly ClipReplyPending None = new(null, null, false, 0);
}
