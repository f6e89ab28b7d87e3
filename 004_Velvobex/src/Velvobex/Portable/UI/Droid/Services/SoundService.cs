/*
 * Plays notification sounds by name, with optional vibration. On first use, Initialise pages
 * through the device's notification ringtones and keeps up to ten of them as a static map keyed
 * "Sound00" to "Sound09". PlaySound looks a name up there and plays it through a MediaPlayer, and
 * GetSoundUrl returns the mapped URL.
 */
using Android.App;
using Android.Content;
using Android.Database;
using Android.Media;
using Android.Net;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.UI.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Xamarin.Forms;
using Uri = Android.Net.Uri;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class SoundService : SoundServiceBase
    {
        /// <summary>
        /// Shared by all instances and filled once; null until Initialise runs.
        /// </summary>
        private static IDictionary<string, string> _sounds;
        private readonly ILoggingService _logger;

        public SoundService(ILoggingService loggingService)
        {
            _logger = loggingService;
        }

        public override void PlaySound(string name)
        {
            PlaySound(name, false);
        }

        public override void PlaySound(string name, bool vibrate)
        {
            try
            {
                Initialise();

                var url = "";
                Uri uri = default;

                _sounds.TryGetValue(name, out url);
                // An unknown name leaves url null, and that case and "Sound07" both use the system
                // default notification sound.
                if (string.IsNullOrEmpty(url) || name == "Sound07")
                {
                    uri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                }

                var player = new MediaPlayer();

                // uri is null unless the default was chosen, so the mapped URL is parsed only when
                // it is present.
                player.SetDataSource(Forms.Context,
                    uri == default ? Uri.Parse(url) : uri);
                player.SetAudioStreamType(Stream.Notification);

                // Playback, and the optional 100 ms vibration, start only once asynchronous
                // preparation finishes.
                player.Prepared += (s, e) =>
                {
                    if (vibrate)
                    {
                        var vibrator = (Vibrator) Forms.Context.GetSystemService(Context.VibratorService);
                        if (vibrator.HasVibrator)
                        {
                            vibrator.Vibrate(100);
                        }
                    }

                    player.Start();
                };

                // Releases the player's native resources once playback finishes.
                player.Completion += (s, e) =>
                {
                    player.Stop();
                    player.Release();
                };

                player.PrepareAsync();
            }
            catch (System.Exception e)
            {
                // Any failure, including one in Initialise, is logged with the sound name and not
                // rethrown.
                _logger.Error(GetType().Name, e, "Error occured while playing file '{0}'", name);
            }
        }

        protected static void Initialise()
        {
            if (_sounds != null)
            {
                return;
            }

            var sounds = new List<string>();
            var manager = new RingtoneManager(Android.App.Application.Context);

            manager.SetType(RingtoneType.Notification);
            ICursor cursor = manager.Cursor;

            // Rows 1–7 are skipped, because skipCountdown reaches 0 on row 8. Rows 8–17 are then kept
            // as Sound00–Sound09. Ten is the cap.
            var skipCountdown = 8;
            while (cursor.MoveToNext() && sounds.Count < 10)
            {
                if (--skipCountdown <= 0)
                {
                    // Each kept entry is the row's URI with its id appended after a slash.
                    var notificationId = cursor.GetString(RingtoneManager.IdColumnIndex);
                    var uri = cursor.GetString(RingtoneManager.UriColumnIndex);
                    sounds.Add(uri + "/" + notificationId);
                }
            }

            // Keys come from each string's position in the list, so the third kept entry becomes
            // "Sound02".
            _sounds = sounds.ToDictionary(s => $"Sound{sounds.IndexOf(s):00}", s => s);
        }

        public static string GetSoundUrl(string name)
        {
            Initialise();

            // An unknown name falls back to the first mapped value; with no sounds mapped, First
            // throws.
            if (_sounds.TryGetValue(name, out var url))
            {
                return url;
            }

            //if we havent found the sound default to the first sound in the dictionary
            return _sounds.Values.First();
        }
    }
}
