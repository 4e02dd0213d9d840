namespace WelroVex.Studio.Domain.Comments;

/// <summary>Appends each reply decision to a log.</summary>
public interface IDecisionLogStore
{
    void Append(DecisionRecord record);
}
