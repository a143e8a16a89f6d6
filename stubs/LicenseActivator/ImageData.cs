// Stand-in for the maker's web-service argument types (Tabula.WebServices.Arguments) that the licence library's
// calibration calls carry. It lives here, not in PWGClient_Core, because LicenseActivatorLib.Calibration takes and returns it.
using System.Collections.Generic;

namespace Tabula.WebServices.Arguments
{
    public class ImageData
    {
        public class Point
        {
            public double x, y;
        }

        public class Color
        {
            public double r, g, b, a;
        }

        public class ImageMarker
        {
            public Point position;
            public Color color;
            public double radius;
            public double rating;

            // the wire form of a marker: x, y, r, g, b, a, radius
            public List<object> ToObjectList()
            {
                return new List<object>() { position.x, position.y, color.r, color.g, color.b, color.a, radius };
            }
        }

        public class ScreenMarker
        {
            public int x, y;
        }

        public class ScreenFull
        {
            public double width, height;
        }

        public class ScreenCrop
        {
            public double x, y, width, height;
        }

        public List<ImageMarker> ImageMarkers = new List<ImageMarker>();
        public object image_markers;    // really List<List<object>>
        public List<ScreenMarker> screen_markers;
        public ScreenFull screen_full;
        public ScreenCrop screen_crop;
        public List<List<object>> Shapes = new List<List<object>>();
    }
}
