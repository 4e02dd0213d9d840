/*
 * Appends each decision record as one JSON line to a local file, by default host-decisions.jsonl
 * in the WelroVex folder under local app data. The write runs on the thread pool without being
 * awaited, so Append returns at once and any write error is swallowed.
 */
using System.Text.Json;
using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Infrastructure.Comments;

public sealed class FileDecisionLogStore : IDecisionLogStore
{
    private readonly string _path;

    public FileDecisionLogStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex",
            "host-decisions.jsonl");
    }

    public void Append(DecisionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var path = _path;
        var line = JsonSerializer.Serialize(record) + Environment.NewLine;
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line);
            }
            catch
            {
                // best-effort
            }
        });
    }
}
