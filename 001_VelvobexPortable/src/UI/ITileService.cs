/*
 * Declares creating a tile identified only by its title.
 */
namespace Velvobex.Portable.UI
{
    public interface ITileService
    {
        void CreateTile(string title);
    }
}
