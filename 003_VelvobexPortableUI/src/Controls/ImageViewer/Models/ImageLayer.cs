/*
 * Models drawing layers for the image viewer. Each ImageLayer holds an index, name, visibility
 * flag and an observable list of points. ImageLayerCollection groups the layers together with two
 * icon scale values. The parameterless constructor and every Clear leave exactly one default layer
 * at index 0, while the copying constructors keep only the given layers. GetLayer looks layers up
 * by their Index value rather than their list position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Velvobex.Portable.UI.Controls.ImageViewer.Models
{
    public class ImageLayer
    {
        private ObservableCollection<ImagePoint> _points = null;

        public ImageLayer()
        {
            // Points starts empty; the setter can later replace the whole collection.
            _points = new ObservableCollection<ImagePoint>();

            this.Visible = true;
        }

        public int Index { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public ObservableCollection<ImagePoint> Points
        {
            get
            {
                return _points;
            }
            set
            {
                this._points = value;
            }
        }
    }

    public class ImageLayerCollection : ObservableCollection<ImageLayer>
    {
        public ImageLayerCollection()
            : base()
        {
            this.Add(new ImageLayer
            {
                Index = 0// Default Layer
            });
        }
        public ImageLayerCollection(IEnumerable<ImageLayer> collection)
            : base(collection)
        {
        }
        public ImageLayerCollection(List<ImageLayer> collection)
            : base(collection)
        {
        }
        public float IconScale { get; set; }
        public float AlternateIconScale { get; set; }

        /// <summary>
        /// Clear() routes here, so observers see a reset followed by an add of a fresh layer with
        /// Index 0.
        /// </summary>
        protected override void ClearItems()
        {
            base.ClearItems();

            this.Add(new ImageLayer
            {
                Index = 0// Default Layer
            });

        }

        /// <summary>
        /// Example: with layers at Index 0 and 3, GetLayer(3) returns the existing layer and
        /// GetLayer(5) appends a new one; with duplicate Index values the first match wins.
        /// </summary>
        public ImageLayer GetLayer(int index)
        {
            ImageLayer layer = this.FirstOrDefault(x => x.Index == index);
            if (layer == null)
            {
                layer = new ImageLayer { Index = index };
                this.Add(layer);
            }
            return layer;
        }
    }
}
