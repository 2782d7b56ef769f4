// Stand-in for the Java.*, Android.Runtime, Org.Json and Xamarin.* parts of Mono.Android that the app uses.
// Plain .NET objects: there is no Java VM behind them.
using System;
using System.Collections.Generic;
using System.Json;

namespace Java.Lang
{
    public class Object : IDisposable, Android.Runtime.IJavaObject
    {
        internal object Wrapped;

        public Object() { }
        protected Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }

        /// <summary>
        /// Always zero in this stub, whereas in Mono.Android a live object's Handle is the JNI
        /// reference to its Java peer.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public Class Class => new Class(GetType());

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }

        /// <summary>
        /// Wraps the string in a plain Object here, whereas Mono.Android converts it to a
        /// Java.Lang.String peer.
        /// </summary>
        public static implicit operator Object(string value) => value == null ? null : new Object { Wrapped = value };
        public static explicit operator string(Object value) => value?.ToString();

        public override string ToString() => Wrapped != null ? Wrapped.ToString() : base.ToString();
        public override bool Equals(object obj) => Wrapped != null && obj is Object o ? Equals(Wrapped, o.Wrapped) : base.Equals(obj);
        public override int GetHashCode() => Wrapped != null ? Wrapped.GetHashCode() : base.GetHashCode();
    }

    public sealed class Class : Object
    {
        public Class(Type type) { Type = type; }
        public Type Type { get; }
        public string Name => Type.FullName;
    }

    public sealed class Boolean : Object
    {
        public Boolean(bool value) { Wrapped = value; }
        public bool BooleanValue() => (bool)Wrapped;
    }

    public class Throwable : Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }
    public class RuntimeException : Throwable { public RuntimeException(string message) : base(message) { } }
    public class IllegalStateException : RuntimeException { public IllegalStateException(string message) : base(message) { } }
    public class IllegalArgumentException : RuntimeException { public IllegalArgumentException(string message) : base(message) { } }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        public Locale(string language, string country) { Language = language; Country = country; }
        public string Language { get; }
        public string Country { get; }
        public static Locale Default => AndroidStandIn.Host.Locale;
        public override string ToString() => string.IsNullOrEmpty(Country) ? Language : Language + "_" + Country;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; set; }
    }
}

namespace Java.Security { internal static class NamespaceMarker { } }

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public static class Extensions
    {
        // No Java peers here: the object already is what it is.
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
            => (TResult)(object)instance;
    }
}

namespace Org.Json
{
    public class JSONException : Exception { public JSONException(string message) : base(message) { } }

    public class JSONObject : Java.Lang.Object
    {
        readonly JsonObject json;

        public JSONObject() { json = new JsonObject(); }
        public JSONObject(string text)
        {
            try { json = (JsonObject)JsonValue.Parse(text); }
            catch (Exception e) { throw new JSONException(e.Message); }
        }

        public string GetString(string name)
        {
            // A JSON null throws here, and OptString gives "" for it, whereas Android's getString
            // and optString both return the text "null" for JSONObject.NULL.
            if (!json.ContainsKey(name) || json[name] == null) throw new JSONException("No value for " + name);
            JsonValue v = json[name];
            return v.JsonType == JsonType.String ? (string)v : v.ToString();
        }

        public string OptString(string name) => json.ContainsKey(name) && json[name] != null ? GetString(name) : "";
        public bool Has(string name) => json.ContainsKey(name);
        public override string ToString() => json.ToString();
    }
}

namespace Xamarin.Contacts
{
    // The phone's address book (the same contacts ContentResolver queries), one Contact per person.
    public class AddressBook : IEnumerable<Contact>
    {
        /// <summary>
        /// The context is ignored: contacts come from AndroidStandIn.PhoneContacts, not from the
        /// context's ContentResolver.
        /// </summary>
        public AddressBook(global::Android.Content.Context context) { }

        public IEnumerator<Contact> GetEnumerator()
        {
            var cursor = AndroidStandIn.PhoneContacts.Query(global::Android.Net.Uri.Parse("content://com.android.contacts/data/phones"),
                new[] { "contact_id", "display_name", "data1" }, null, null, "contact_id");
            var byId = new List<Contact>();
            while (cursor.MoveToNext())
            {
                string id = cursor.GetString(0);
                Contact c = byId.Find(x => x.Id == id);
                if (c == null) byId.Add(c = new Contact(id, cursor.GetString(1)));
                c.phones.Add(new Phone(cursor.GetString(2)));
            }
            return byId.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Contact
    {
        internal readonly List<Phone> phones = new List<Phone>();
        internal Contact(string id, string displayName)
        {
            Id = id; DisplayName = displayName;
            // Splits the display name at its last space, so "Ann Marie Lee" gives "Ann Marie" and
            // "Lee", and a name with no space gives an empty LastName.
            int sp = (displayName ?? "").LastIndexOf(' ');
            FirstName = sp < 0 ? displayName : displayName.Substring(0, sp);
            LastName = sp < 0 ? "" : displayName.Substring(sp + 1);
        }
        public string Id { get; }
        public string DisplayName { get; }
        public string FirstName { get; }
        public string LastName { get; }
        public IEnumerable<Phone> Phones => phones;
    }

    public class Phone
    {
        internal Phone(string number) { Number = number; }
        public string Number { get; }
    }
}

namespace Xamarin.Mobile { internal static class NamespaceMarker { } }
namespace Xamarin.Android.Net { internal static class NamespaceMarker { } }
