/*
 * Models a track as plain data: a numbered track owns segments, and each segment owns ordered
 * points with time, elevation, position and speed. Both lists start empty and are get-only, so
 * they can be filled but not replaced.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Gps
{
    public class GpxTrack
    {
        public int Number { get; set; }
        public List<GpxTrackSegment> Segments { get; } = new List<GpxTrackSegment>();
    }

    public class GpxTrackSegment
    {
        public List<GpxTrackPoint> TrackPoints { get; } = new List<GpxTrackPoint>();
    }

    public class GpxTrackPoint
    {
        public DateTime Time { get; set; }
        public double Elevation { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Speed { get; set; }
    }
}
