/*
 * Loads and saves the whole script as one ScriptDocument value.
 */
namespace WelroVex.Studio.Domain.Script;

public interface IScriptStore
{
    ScriptDocument Load();
    void Save(ScriptDocument doc);
}
