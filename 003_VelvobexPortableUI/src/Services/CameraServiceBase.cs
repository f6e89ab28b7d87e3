/*
 * Gets a photo from the camera or the picture library, turns it into a full-size picture holder
 * and a thumbnail holder, and hands both to the caller's onSuccess callback, with onComplete
 * marking the end. The three public entry points feed GetPicture, which reads per-source settings
 * parsed lazily from the PictureUI configuration value, optionally pauses the sync engine, and
 * then takes either the Xamarin.Essentials MediaPicker path or the Plugin.Media path. Each path
 * shows the picker through DispatcherHelper and moves the image work onto Task.Run. Derived
 * classes supply thumbnail creation, compression, metadata and threading choices through the
 * abstract members, and each step is recorded as telemetry under the camera category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Helpers;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;

namespace Velvobex.Portable.UI.Services
{
    public abstract class CameraServiceBase : ICameraService
    {
        protected static readonly Logger Logger = Logger.GetLogger(typeof(CameraServiceBase));

        private CameraServiceOptions _options;

        /// <summary>
        /// The settings are parsed on first read and then cached, so a PictureUI value changed
        /// later isn't seen by this instance; they are logged as JSON once, when parsed.
        /// </summary>
        internal CameraServiceOptions Options
        {
            get
            {
                if (_options != null)
                    return _options;

                _options = new CameraServiceOptions(ConfigurationRepository.GetValue("PictureUI"));
                Logger.Info($"Camera settings: {JsonConvert.SerializeObject(_options)}");

                return _options;
            }
        }

        /// <summary>
        /// Resolved from the Bootstrapper on the first OutputDiagnostics call rather than at
        /// construction.
        /// </summary>
        private readonly Lazy<ITelemetryService> _telemetryService = new Lazy<ITelemetryService>(Bootstrapper.Resolve<ITelemetryService>);

        protected readonly IConfigurationRepository ConfigurationRepository;

        protected CameraServiceBase(IConfigurationRepository configurationRepository)
        {
            ConfigurationRepository = configurationRepository;
        }

        /// <summary>
        /// Takes a new photo with the camera settings. Like the other entry points it returns
        /// before the picture is ready, and results come only through onSuccess and onComplete.
        /// </summary>
        public void TakePicture(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution)
        {
            GetPicture(onSuccess, onComplete, desiredResolution, false, false);
        }

        public void PickFromLibrary(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution)
        {
            GetPicture(onSuccess, onComplete, desiredResolution, true, false);
        }

        /// <summary>
        /// Uses the library settings, and only the Plugin.Media path honours multiple: there up to
        /// five images may be picked and onSuccess runs once per image.
        /// </summary>
        public void PickFromLibraryMultiple(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution)
        {
            GetPicture(onSuccess, onComplete, desiredResolution, true, true);
        }

        /// <summary>
        /// Start picture taking.
        /// </summary>
        /// <param name="multiple"> Parameter only applies when pickin image from library.</param>
        private void GetPicture(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution, bool fromLibrary, bool multiple)
        {
            // Camera and library each have their own option set, so XE can be on for the library
            // and off for the camera.
            var options = fromLibrary ? Options.LibraryOptions : Options.CameraOptions;

            var settingsInfo = $"FromLib: {fromLibrary}, multiple: {multiple}, XE: {options.UseXamarinEssentials}, Recompress: {options.AllowRecompress}, Rotate: {options.TryFixRotation} ";
            OutputDiagnostics($"GetPicture start. {settingsInfo}");
            Logger.Info($"GetPicture start. {settingsInfo}");

            // The sync engine is stopped here, before the work starts, and restarted in the
            // finally below once the chosen path has finished or failed.
            if (options.StopSync)
                StopSyncEngine();

            async Task action()
            {
                // Collections are forced and finalizers awaited before and after the capture, so
                // memory from earlier images is reclaimed before a new one is loaded.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                try
                {
                    if (options.UseXamarinEssentials)
                    {
                        await GetPictureWithXamarinEssentials(onSuccess, onComplete, desiredResolution, fromLibrary).ConfigureAwait(KeepThread);
                    }
                    else
                    {
                        if (fromLibrary)
                            await PickFromLibraryWithCrossPlugin(onSuccess, onComplete, desiredResolution, multiple).ConfigureAwait(KeepThread);
                        else
                            await TakePictureWithCrossPlugin(onSuccess, onComplete, desiredResolution).ConfigureAwait(KeepThread);
                    }
                }
                catch (Exception exc)
                {
                    // Errors escaping the chosen path are logged with the source and the library
                    // used, as in "Error taking photo with CrossPlugin: ...", and onComplete is
                    // still called so the caller learns the attempt ended.
                    OutputDiagnostics("GetPicture error");
                    var actionName = $"Error {(fromLibrary ? "picking picture from library" : "taking photo")}";
                    var msg = $"{actionName} with {(options.UseXamarinEssentials ? "Xamarin.Essentials" : "CrossPlugin")}: " + exc.Message;

                    Logger.Error(exc, msg);

                    onComplete?.Invoke();

                }
                finally
                {
                    if (options.StopSync)
                        StartSyncEngine();
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                OutputDiagnostics("GetPicture end");
            }

            // With KeepThread the local function runs on the calling thread up to its first await
            // and is not awaited; otherwise it runs on the thread pool. Either way GetPicture
            // returns without waiting for the result.
            if (KeepThread)
                action();
            else
                Task.Run(action);
        }

        /// <summary>
        /// Failures resolving or stopping the engine are swallowed, so picture taking goes ahead
        /// anyway.
        /// </summary>
        private void StopSyncEngine()
        {
            try
            {
                Bootstrapper.Resolve<Synchronization.ISyncEngine>().Stop();
            }
            catch (Exception)
            {
                //ignore this
            }
        }

        /// <summary>
        /// Failures here are swallowed as well, so the picture result still reaches the caller.
        /// </summary>
        private void StartSyncEngine()
        {
            try
            {
                Bootstrapper.Resolve<Synchronization.ISyncEngine>().Start();
            }
            catch (Exception)
            {
                //ignore this
            }
        }

        private async Task TakePictureWithCrossPlugin(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution)
        {
            OutputDiagnostics("Plugin.Media.CrossMedia.Current.Initialize");
            // Also sets photoSize to Custom when desiredResolution yields a positive size; see
            // GetMaxWidthHeight.
            var maxWidthHeight = GetMaxWidthHeight(desiredResolution, out var photoSize);

            await CrossMedia.Current.Initialize().ConfigureAwait(KeepThread);

            // Compression 0.6 becomes a quality of 60. The rear camera is the default and the
            // photo is not saved to the album.
            var options = new StoreCameraMediaOptions
            {
                DefaultCamera = CameraDevice.Rear,
                SaveToAlbum = false,
                MaxWidthHeight = maxWidthHeight,
                PhotoSize = photoSize,
                CompressionQuality = Convert.ToInt32(100 * Compression),

                AllowCropping = false,
                SaveMetaData = SaveMetaData,
                ModalPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen
            };

            // With NoRecompress the plugin is asked for the full-size image at quality 100 and
            // without rotation, replacing the size and quality set above.
            if (!Options.CameraOptions.AllowRecompress)
            {
                options.RotateImage = false;
                options.PhotoSize = PhotoSize.Full;
                options.CompressionQuality = 100;
            }

            OutputDiagnostics("Plugin.Media.CrossMedia.Current.TakePhotoAsync");
            // The picker is shown through DispatcherHelper, and the stream and thumbnail work then
            // moves to Task.Run.
            await DispatcherHelper.BeginInvokeAsync(async () =>
            {
                MediaFile photo = null;

                try
                {
                    photo = await CrossMedia.Current.TakePhotoAsync(options).ConfigureAwait(KeepThread);

                    // A null photo means nothing was captured, for example when the user cancels,
                    // and only onComplete is called.
                    if (photo == null)
                    {
                        onComplete?.Invoke();
                        return;
                    }

                    await Task.Run(() =>
                    {
                        try
                        {
                            OutputDiagnostics("photo.GetStream");
                            var binaryHolders = GetBinaryHolders(photo);

                            // The photo is disposed as soon as both holders exist and is set to
                            // null, so the finally below disposes it only when an exception came
                            // first.
                            photo.Dispose();
                            photo = null;
                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            OutputDiagnostics("onSuccess?.Invoke");

                            onSuccess?.Invoke(binaryHolders.PictureHolder, binaryHolders.ThumbnailHolder);

                            onComplete?.Invoke();
                        }
                        catch (Exception exc)
                        {
                            // A failure here is logged and onComplete is still invoked.
                            Logger.Error(exc, "Error handling photo");
                            onComplete?.Invoke();
                        }
                        finally
                        {
                            photo?.Dispose();
                        }
                    }).ConfigureAwait(KeepThread);
                }
                catch (Exception exc)
                {
                    Logger.Error(exc, "Error taking photo");
                    onComplete?.Invoke();
                }
            }).ConfigureAwait(KeepThread);

        }

        /// <summary>
        /// Wraps the full picture stream and a square thumbnail made by CreateThumbnail into
        /// holders. Both holders are built while their streams are still open, because the using
        /// blocks dispose the streams on exit. Virtual so derived classes can replace it.
        /// </summary>
        protected virtual PictureBinaryHolders GetBinaryHolders(MediaFile photo)
        {
            var ret = new PictureBinaryHolders();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            using (var pictureStream = photo.GetStream())
            {
                OutputDiagnostics("CreateThumbnail", pictureStream.Length);

                ret.PictureHolder = new EntityBinaryHolder(null, pictureStream);

                // The thumbnail is made from the same open stream after the picture holder has
                // been created from it.
                using (var thumbnailStream = CreateThumbnail(pictureStream, true))
                {
                    OutputDiagnostics("saving EntityBinaryHolder x 2", thumbnailStream.Length);

                    ret.ThumbnailHolder = new EntityBinaryHolder(null, thumbnailStream);
                }
            }

            return ret;
        }

        /// <summary>
        /// Uses MediaPicker for both sources. Unlike the plugin paths, it always yields a single
        /// image and does its own resizing through CompressImage.
        /// </summary>
        private async Task GetPictureWithXamarinEssentials(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution, bool fromLibrary)
        {
            OutputDiagnostics(fromLibrary ? "MediaPicker.PickPhotoAsync" : "MediaPicker.CapturePhotoAsync");
            await DispatcherHelper.BeginInvokeAsync(async () =>
            {
                // When the user cancels, this path calls onComplete, like the plugin paths.
                var picture = fromLibrary ? await MediaPicker.PickPhotoAsync().ConfigureAwait(KeepThread) : await MediaPicker.CapturePhotoAsync().ConfigureAwait(KeepThread);

                if (picture == null)
                {
                    onComplete?.Invoke();
                    return;
                }

                await Task.Run(async () =>
                {
                    // Without a usable desiredResolution the picture is limited to 2048 on both
                    // sides; for "1920x1080" the limit is 1920.
                    var maxWidthHeight = GetMaxWidthHeight(desiredResolution, out _) ?? 2048;

                    // Runs only when TryFixRotation is set for the chosen source; the base
                    // implementation returns a completed task and changes nothing.
                    if ((fromLibrary ? Options.LibraryOptions : Options.CameraOptions).TryFixRotation)
                    {
                        OutputDiagnostics("FixOrientation");
                        await FixOrientation(picture, maxWidthHeight).ConfigureAwait(KeepThread);
                    }

                    OutputDiagnostics("picture.OpenReadAsync");
                    PictureBinaryHolders binaryHolders;
                    using (var pictureStream = await picture.OpenReadAsync().ConfigureAwait(KeepThread))
                    {
                        OutputDiagnostics("CompressImage", pictureStream.Length);
                        // Produces both the resized picture and a square thumbnail from one
                        // stream, with compression 0.6 and the same limit for width and height.
                        binaryHolders = CompressImage(pictureStream, maxWidthHeight, maxWidthHeight, Compression, true);
                    }

                    OutputDiagnostics("onSuccess?.Invoke");
                    onSuccess?.Invoke(binaryHolders.PictureHolder, binaryHolders.ThumbnailHolder);
                    onComplete?.Invoke();
                }).ConfigureAwait(KeepThread);
            }).ConfigureAwait(KeepThread);
        }

        /// <summary>
        /// Hook for derived classes, called only on the Xamarin.Essentials path.
        /// </summary>
        protected virtual Task FixOrientation(FileResult picture, int maxWidthHeight)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The returned stream's Length is read for telemetry, and GetBinaryHolders disposes the
        /// stream once the thumbnail holder is built.
        /// </summary>
        protected abstract Stream CreateThumbnail(Stream image, bool squareThumbnail);

        private async Task PickFromLibraryWithCrossPlugin(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution, bool multiple)
        {
            OutputDiagnostics("Plugin.Media.CrossMedia.Current.Initialize");
            var maxWidthHeight = GetMaxWidthHeight(desiredResolution, out var photoSize);

            await CrossMedia.Current.Initialize().ConfigureAwait(KeepThread);

            var options = new PickMediaOptions
            {
                CompressionQuality = Convert.ToInt32(100 * Compression),

                MaxWidthHeight = maxWidthHeight,
                PhotoSize = photoSize,

                ModalPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen
            };

            // Applies the same NoRecompress override as the camera path, driven by the library
            // options.
            if (!Options.LibraryOptions.AllowRecompress)
            {
                options.RotateImage = false;
                options.PhotoSize = PhotoSize.Full;
                options.CompressionQuality = 100;
            }

            // Filled inside the dispatched delegate and read only there.
            List<MediaFile> pictures = null;

            Func<Task> handlePictures = async () =>
            {
                if (multiple)
                {
                    OutputDiagnostics("Plugin.Media.CrossMedia.Current.PickPhotosAsync");
                    // At most five images can be chosen in one multi-pick.
                    pictures = await CrossMedia.Current.PickPhotosAsync(options, new MultiPickerOptions { MaximumImagesCount = 5 }).ConfigureAwait(KeepThread);
                }
                else
                {
                    OutputDiagnostics("Plugin.Media.CrossMedia.Current.PickPhotoAsync");
                    var picture = await CrossMedia.Current.PickPhotoAsync(options).ConfigureAwait(KeepThread);
                    // A cancelled single pick gives a list holding one null. The count check below
                    // passes it on, the loop skips the null, and only onComplete runs.
                    pictures = new List<MediaFile> { picture };
                }

                if (pictures == null || pictures.Count == 0)
                {
                    onComplete?.Invoke();
                    return;
                }

                try
                {
                    await Task.Run(() =>
                    {
                        // onSuccess runs once per picked image, in order, and each MediaFile is
                        // disposed after its callback; onComplete runs once after the loop.
                        foreach (var p in pictures)
                        {
                            if (p == null)
                                continue;

                            OutputDiagnostics("GetBinaryHolders");
                            var binaryHolders = GetBinaryHolders(p);

                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            OutputDiagnostics("onSuccess?.Invoke");

                            onSuccess?.Invoke(binaryHolders.PictureHolder, binaryHolders.ThumbnailHolder);

                            p.Dispose();
                        }

                        onComplete?.Invoke();
                    }).ConfigureAwait(KeepThread);
                }
                catch (Exception exc)
                {
                    Logger.Error(exc, "Error handling picked photos");
                    onComplete?.Invoke();
                }
            };

            await DispatcherHelper.BeginInvokeAsync(handlePictures).ConfigureAwait(KeepThread);
        }

        /// <summary>
        /// Returns both holders. maxWidth and maxHeight are the pixel limits, and compression is
        /// the 0 to 1 quality factor, which is 0.6 from the Xamarin.Essentials path.
        /// </summary>
        protected abstract PictureBinaryHolders CompressImage(Stream image, float maxWidth, float maxHeight, float compression, bool squareThumbnail);

        /// <summary>
        /// Reads a "&lt;width&gt;x&lt;height&gt;" string and returns the larger side as the limit.
        /// For "1920x1080", width is 1920, then Math.Max(1920, 1080) gives 1920 and photoSize
        /// becomes Custom. An empty string, or one without exactly one 'x' such as "1920", returns
        /// null with Full.
        /// </summary>
        private static int? GetMaxWidthHeight(string desiredResolution, out PhotoSize photoSize)
        {
            int? result = null;
            photoSize = PhotoSize.Full;

            if (!string.IsNullOrEmpty(desiredResolution))
            {
                var tokens = desiredResolution.Split('x');
                if (tokens.Length == 2)
                {
                    if (int.TryParse(tokens[0], out var width))
                        result = width;

                    // If the width fails to parse, width is 0 here, so "abcx800" still gives 800.
                    if (int.TryParse(tokens[1], out var height))
                        result = Math.Max(width, height);

                    // Only a positive limit switches the plugin to Custom sizing.
                    if (result > 0)
                        photoSize = PhotoSize.Custom;
                }
            }

            return result;
        }

        public class PictureBinaryHolders
        {
            public EntityBinaryHolder PictureHolder { get; set; }
            public EntityBinaryHolder ThumbnailHolder { get; set; }
        }

        /// <summary>
        /// Multiplied by 100 for the plugin's quality, giving 60.
        /// </summary>
        protected const float Compression = 0.6f;
        /// <summary>
        /// ThumbnailCompression and ThumbnailSize aren't read in this class; they are protected
        /// constants for derived classes.
        /// </summary>
        protected const float ThumbnailCompression = 0.92f;
        protected const int ThumbnailSize = 200;

        protected abstract bool SaveMetaData { get; }
        /// <summary>
        /// When true, continuations resume on the captured context and GetPicture starts its work
        /// on the calling thread instead of through Task.Run.
        /// </summary>
        protected abstract bool KeepThread { get; }

        /// <summary>
        /// Sends one telemetry entry under camera. With a size the text reads like "CompressImage,
        /// size: 1,234,567", with the grouping separator of the current culture.
        /// </summary>
        protected void OutputDiagnostics(string action, long? size = null)
        {
            var text = $"{action}{(size != null ? ", size: " + size.Value.ToString("0,0") : null)}";
            _telemetryService.Value.RecordTelemetry("camera", text);
        }
    }
}
