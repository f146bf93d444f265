// Stand-in for Apple's Foundation framework (Xamarin.Mac shapes): plain managed value classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string aName) { Name = aName; }
        public string Name { get; }
    }

    public class NSObject : IDisposable
    {
        readonly Dictionary<string, NSObject> values = new Dictionary<string, NSObject>();

        public NSObject() { }
        /// <summary>
        /// The handle is ignored; Xamarin.Mac wraps the native object it points to.
        /// </summary>
        public NSObject(IntPtr aHandle) { }

        public static NSObject FromObject(object aValue)
        {
            switch (aValue)
            {
                case null: return null;
                case NSObject o: return o;
                case string s: return new NSString(s);
                case bool b: return new NSNumber(b);
                default: return new NSNumber(Convert.ToDouble(aValue, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Any key is stored in a private map that nothing reads back, unlike key-value coding,
        /// which sets the property named by the key and raises for an undefined key.
        /// </summary>
        public void SetValueForKey(NSObject aValue, NSString aKey) { values[aKey] = aValue; }

        /// <summary>
        /// Releases nothing, whereas Xamarin.Mac's Dispose releases the native object.
        /// </summary>
        public void Dispose() { }

        internal static NSObject FromJson(JsonElement aElement)
        {
            switch (aElement.ValueKind)
            {
                case JsonValueKind.String: return new NSString(aElement.GetString());
                case JsonValueKind.Number: return new NSNumber(aElement.GetDouble());
                case JsonValueKind.True: return new NSNumber(true);
                case JsonValueKind.False: return new NSNumber(false);
                case JsonValueKind.Object:
                    return new NSDictionary(aElement.EnumerateObject().ToDictionary(p => (NSObject)new NSString(p.Name), p => FromJson(p.Value)));
                case JsonValueKind.Array: return new NSArray(aElement.EnumerateArray().Select(FromJson));
                default: return null;
            }
        }
    }

    public class NSString : NSObject
    {
        readonly string value;

        public NSString() : this(string.Empty) { }
        public NSString(string aValue) { value = aValue ?? string.Empty; }

        public static implicit operator string(NSString aValue) => aValue?.value;
        public static explicit operator NSString(string aValue) => aValue == null ? null : new NSString(aValue);
        public static bool operator ==(NSString aLeft, NSString aRight) => aLeft?.value == aRight?.value;
        public static bool operator !=(NSString aLeft, NSString aRight) => !(aLeft == aRight);
        public override bool Equals(object aOther) => aOther is NSString s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value;
    }

    public class NSNumber : NSObject
    {
        readonly double value;

        public NSNumber(bool aValue) { value = aValue ? 1 : 0; }
        public NSNumber(int aValue) { value = aValue; }
        public NSNumber(double aValue) { value = aValue; }

        public int Int32Value => (int)value;
        public bool BoolValue => value != 0;
        public double DoubleValue => value;
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

        public NSDictionary() { }
        public NSDictionary(IDictionary<NSObject, NSObject> aItems)
        {
            foreach (var item in aItems)
            {
                items[item.Key] = item.Value;
            }
        }

        public NSObject this[NSObject aKey] => aKey != null && items.TryGetValue(aKey, out NSObject v) ? v : null;
        public NSObject this[NSString aKey] => this[(NSObject)aKey];
        public NSObject this[string aKey] => this[new NSString(aKey)];
        public bool ContainsKey(NSObject aKey) => aKey != null && items.ContainsKey(aKey);
        public int Count => items.Count;
        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NSArray : NSObject, IEnumerable<NSObject>
    {
        readonly List<NSObject> items;

        public NSArray(IEnumerable<NSObject> aItems) { items = aItems.ToList(); }

        public int Count => items.Count;
        public NSObject this[int aIndex] => items[aIndex];
        public IEnumerator<NSObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NSUrl : NSObject
    {
        readonly Uri uri;

        public NSUrl(string aUrl) { uri = new Uri(aUrl, UriKind.RelativeOrAbsolute); }
        /// <summary>
        /// The directory flag is ignored, so a directory URL gets no trailing slash as it would in
        /// Foundation.
        /// </summary>
        public NSUrl(string aPath, bool aIsDir) { uri = new Uri(System.IO.Path.GetFullPath(aPath)); }

        public string Path => uri.IsAbsoluteUri ? Uri.UnescapeDataString(uri.AbsolutePath) : uri.OriginalString;
        // As on macOS, null when the URL has no host or no query.
        public string Host => uri.IsAbsoluteUri && uri.Host != string.Empty ? uri.Host : null;
        public string Query => uri.IsAbsoluteUri && uri.Query != string.Empty ? uri.Query.TrimStart('?') : null;
        public string AbsoluteString => uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString;
        public override string ToString() => AbsoluteString;
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl aUrl) { Url = aUrl; }
        public NSUrl Url { get; }
    }

    public class NSError : NSObject
    {
        public NSError() : this(string.Empty) { }
        internal NSError(string aDescription) { LocalizedDescription = aDescription; }

        /// <summary>
        /// Always 0 here, while real errors carry their domain's code.
        /// </summary>
        public nint Code { get; }
        public string LocalizedDescription { get; }
    }

    public class NSErrorException : Exception
    {
        public NSErrorException(NSError aError) : base(aError.LocalizedDescription) { Error = aError; }
        public NSError Error { get; }
    }

    public class NSCoder : NSObject { }

    public class NSNotification : NSObject
    {
        public NSNotification(NSObject aObject, string aName = null) { Object = aObject; Name = aName; }
        public NSObject Object { get; }
        public string Name { get; }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();
        public string ResourcePath => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        public string BundleIdentifier => Info().GetValueOrDefault("CFBundleIdentifier");

        // The app's Info.plist as key/string pairs.
        internal static Dictionary<string, string> Info()
        {
            var dict = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist")).Root.Element("dict");
            return dict.Elements("key").ToDictionary(k => k.Value, k => k.ElementsAfterSelf().First().Value);
        }
    }

    [Flags]
    public enum NSNotificationFlags : ulong { DeliverImmediately = 1, PostToAllSessions = 2 }

    public class NSNotificationCenter : NSObject { }

    public class NSDistributedNotificationCenter : NSNotificationCenter
    {
        /// <summary>
        /// A new instance on every read, unlike Foundation, which returns one shared center.
        /// </summary>
        public static NSNotificationCenter DefaultCenter => new NSDistributedNotificationCenter();

        public void PostNotificationName(string aName, string aObject, NSDictionary aUserInfo, NSNotificationFlags aFlags)
        {
            // Only prints the name and object; the user info and flags are ignored and no other
            // process is notified.
            Console.WriteLine("Distributed notification: " + aName + " " + aObject);
        }
    }
}
