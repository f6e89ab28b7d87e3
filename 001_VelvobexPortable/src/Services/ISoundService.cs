/*
 * Declares sound playback by name, with an overload that can also vibrate.
 */
namespace Velvobex.Portable.Services
{
    public interface ISoundService
    {
        void PlaySound(string name);

        void PlaySound(string name, bool vibrate);
    }
}
