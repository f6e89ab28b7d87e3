/*
 * Declares library picks (single or multiple) and camera capture; each takes a desired resolution,
 * an onSuccess callback receiving two binary holders, and an onComplete callback.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.UI
{
    public interface ICameraService
    {
        void PickFromLibraryMultiple(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution);

        void PickFromLibrary(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution);
        
        void TakePicture(Action<EntityBinaryHolder, EntityBinaryHolder> onSuccess, Action onComplete, string desiredResolution);
    }
}
