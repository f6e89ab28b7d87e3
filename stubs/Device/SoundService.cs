// Stand-in for the Android SoundService: this machine plays no sounds.
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class SoundService : SoundServiceBase
    {
        public override void PlaySound(string name)
        {
            PlaySound(name, false);
        }

        public override void PlaySound(string name, bool vibrate)
        {
        }
    }
}
