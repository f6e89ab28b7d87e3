// Stand-in for the Android SoundService: sounds are recorded instead of played.
using System.Collections.Concurrent;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class SoundService : SoundServiceBase
    {
        public static readonly ConcurrentQueue<string> Played = new ConcurrentQueue<string>();

        public override void PlaySound(string name)
        {
            PlaySound(name, false);
        }

        public override void PlaySound(string name, bool vibrate)
        {
            Played.Enqueue(name);
        }
    }
}
