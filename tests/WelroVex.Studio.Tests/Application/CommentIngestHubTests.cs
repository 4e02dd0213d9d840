/*
 * Tests CommentIngestHub. It takes comments from InjectManual, Inject or registered
 * ICommentIngestSource instances, plans a reply with CommentReplyOrchestrator from knowledge read
 * through ISessionKnowledgeStore, appends a DecisionRecord to IDecisionLogStore, and raises
 * RawReceived and Planned. The in-memory fakes count knowledge loads and source starts, so the
 * tests can check caching and start behaviour. Between them the tests cover the trimming of manual
 * comments, sources feeding the hub only between StartAsync and StopAsync, the knowledge cache and
 * its invalidation, duplicate blocking, handler exceptions that still leave the decision logged,
 * and null arguments.
 */
using WelroVex.Studio.Application.Comments;
using WelroVex.Studio.Domain.Comments;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

public sealed class CommentIngestHubTests
{
    /// <summary>
    /// Product knowledge whose name, price and promotion make up the price reply that the first
    /// test expects word for word.
    /// </summary>
    private static readonly SessionKnowledge Shirt = new(
        "p1", "Áo thun", "199k", "Giao 2-3 ngày.", "Đổi trong 7 ngày.", "S, M, L", "Fashion", Promotion: "giảm 10%");

    /// <summary>
    /// Counts Load calls, so a test can tell a cached plan from a reload. Save replaces the value
    /// captured by the primary constructor.
    /// </summary>
    private sealed class KnowledgeStore(SessionKnowledge knowledge) : ISessionKnowledgeStore
    {
        public int Loads { get; private set; }
        public SessionKnowledge Load() { Loads++; return knowledge; }
        public void Save(SessionKnowledge value) => knowledge = value;
    }

    /// <summary>
    /// Keeps every appended record in arrival order, so tests can count decisions and read them
    /// back.
    /// </summary>
    private sealed class DecisionLog : IDecisionLogStore
    {
        public List<DecisionRecord> Records { get; } = [];
        public void Append(DecisionRecord record) => Records.Add(record);
    }

    /// <summary>
    /// Say raises CommentReceived synchronously, so the hub has handled a comment before Say
    /// returns and the test can assert right after it. Starts counts how often the hub started this
    /// source.
    /// </summary>
    private sealed class Source : ICommentIngestSource
    {
        public int Starts { get; private set; }
        public string Name => "test";
        public event Action<LiveComment>? CommentReceived;
        /// <summary>
        /// Every comment from this source carries the same user name and the source Name "test" as
        /// its origin.
        /// </summary>
        public void Say(string id, string message) => CommentReceived?.Invoke(new LiveComment(id, "Binh", message, Name));
        public Task StartAsync(CancellationToken cancellationToken = default) { Starts++; return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Builds a fresh hub for each test and returns its fakes so the test can inspect loads and
    /// logged decisions.
    /// </summary>
    private static (CommentIngestHub Hub, KnowledgeStore Store, DecisionLog Log) NewHub()
    {
        var store = new KnowledgeStore(Shirt);
        var log = new DecisionLog();
        return (new CommentIngestHub(new CommentReplyOrchestrator(), store, log), store, log);
    }

    [Fact]
    public void A_manual_comment_is_planned_and_its_decision_logged()
    {
        var (hub, _, log) = NewHub();
        CommentReplyPlan? planned = null;
        LiveComment? raw = null;
        hub.Planned += p => planned = p;
        hub.RawReceived += c => raw = c;

        // Both the user and the message are padded with spaces. The assertions show the hub trims
        // both before it raises RawReceived and logs the decision.
        var plan = hub.InjectManual("  Lan ", " giá bao nhiêu vậy shop ");

        Assert.Same(plan, planned);
        Assert.Equal("giá bao nhiêu vậy shop", raw!.Message);
        // With no Configure call, a manual comment is planned in "manual" mode with reason
        // "suggest-only" and ShouldSpeak false: the hub drafts a suggestion but does not speak it.
        Assert.Equal(("price", "manual", "suggest-only", false), (plan.Draft.Intent, plan.Mode, plan.Reason, plan.ShouldSpeak));
        Assert.Equal("Áo thun đang 199k, giảm 10% nha chị.", plan.Draft.Suggestion);
        var record = Assert.Single(log.Records);
        // Manual comments have no id of their own, so the hub generates one that starts with
        // "manual-".
        Assert.StartsWith("manual-", record.CommentId);
        Assert.Equal(("Lan", "giá bao nhiêu vậy shop", "price", plan.Draft.Suggestion, "suggest-only", "manual"),
            (record.User, record.RawText, record.Intent, record.ReplyText, record.PolicyResult, record.Mode));
    }

    [Fact]
    public async Task Registered_sources_feed_the_hub_only_while_it_runs()
    {
        var (hub, _, log) = NewHub();
        var source = new Source();
        hub.Register(source);
        hub.Register(source); // a second registration is ignored
        // These settings switch the hub to auto mode, which is why the planned comment later gets
        // reason "allowed" and ShouldSpeak true.
        hub.Configure(new HostAssistantSettings("auto", true));

        // Said before StartAsync, so the hub must drop it.
        source.Say("c0", "ship mấy ngày");
        Assert.Empty(log.Records); // not started yet

        await hub.StartAsync();
        CommentReplyPlan? planned = null;
        hub.Planned += p => planned = p;
        source.Say("c1", "ship mấy ngày");
        await hub.StopAsync();
        // Said after StopAsync, so it is dropped as well, leaving c1 as the only logged decision.
        source.Say("c2", "ship mấy ngày");

        // The source was registered twice but started once.
        Assert.Equal(1, source.Starts);
        var record = Assert.Single(log.Records);
        Assert.Equal(("c1", "shipping", "auto"), (record.CommentId, record.Intent, record.Mode));
        Assert.Equal(("allowed", true), (planned!.Reason, planned.ShouldSpeak));
    }

    [Fact]
    public void Knowledge_is_loaded_once_until_invalidated_and_handler_faults_do_not_lose_the_decision()
    {
        var (hub, store, log) = NewHub();
        // Both handlers throw on every call. The hub must still log each decision and return the
        // plan to its caller.
        hub.RawReceived += _ => throw new InvalidOperationException("popup");
        hub.Planned += _ => throw new InvalidOperationException("avatar bus");

        hub.InjectManual("An", "còn size M không");
        hub.InjectManual("An", "màu gì");
        // Two plans but one load: the hub caches the knowledge after the first plan.
        Assert.Equal(1, store.Loads);

        hub.InvalidateKnowledgeCache();
        // After InvalidateKnowledgeCache the next plan reloads, which makes Loads 2.
        var plan = hub.Inject(new LiveComment("same", "An", "hello shop"));
        // The same comment id again is blocked as a duplicate. It is still logged, so the log
        // holds four records: two manual comments, the greeting and the blocked repeat.
        var repeat = hub.Inject(new LiveComment("same", "An", "hello shop"));

        Assert.Equal(2, store.Loads);
        Assert.Equal(4, log.Records.Count);
        Assert.Equal("greeting", plan.Draft.Intent);
        Assert.Equal(("duplicate", "blocked"), (repeat.Reason, repeat.Mode));
    }

    [Fact]
    public void Null_comments_and_sources_are_refused()
    {
        var (hub, _, log) = NewHub();
        // Both null arguments throw before anything reaches the log.
        Assert.Throws<ArgumentNullException>(() => hub.Inject(null!));
        Assert.Throws<ArgumentNullException>(() => hub.Register(null!));
        Assert.Empty(log.Records);
    }
}
