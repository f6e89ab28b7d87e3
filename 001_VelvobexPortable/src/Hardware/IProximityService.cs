/*
 * Declares a resettable proximity service with Start and Stop, message publishing, barcode
 * capture, and tag reading and writing. Most results come back through callbacks rather than
 * return values.
 */
using System;
using Velvobex.Portable.Models;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.NdefLibrary;

namespace Velvobex.Portable.Hardware
{
    public interface IProximityService : IResettable
    {
        void Start();

        void Stop();

        void PublishMessage(string message, Action success);

        /// <summary>
        /// The mode and scannerMode strings are optional and default to null. Results arrive as a
        /// ProximityData array in onSuccess, while onComplete is a separate callback.
        /// </summary>
        void CaptureBarcode(Action<ProximityData[]> onSuccess, Action onComplete, string mode = null, string scannerMode = null);

        void ShowReadTag(Action<ProximityData[]> callback);

        void ShowWriteTag(NdefMessage message, Action<bool> callback);

        void HideReadWriteTag();

        void WriteTag(NdefMessage message);
    }
}
