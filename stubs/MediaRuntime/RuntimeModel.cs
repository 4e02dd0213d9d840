/*
 * Answers the studio's JSON requests from an in-memory model rather than from a rendered scene.
 * Reply parses each request, runs Handle under one lock and serializes either an id and result or
 * an id and an error message, so any exception, including an unparseable request (then with a null
 * id), becomes an error reply. canvas.initialize must come before most source calls, since Items
 * goes through Canvas, and it resets the scenes to a single "main" scene. Each video or audio
 * source keeps a clock of position plus start tick, which Advance brings forward only when a call
 * reads or changes play state: it loops, hands off to media queued with atEnd, or marks the media
 * ended.
 */
using System.Globalization;
using System.Text.Json;

namespace WelroVex.Broadcast;

/// <summary>The stand-in's model of the runtime: what the studio told it, and the clock of each media.</summary>
internal sealed class RuntimeModel(long defaultMediaMs)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly Dictionary<string, List<Source>> _scenes = new(StringComparer.Ordinal);
    private string? _scene;
    private (int Width, int Height, int Fps)? _canvas;
    private (string Server, string Key, int Kbps, int AudioKbps)? _stream;
    private long? _streamSinceMs;

    private sealed class Failure(string message) : Exception(message);

    private sealed class Source(string id, string kind)
    {
        public string Id { get; } = id;
        public string Kind { get; } = kind;
        public bool Visible = true, Muted;
        public double Volume = 1;
        public int NativeW, NativeH;
        public double X, Y, W, H, Rotation;
        public double? PivotX, PivotY;
        public string Layout = "";
        public Dictionary<string, JsonElement> Settings { get; } = new(StringComparer.Ordinal);
        // Media clock: time = PositionMs + (now - StartedMs) while playing.
        public string Path = "";
        public long DurationMs;
        public bool Loop, Playing, Ended, Missing;
        public long PositionMs, StartedMs;
        public (string Path, bool Loop)? AtEnd;
        public string? SeamPath;
        public int SeamMs;
        public string? Preloaded;
        public string Text = "";
        public string? AnimLoop;
        public bool AnimPaused;

        public bool HasMedia => Kind is "video" or "audio";
        public bool HasAudio => Kind is "video" or "audio" or "audio_input";
    }

    public byte[] Reply(byte[] request)
    {
        JsonElement? id = null;
        try
        {
            using var doc = JsonDocument.Parse(request);
            var root = doc.RootElement;
            id = root.GetProperty("id").Clone();
            var method = root.GetProperty("method").GetString() ?? "";
            var p = root.TryGetProperty("params", out var ps) && ps.ValueKind == JsonValueKind.Object ? ps.Clone() : default;
            object? result;
            lock (_gate) result = Handle(method, p);
            return JsonSerializer.SerializeToUtf8Bytes(new { id, result }, Json);
        }
        catch (Exception ex)
        {
            return JsonSerializer.SerializeToUtf8Bytes(new { id, error = new { message = ex.Message } }, Json);
        }
    }

    private static long Now => Environment.TickCount64;

    private object? Handle(string method, JsonElement p)
    {
        switch (method)
        {
            case "engine.getStatus":
                return _canvas is { } cv
                    ? new { state = "ready", streaming = _streamSinceMs is not null, recording = false, mode = "stand-in", width = cv.Width, height = cv.Height, fps = cv.Fps, encoder = "", activeFps = (double)cv.Fps }
                    : new { state = "idle", streaming = false, recording = false, mode = "stand-in", width = 0, height = 0, fps = 0, encoder = "", activeFps = 0d };
            case "canvas.initialize":
            {
                var (w, h, fps) = (Int(p, "width", 720), Int(p, "height", 1280), Int(p, "fps", 30));
                if (w <= 0 || h <= 0 || fps <= 0) throw new Failure($"invalid canvas {w}x{h}@{fps}");
                _canvas = (w, h, fps);
                _scenes.Clear();
                _scenes["main"] = [];
                _scene = "main";
                return null;
            }
            case "scene.create":
            {
                Canvas();
                var name = Str(p, "name", "main");
                if (!_scenes.ContainsKey(name)) _scenes[name] = [];
                _scene = name;
                return null;
            }
            case "source.addVideo":
            {
                var s = Upsert(Str(p, "id"), "video");
                LoadMedia(s, Str(p, "path"), Bool(p, "loop", true), play: true);
                s.Visible = Bool(p, "visible", true);
                Keep(s, p, "decodeProfile");
                return null;
            }
            case "source.addAudio":
            {
                var s = Upsert(Str(p, "id"), "audio");
                LoadMedia(s, Str(p, "path"), Bool(p, "loop", false), play: true);
                s.NativeW = s.NativeH = 0;
                return null;
            }
            case "source.addImage":
            {
                var s = Upsert(Str(p, "id"), "image");
                s.Path = Str(p, "path");
                s.Missing = !File.Exists(s.Path);
                (s.NativeW, s.NativeH) = s.Missing ? (0, 0) : MediaFiles.ImageSize(s.Path) ?? CanvasSize();
                s.Visible = Bool(p, "visible", true);
                return null;
            }
            case "source.addColor":
            {
                var s = Upsert(Str(p, "id"), "color");
                (s.NativeW, s.NativeH) = (Int(p, "width", 230), Int(p, "height", 410));
                Keep(s, p, "color");
                return null;
            }
            case "source.addText":
            {
                var s = Upsert(Str(p, "id"), "text");
                s.Text = Str(p, "text", "");
                Keep(s, p, "fontSize", "color", "fontFace", "align", "outline", "opacity", "outlineColor", "outlineSize", "strikeout");
                SizeText(s, Int(p, "fontSize", 42));
                return null;
            }
            case "source.addAudioInput":
            {
                var s = Upsert(Str(p, "id"), "audio_input");
                Keep(s, p, "deviceId", "desktop");
                return null;
            }
            case "source.addCamera":
                Canvas();
                // The stand-in has no capture devices (camera.list is empty).
                throw new Failure($"camera device '{Str(p, "deviceId", "")}' not found");
            case "camera.list":
                return Array.Empty<object>();
            case "source.replaceMedia":
            {
                var s = Media(Str(p, "id"));
                var (path, loop, autoPlay) = (Str(p, "path"), Bool(p, "loop", false), Bool(p, "autoPlay", true));
                Advance(s);
                if (Bool(p, "atEnd", false) && s.Playing)
                    s.AtEnd = (path, loop);
                else
                    LoadMedia(s, path, loop, autoPlay);
                return null;
            }
            case "source.preloadMedia":
            {
                var s = Media(Str(p, "id"));
                var (path, loop) = (Str(p, "path"), Bool(p, "loop", false));
                s.Preloaded = path;
                if (Bool(p, "atEnd", false))
                {
                    // Gapless hand-off: the preloaded media takes over when the current one ends.
                    Advance(s);
                    if (s.Playing) s.AtEnd = (path, loop);
                    else if (s.Ended) LoadMedia(s, path, loop, play: true);
                }
                return null;
            }
            case "source.setLoopSeam":
            {
                var s = Media(Str(p, "id"));
                var path = Str(p, "path", "");
                var ms = Int(p, "crossfadeMs", 0);
                // Out of range or another clip: a quiet no-op.
                if (path.Length == 0 || ms <= 0) (s.SeamPath, s.SeamMs) = (null, 0);
                else if (ms <= 5000 && string.Equals(path, s.Path, StringComparison.OrdinalIgnoreCase)) (s.SeamPath, s.SeamMs) = (path, ms);
                return null;
            }
            case "source.softSwap":
            {
                var s = Media(Str(p, "id"));
                if (p.TryGetProperty("videoFilters", out var f) && f.ValueKind == JsonValueKind.Object) s.Settings["filters"] = f.Clone();
                Keep(s, p, "playOrderShuffle", "loopCrossfadeMs");
                s.AtEnd = null;
                LoadMedia(s, s.Path, s.Loop, play: true);
                return null;
            }
            case "media.play":
            {
                var s = Media(Str(p, "id"));
                Advance(s);
                if (!s.Playing && !s.Missing)
                {
                    if (s.Ended) s.PositionMs = 0;
                    (s.Playing, s.Ended, s.StartedMs) = (true, false, Now);
                }
                return null;
            }
            case "media.getState":
            {
                var s = Media(Str(p, "id"));
                Advance(s);
                var time = s.Playing ? s.PositionMs + (Now - s.StartedMs) : s.PositionMs;
                var state = s.Missing ? "error" : s.Playing ? "playing" : s.Ended ? "ended" : s.PositionMs > 0 ? "paused" : "stopped";
                return new { id = s.Id, playing = s.Playing, ended = s.Ended, durationMs = s.DurationMs, timeMs = time, state, path = s.Path };
            }
            case "source.setChromaKey":
            {
                var s = Find(Str(p, "sourceId"));
                s.Settings["chroma:" + Str(p, "target", "all")] = p.Clone();
                return null;
            }
            case "source.setVideoFilters":
            {
                var s = Find(Str(p, "sourceId"));
                s.Settings["filters"] = p.GetProperty("filters").Clone();
                return null;
            }
            case "source.layout":
                Layout(Find(Str(p, "id")), Str(p, "mode", "avatar"));
                return null;
            case "source.setTransform":
            {
                var s = Find(Str(p, "id"));
                var (w, h) = (Num(p, "w", 0), Num(p, "h", 0));
                if (w <= 0 || h <= 0)
                {
                    if (s.NativeW <= 0 || s.NativeH <= 0) throw new Failure($"source '{s.Id}' has no size yet");
                    (w, h) = (s.NativeW, s.NativeH);
                }
                (s.X, s.Y, s.W, s.H, s.Rotation) = (Num(p, "x", 0), Num(p, "y", 0), w, h, Num(p, "rotation", 0));
                (s.PivotX, s.PivotY) = (NumOrNull(p, "pivotX"), NumOrNull(p, "pivotY"));
                s.Layout = "";
                return null;
            }
            case "source.setOrder":
            {
                var action = Str(p, "action", "top");
                if (action is not ("top" or "bottom" or "up" or "down")) throw new Failure($"unknown order action '{action}'");
                var items = Items();
                var i = items.FindIndex(x => x.Id == Str(p, "id"));
                // Ids not in the scene are skipped.
                if (i < 0) return null;
                var s = items[i];
                items.RemoveAt(i);
                items.Insert(action switch
                {
                    "top" => items.Count,
                    "bottom" => 0,
                    "up" => Math.Min(items.Count, i + 1),
                    _ => Math.Max(0, i - 1),
                }, s);
                return null;
            }
            case "source.remove":
            {
                var s = Find(Str(p, "id"));
                Items().Remove(s);
                return null;
            }
            case "source.setMuted":
                Audio(Str(p, "id")).Muted = Bool(p, "muted", true);
                return null;
            case "source.setVolume":
                Audio(Str(p, "id")).Volume = Math.Clamp(Num(p, "volume", 1), 0, 1);
                return null;
            case "source.getVolume":
            {
                var s = Audio(Str(p, "id"));
                return new { id = s.Id, volume = s.Volume, muted = s.Muted };
            }
            case "source.setVisible":
                Find(Str(p, "id")).Visible = Bool(p, "visible", true);
                return null;
            case "source.getSize":
            {
                var s = _scene is null ? null : Items().Find(x => x.Id == Str(p, "id"));
                return new { width = s?.NativeW ?? 0, height = s?.NativeH ?? 0 };
            }
            case "preview.getFrame":
            {
                if (_canvas is not { } c) return new { available = false, mode = "image" };
                var max = Int(p, "maxWidth", 480);
                var w = max > 0 ? Math.Min(max, c.Width) : c.Width;
                var h = Math.Max(1, (int)Math.Round(c.Height * (double)w / c.Width));
                return new { available = true, mode = "image", imageDataUrl = "data:image/png;base64," + Convert.ToBase64String(MediaFiles.BlankPng(w, h)), width = w, height = h };
            }
            case "preview.getSharedHandle":
                // No GPU texture to share here.
                return new { available = false, mode = "shared" };
            case "stream.configure":
            {
                var server = Str(p, "serverUrl", "");
                if (string.IsNullOrWhiteSpace(server)) throw new Failure("stream server url is empty");
                _stream = (server, Str(p, "streamKey", ""), Int(p, "bitrateKbps", 2500), Int(p, "audioBitrateKbps", 160));
                return null;
            }
            case "stream.start":
                Canvas();
                if (_stream is null) throw new Failure("stream not configured");
                _streamSinceMs ??= Now;
                return null;
            case "stream.stop":
                _streamSinceMs = null;
                return null;
            case "stream.getHealth":
            {
                var live = _streamSinceMs is not null && _canvas is not null;
                var fps = live ? _canvas!.Value.Fps : 0;
                var frames = live ? (ulong)((Now - _streamSinceMs!.Value) * fps / 1000) : 0UL;
                return new { streaming = live, bitrateKbps = live ? _stream!.Value.Kbps : 0, fps = (double)fps, totalFrames = frames, droppedFrames = 0UL, encoder = "", state = live ? "live" : "stopped", failCode = 0, error = "" };
            }
            case "source.animate":
            {
                var s = Find(Str(p, "id"));
                if (Bool(p, "clear", false)) (s.AnimLoop, s.AnimPaused) = (null, false);
                else { s.AnimLoop = Str(p, "loop", ""); Keep(s, p, "enter", "speed", "groupLead"); }
                return null;
            }
            case "source.triggerAnimation":
                Keep(Find(Str(p, "id")), p, "kind");
                return null;
            case "source.pauseAnimation":
                Find(Str(p, "id")).AnimPaused = Bool(p, "paused", true);
                return null;
            case "text.setMotion":
                TextSource(Str(p, "id")).Settings["motion"] = p.Clone();
                return null;
            case "animation.getStats":
            {
                var all = _scenes.Values.SelectMany(x => x).Where(x => x.AnimLoop is not null).ToList();
                return new { tracks = all.Count, looping = all.Count(x => x.AnimLoop!.Length > 0 && !x.AnimPaused), guardActive = false, guardRemainingMs = 0, lagged = 0u, tickUs = 0d };
            }
            case "text.countUp":
            {
                var s = TextSource(Str(p, "id"));
                // The count-up ends on the target value; that is what the text shows afterwards.
                var value = FormatNumber(Long(p, "to"), Str(p, "format", "vnd"));
                s.Text = (p.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "%var%").Replace("%var%", value);
                return null;
            }
            default:
                throw new Failure($"unknown_method '{method}'");
        }
    }

    private (int, int) CanvasSize() => _canvas is { } c ? (c.Width, c.Height) : (0, 0);

    private (int Width, int Height, int Fps) Canvas() =>
        _canvas ?? throw new Failure("canvas not initialized");

    private List<Source> Items()
    {
        Canvas();
        return _scenes[_scene!];
    }

    private Source Find(string id) =>
        Items().Find(x => x.Id == id) ?? throw new Failure($"source '{id}' not found");

    private Source Media(string id)
    {
        var s = Find(id);
        return s.HasMedia ? s : throw new Failure($"source '{id}' is not a media source");
    }

    private Source Audio(string id)
    {
        var s = Find(id);
        return s.HasAudio ? s : throw new Failure($"source '{id}' has no audio");
    }

    private Source TextSource(string id)
    {
        var s = Find(id);
        return s.Kind == "text" ? s : throw new Failure($"source '{id}' is not a text source");
    }

    /// <summary>Adding an id that exists replaces that source in its place in the order.</summary>
    private Source Upsert(string id, string kind)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new Failure("source id is empty");
        var items = Items();
        var s = new Source(id, kind);
        var i = items.FindIndex(x => x.Id == id);
        if (i >= 0) items[i] = s;
        else items.Add(s);
        return s;
    }

    private void LoadMedia(Source s, string path, bool loop, bool play)
    {
        s.Path = path;
        s.Missing = !File.Exists(path);
        s.DurationMs = s.Missing ? 0 : MediaFiles.Mp4DurationMs(path) ?? MediaFiles.WavDurationMs(path) ?? defaultMediaMs;
        (s.NativeW, s.NativeH) = s.Missing ? (0, 0) : CanvasSize();
        s.Loop = loop;
        s.Playing = play && !s.Missing;
        s.Ended = false;
        s.PositionMs = 0;
        s.StartedMs = Now;
        s.AtEnd = null;
        if (!string.Equals(s.SeamPath, path, StringComparison.OrdinalIgnoreCase)) (s.SeamPath, s.SeamMs) = (null, 0);
    }

    /// <summary>Brings a media clock up to now: loops, hands off to a queued media, or ends.</summary>
    private void Advance(Source s)
    {
        while (s.Playing && s.DurationMs > 0)
        {
            var time = s.PositionMs + (Now - s.StartedMs);
            if (time < s.DurationMs) return;
            var endedAt = s.StartedMs + (s.DurationMs - s.PositionMs);
            if (s.AtEnd is { } next)
            {
                LoadMedia(s, next.Path, next.Loop, play: true);
                s.StartedMs = endedAt;
            }
            else if (s.Loop || s.SeamPath is not null)
            {
                (s.PositionMs, s.StartedMs) = (0, endedAt);
            }
            else
            {
                (s.Playing, s.Ended, s.PositionMs) = (false, true, s.DurationMs);
            }
        }
    }

    private void Layout(Source s, string mode)
    {
        var (cw, ch, _) = Canvas();
        if (s.NativeW <= 0 || s.NativeH <= 0) throw new Failure($"source '{s.Id}' has no size yet");
        double nw = s.NativeW, nh = s.NativeH;
        double w, h, x, y;
        switch (mode)
        {
            case "fill":
                (x, y, w, h) = (0, 0, cw, ch);
                break;
            case "cover":
            case "contain":
            case "avatar":
                var scale = mode == "cover" ? Math.Max(cw / nw, ch / nh) : Math.Min(cw / nw, ch / nh);
                (w, h) = (nw * scale, nh * scale);
                x = (cw - w) / 2;
                // The avatar stands on the bottom edge; the others are centred.
                y = mode == "avatar" ? ch - h : (ch - h) / 2;
                break;
            default:
                throw new Failure($"unknown layout mode '{mode}'");
        }
        (s.X, s.Y, s.W, s.H, s.Rotation, s.PivotX, s.PivotY, s.Layout) = (x, y, w, h, 0, null, null, mode);
    }

    private static void SizeText(Source s, int fontSize)
    {
        var lines = s.Text.Split('\n');
        s.NativeW = (int)Math.Ceiling(lines.Max(l => l.Length) * fontSize * 0.55);
        s.NativeH = (int)Math.Ceiling(lines.Length * fontSize * 1.25);
    }

    private static string FormatNumber(long value, string format)
    {
        var vi = CultureInfo.GetCultureInfo("vi-VN");
        return format switch
        {
            "k" => (value / 1000).ToString(vi) + "K",
            "plain" => value.ToString("#,0", vi),
            "label" => value.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString("#,0", vi) + "đ",
        };
    }

    private static void Keep(Source s, JsonElement p, params string[] names)
    {
        foreach (var n in names)
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty(n, out var v)) s.Settings[n] = v.Clone();
    }

    private static bool Has(JsonElement p, string name, out JsonElement v)
    {
        v = default;
        return p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out v) && v.ValueKind != JsonValueKind.Null;
    }

    private static string Str(JsonElement p, string name, string? fallback = null) =>
        Has(p, name, out var v) ? v.GetString() ?? "" : fallback ?? throw new Failure($"missing '{name}'");

    private static bool Bool(JsonElement p, string name, bool fallback) => Has(p, name, out var v) ? v.GetBoolean() : fallback;

    private static int Int(JsonElement p, string name, int fallback) => Has(p, name, out var v) ? v.GetInt32() : fallback;

    private static long Long(JsonElement p, string name) => Has(p, name, out var v) ? v.GetInt64() : throw new Failure($"missing '{name}'");

    private static double Num(JsonElement p, string name, double fallback) => Has(p, name, out var v) ? v.GetDouble() : fallback;

    private static double? NumOrNull(JsonElement p, string name) => Has(p, name, out var v) ? v.GetDouble() : null;
}
