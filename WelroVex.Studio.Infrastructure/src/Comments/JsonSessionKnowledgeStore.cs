/*
 * Loads and saves one SessionKnowledge object as indented camelCase JSON, by default
 * session-knowledge.json under local app data. Load never throws: a missing, unreadable or
 * unparseable file gives a built-in sample instead. Save lets I/O errors reach the caller.
 */
using System.Text.Json;
using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Infrastructure.Comments;

public sealed class JsonSessionKnowledgeStore : ISessionKnowledgeStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;

    public JsonSessionKnowledgeStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex",
            "session-knowledge.json");
    }

    public SessionKnowledge Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return DefaultSample();
            }

            var json = File.ReadAllText(_path);
            // A JSON literal null deserializes to null, which also falls back to the sample.
            return JsonSerializer.Deserialize<SessionKnowledge>(json, JsonOpts) ?? DefaultSample();
        }
        catch
        {
            return DefaultSample();
        }
    }

    public void Save(SessionKnowledge knowledge)
    {
        ArgumentNullException.ThrowIfNull(knowledge);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writes with the same options Load reads with, so camelCase names round-trip; the whole
        // file is replaced.
        File.WriteAllText(_path, JsonSerializer.Serialize(knowledge, JsonOpts));
    }

    /// <summary>
    /// Built fresh on each call; Load returns it without writing it to disk.
    /// </summary>
    private static SessionKnowledge DefaultSample() => new(
        ProductId: "sku-demo",
        ProductName: "Serum demo WelroVex",
        Price: "199.000đ",
        Shipping: "Giao 2–4 ngày nội thành",
        ReturnPolicy: "Đổi trả 7 ngày nếu còn seal",
        Variants: "30ml / 50ml",
        Category: "Beauty",
        Promotion: "Freeship đơn từ 149k",
        ForbiddenTopics: ["chữa bệnh"],
        SellingPoints: ["Dưỡng ẩm nhẹ", "Phù hợp da thường"]);
}
