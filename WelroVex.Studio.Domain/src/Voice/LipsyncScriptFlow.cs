/*
 * Positions and orders voice lines by product id, keeping no state between calls. JumpIndex finds
 * where a product's lines start, ContinuesSection checks one position against the last script
 * line's product, and Order shuffles whole same-product runs.
 */
namespace WelroVex.Studio.Domain.Voice;

public static class LipsyncScriptFlow
{
    public static int? JumpIndex(IReadOnlyList<VoiceLine> lines, VoiceLine? lastScript, Guid productId)
    {
        // A null lastScript gives a null id, which never equals productId, so the scan still runs.
        if (lastScript?.ProductId == productId)
        {
            return null;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].ProductId == productId)
            {
                return i;
            }
        }

        return null;
    }

    public static bool ContinuesSection(IReadOnlyList<VoiceLine> lines, int baseIndex, VoiceLine? lastScript)
    {
        if (lastScript is null || baseIndex >= lines.Count)
        {
            return false;
        }

        var line = lines[baseIndex];
        return line.ProductId == lastScript.ProductId;
    }

    public static List<VoiceLine> Order(IReadOnlyList<VoiceLine> lines, bool shuffle, Random? random = null)
    {
        if (!shuffle || lines.Count < 2)
        {
            return lines.ToList();
        }
        var runs = new List<List<VoiceLine>>();
        foreach (var line in lines)
        {
            // Runs are maximal stretches of equal ProductId, nulls included; for A,A,B,A this
            // gives [A,A],[B],[A], so separated A lines stay apart.
            if (runs.Count == 0 || runs[^1][0].ProductId != line.ProductId)
            {
                runs.Add([]);
            }
            runs[^1].Add(line);
        }

        // Only a leading null-product run is pinned first and left out of the shuffle.
        var pinned = runs[0][0].ProductId is null ? runs[0] : null;
        var shuffled = pinned is null ? runs : runs.Skip(1).ToList();
        var rng = random ?? Random.Shared;

        // Fisher–Yates over whole runs, so lines inside a run keep their order.
        for (var i = shuffled.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }

        var ordered = new List<VoiceLine>(lines.Count);
        if (pinned is not null)
        {
            ordered.AddRange(pinned);
        }
        foreach (var run in shuffled)
        {
            ordered.AddRange(run);
        }
        return ordered;
    }
}
