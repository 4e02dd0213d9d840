using System;

namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Ai đang giữ khóa SỬA phiên trên web — phải biết máy đối diện đang là ai
/// để hiện đúng người đang sửa.
/// </summary>
public sealed record RemoteSessionEditLock(
    bool Mine,
    Guid UserId,
    string UserName,
    DateTimeOffset ExpiresUtc);
