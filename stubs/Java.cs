// Stands in for the Java classes the game reaches through Xamarin.Android: Java.Lang.Object (the
// base of Java-side listeners) and Java.Util.UUID.
using System;

namespace Java.Lang
{
    public class Object { }
}

namespace Java.Util
{
    public class UUID
    {
        readonly Guid guid;
        UUID(Guid guid) { this.guid = guid; }
        public static UUID RandomUUID() { return new UUID(Guid.NewGuid()); }
        public override string ToString() { return guid.ToString(); }
    }
}
