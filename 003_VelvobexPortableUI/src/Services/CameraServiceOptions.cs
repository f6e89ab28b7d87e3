/*
 * Parses the PictureUI setting into two option sets, one for taking photos and one for picking
 * from the library, plus a Debug flag. The string is a list of tokens separated by '|'. Each token
 * is a value that may carry a 'Camera-' or 'Library-' prefix, and an unprefixed value applies to
 * both sets. Tokens are applied left to right, so a later token can undo an earlier one, as in
 * "XE|Camera-Legacy".
 */
using System;

namespace Velvobex.Portable.UI.Services
{
    public class CameraServiceOptions
    {
        public CameraActionOptions CameraOptions { get; }
        public CameraActionOptions LibraryOptions { get; }
        public bool Debug { get; }

        /// <summary>
        /// The defaults below stay in force when the string is null or empty: recompression on,
        /// with Essentials, rotation correction and sync stop all off.
        /// </summary>
        public CameraServiceOptions(string optionsString)
        {
            CameraOptions = new CameraActionOptions
            {
                AllowRecompress = true,
                UseXamarinEssentials = false,
                TryFixRotation = false
            };

            LibraryOptions = new CameraActionOptions
            {
                AllowRecompress = true,
                UseXamarinEssentials = false,
                TryFixRotation = false
            };

            if (string.IsNullOrEmpty(optionsString))
                return;

            var tokens = optionsString.Split(new[] {'|'}, StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in tokens)
            {
                var subTokens = token.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                if (subTokens.Length == 0)
                    continue;

                bool? cameraOrLibrary = null;

                if (subTokens.Length > 1)
                {
                    // Only the part just before the value is checked, case-insensitively. Anything
                    // else, as in "Other-XE", leaves the token applying to both sets.
                    if (subTokens[subTokens.Length - 2].Equals("Camera", StringComparison.OrdinalIgnoreCase))
                        cameraOrLibrary = true;

                    if (subTokens[subTokens.Length - 2].Equals("Library", StringComparison.OrdinalIgnoreCase))
                        cameraOrLibrary = false;
                }

                var value = subTokens[subTokens.Length - 1];

                // Debug is matched case-insensitively and ignores any Camera or Library prefix.
                if ("Debug".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                    Debug = true;
                else
                {
                    if (cameraOrLibrary == true || cameraOrLibrary == null)
                        SetOption(value, CameraOptions);

                    if (cameraOrLibrary == false || cameraOrLibrary == null)
                        SetOption(value, LibraryOptions);
                }
            }
        }

        /// <summary>
        /// Values are matched case-sensitively, so "xe" is ignored, and unknown values are ignored
        /// too. For "Camera-XE|NoRecompress", the camera set uses Essentials and both sets turn
        /// recompression off.
        /// </summary>
        private static void SetOption(string value, CameraActionOptions o)
        {
            switch (value)
            {
                case "XE":
                    o.UseXamarinEssentials = true;
                    break;
                case "Rotate":
                    o.TryFixRotation = true;
                    break;
                case "NoRotate":
                    o.TryFixRotation = false;
                    break;
                case "NoRecompress":
                    o.AllowRecompress = false;
                    break;
                case "Legacy":
                    o.UseXamarinEssentials = false;
                    break;

                case "StopSync":
                    o.StopSync = true;
                    break;
            }
        }

        public class CameraActionOptions
        {
            public bool UseXamarinEssentials { get; set; }
            public bool AllowRecompress { get; set; }
            public bool TryFixRotation { get; set; }
            public bool StopSync { get; set; }
        }
    }
}
