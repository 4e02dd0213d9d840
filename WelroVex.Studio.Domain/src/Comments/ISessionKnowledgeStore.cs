namespace WelroVex.Studio.Domain.Comments;

/// <summary>Keeps the product knowledge that comment replies are grounded on.</summary>
public interface ISessionKnowledgeStore
{
    SessionKnowledge Load();

    void Save(SessionKnowledge knowledge);
}
