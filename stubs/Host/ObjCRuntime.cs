// Stand-in for Apple's ObjCRuntime and CoreGraphics namespaces (Xamarin.Mac shapes).
namespace ObjCRuntime
{
    public class Class
    {
        /// <summary>
        /// Stores the name only; Xamarin.Mac resolves the native class.
        /// </summary>
        public Class(string aName) { Name = aName; }
        public string Name { get; }
    }

    public class Selector { }
}

namespace CoreGraphics
{
    public struct CGRect
    {
        public CGRect(double aX, double aY, double aWidth, double aHeight) { X = aX; Y = aY; Width = aWidth; Height = aHeight; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
