using Velvobex.Portable.Services;

namespace Velvobex.Portable.UI.Services
{
    /// <summary>
    /// Base for platform sound playback.
    /// </summary>
    public abstract class SoundServiceBase : ISoundService
    {
        /// <summary>
        /// Plays the sound.
        /// </summary>
        /// <param name="name">The name.</param>
        public abstract void PlaySound(string name);

        /// <summary>
        /// Plays the sound.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="vibrate">if set to <c>true</c> [vibrate].</param>
        public abstract void PlaySound(string name, bool vibrate);
    }
}
