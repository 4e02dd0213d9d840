/*
 * Loads and saves the scene layout as one whole document.
 */
namespace WelroVex.Studio.Domain.Library;

public interface ISceneLayoutStore
{
    SceneLayoutDocument Load();
    void Save(SceneLayoutDocument doc);
}
