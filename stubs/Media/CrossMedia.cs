// Stands in for Xam.Plugin.Media (CrossMedia, options, MediaFile): photos come from image files the host names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.Media.Abstractions
{
    public enum CameraDevice { Rear, Front }
    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }
    public enum MediaPickerModalPresentationStyle { FullScreen, OverFullScreen }

    public class PickMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;
        public int? MaxWidthHeight { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public MediaPickerModalPresentationStyle ModalPresentationStyle { get; set; }
        public bool RotateImage { get; set; } = true;
    }

    public class StoreCameraMediaOptions : PickMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }
        public bool SaveToAlbum { get; set; }
        public bool? AllowCropping { get; set; }
        public bool SaveMetaData { get; set; } = true;
    }

    public class MultiPickerOptions
    {
        public int MaximumImagesCount { get; set; }
    }

    public class MediaFile : IDisposable
    {
        private readonly string _path;

        public MediaFile(string path)
        {
            _path = path;
        }

        public Stream GetStream() => File.OpenRead(_path);

        /// <summary>
        /// Dispose does nothing here, so GetStream still opens the file afterwards. The plugin's
        /// MediaFile throws ObjectDisposedException from GetStream once it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
        Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null, MultiPickerOptions pickerOptions = null);
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    /// <summary>The camera and the library are image files: ImagePaths answers with the paths chosen, none when cancelled.</summary>
    public class CrossMedia : IMedia
    {
        public static IMedia Current { get; set; } = new CrossMedia();

        public Func<Task<string[]>> ImagePaths { get; set; } = () => Task.FromResult(new string[0]);

        public Task<bool> Initialize() => Task.FromResult(true);

        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => (await PickPhotosAsync(options)).FirstOrDefault();

        public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => (await PickPhotosAsync(options)).FirstOrDefault();

        public async Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null, MultiPickerOptions pickerOptions = null)
        {
            var paths = await ImagePaths();
            // No option is applied, so each file comes back as it is. The plugin resizes,
            // compresses and rotates photos as PickMediaOptions asks.
            return paths.Take(pickerOptions?.MaximumImagesCount ?? 1).Select(p => new MediaFile(p)).ToList();
        }
    }
}
