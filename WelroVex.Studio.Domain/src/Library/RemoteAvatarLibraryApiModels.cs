using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Một clip của Avatar AI từ máy chủ (luồng 2). Trình chiếu chỉ dùng song song; đồng bộ trả <see cref="AssetId"/> để chọn chung dòng dưới.</summary>
public sealed record RemoteAiAvatarClipDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("sortOrder")] int SortOrder,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("avatarAssetId")] string AssetId,
    [property: JsonPropertyName("contentPath")] string ContentPath,
    [property: JsonPropertyName("durationMs")] long? DurationMs,
    [property: JsonPropertyName("transcript")] string Transcript = "");

/// <summary>Hồ sơ gợi ý trùng luồng 4 — ghim hành động theo Avatar (luồng 2) × kịch bản/sản phẩm (luồng 3).</summary>
public sealed record RemoteAvatarClipBinding(
    [property: JsonPropertyName("clipId")] string ClipId,
    [property: JsonPropertyName("avatarId")] string AvatarId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("productId")] Guid? ProductId,
    [property: JsonPropertyName("productName")] string? ProductName,
    [property: JsonPropertyName("topics")] IReadOnlyList<string> Topics,
    [property: JsonPropertyName("note")] string? Note);

/// <summary>Thân PUT <c>/api/ai-avatar/clips/{id}/binding</c> — không lặp <c>clipId</c> trong thân (lấy từ đường dẫn).</summary>
public sealed record RemoteUpsertAvatarClipBinding(
    [property: JsonPropertyName("avatarId")] string AvatarId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("productId")] Guid? ProductId,
    [property: JsonPropertyName("topics")] IReadOnlyList<string> Topics,
    [property: JsonPropertyName("note")] string? Note);

/// <summary>Phản hồi POST <c>.../avatar-clips/{clipId}/transcript</c> — <see cref="Transcript"/> rỗng nếu tỉ lệ nói dưới ngưỡng (luồng 2).</summary>
public sealed record RemoteAvatarClipTranscript(
    [property: JsonPropertyName("clipId")] string ClipId,
    [property: JsonPropertyName("transcript")] string Transcript,
    [property: JsonPropertyName("durationMs")] long DurationMs,
    [property: JsonPropertyName("creditsCharged")] int CreditsCharged,
    [property: JsonPropertyName("creditBalance")] int CreditBalance);
