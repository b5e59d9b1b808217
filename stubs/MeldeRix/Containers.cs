// Stand-in for the vendor kernel's (MeldeRix.Util) generic containers: Optional, Serializable, SerializableDictionary and ImplicitNullable, with real behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MeldeRix.Util
{
    /// <summary>Read-only view of an optional value; covariant so Optional&lt;Derived&gt; is an IOptional&lt;Base&gt;.</summary>
    public interface IOptional<out T>
    {
        bool HasValue { get; }
        T Value { get; }
        void Match(Action<T> some);
        void Match(Action<T> some, Action none);
        TResult Match<TResult>(Func<T, TResult> some, Func<TResult> none);
        T GetValueOrDefault();
    }

    /// <summary>A value that may be absent; a null value counts as absent.</summary>
    [Serializable]
    public struct Optional<T> : IOptional<T>, IEquatable<Optional<T>>
    {
        private readonly bool hasValue;
        private readonly T value;

        public Optional(T value)
        {
            hasValue = value != null;
            this.value = hasValue ? value : default(T);
        }

        public bool HasValue => hasValue;

        public T Value
        {
            get
            {
                if (!hasValue)
                    throw new InvalidOperationException("The optional has no value.");
                return value;
            }
        }

        public static Optional<T> None() => default(Optional<T>);
        public static Optional<T> Some(T value) => new Optional<T>(value);

        public T GetValueOrDefault() => value;
        public T GetValueOrDefault(T defaultValue) => hasValue ? value : defaultValue;

        public void Match(Action<T> some)
        {
            if (hasValue)
                some(value);
        }

        public void Match(Action<T> some, Action none)
        {
            if (hasValue)
                some(value);
            else
                none();
        }

        public TResult Match<TResult>(Func<T, TResult> some, Func<TResult> none) => hasValue ? some(value) : none();

        /// <summary>True when there is a value and it satisfies the predicate.</summary>
        public bool Has(Func<T, bool> predicate) => hasValue && predicate(value);

        public Optional<TResult> Select<TResult>(Func<T, TResult> selector) => hasValue ? new Optional<TResult>(selector(value)) : default(Optional<TResult>);

        /// <summary>Maps to another optional and flattens the result.</summary>
        public Optional<TResult> Select<TResult>(Func<T, Optional<TResult>> selector) => hasValue ? selector(value) : default(Optional<TResult>);

        public Optional<TResult> SelectMany<TResult>(Func<T, Optional<TResult>> selector) => Select(selector);

        public Optional<T> Where(Func<T, bool> predicate) => hasValue && predicate(value) ? this : default(Optional<T>);

        /// <summary>Combines two optionals; the result has a value only when both have one.</summary>
        public Optional<TResult> Zip<TOther, TResult>(Optional<TOther> other, Func<T, TOther, TResult> selector)
        {
            return hasValue && other.HasValue ? new Optional<TResult>(selector(value, other.Value)) : default(Optional<TResult>);
        }

        public static implicit operator Optional<T>(T value) => new Optional<T>(value);

        public static bool operator ==(Optional<T> a, Optional<T> b) => a.Equals(b);
        public static bool operator !=(Optional<T> a, Optional<T> b) => !a.Equals(b);

        public bool Equals(Optional<T> other) => hasValue == other.hasValue && (!hasValue || EqualityComparer<T>.Default.Equals(value, other.value));
        public override bool Equals(object obj) => obj is Optional<T> other && Equals(other);
        public override int GetHashCode() => hasValue ? EqualityComparer<T>.Default.GetHashCode(value) : 0;
        public override string ToString() => hasValue ? value.ToString() : string.Empty;
    }

    /// <summary>Factory methods for <see cref="Optional{T}"/>.</summary>
    public static class Optional
    {
        public static Optional<T> Some<T>(T value) => new Optional<T>(value);
        public static Optional<T> None<T>() => default(Optional<T>);

        /// <summary>Some for a non-null reference, None for null.</summary>
        public static Optional<T> IsNotNull<T>(T value) where T : class => new Optional<T>(value);

        public static Optional<T> FromNullable<T>(T? value) where T : struct => value.HasValue ? new Optional<T>(value.Value) : default(Optional<T>);
    }

    /// <summary>A serializable holder of a value, converting to and from the value.</summary>
    [Serializable]
    public class Serializable<T>
    {
        public Serializable()
        {
        }

        public Serializable(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public static implicit operator T(Serializable<T> holder) => holder == null ? default(T) : holder.Value;
        public static implicit operator Serializable<T>(T value) => new Serializable<T>(value);

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    /// <summary>A dictionary that XmlSerializer (item/key/value elements) and BinaryFormatter can handle.</summary>
    [Serializable]
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private static XmlSerializer keySerializer;
        private static XmlSerializer valueSerializer;

        public SerializableDictionary()
        {
        }

        public SerializableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer)
        {
        }

        protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        private static XmlSerializer KeySerializer => keySerializer ?? (keySerializer = new XmlSerializer(typeof(TKey), new XmlRootAttribute("key")));
        private static XmlSerializer ValueSerializer => valueSerializer ?? (valueSerializer = new XmlSerializer(typeof(TValue), new XmlRootAttribute("value")));

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
                return;
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                reader.MoveToContent();
                var key = (TKey)KeySerializer.Deserialize(reader);
                reader.MoveToContent();
                var value = (TValue)ValueSerializer.Deserialize(reader);
                reader.MoveToContent();
                reader.ReadEndElement();
                reader.MoveToContent();
                this[key] = value;
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var noNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                KeySerializer.Serialize(writer, pair.Key, noNamespaces);
                ValueSerializer.Serialize(writer, pair.Value, noNamespaces);
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// A settings value that may be unset. It converts implicitly from and to its value; converting
    /// an unset value throws, and == treats unset as different from every value.
    /// In XML an unset value is written as xsi:nil.
    /// </summary>
    [Serializable]
    public struct ImplicitNullable<T> : IEquatable<ImplicitNullable<T>>, IXmlSerializable where T : struct
    {
        private static XmlSerializer valueSerializer;

        private bool hasValue;
        private T value;

        public ImplicitNullable(T value)
        {
            hasValue = true;
            this.value = value;
        }

        public bool HasValue => hasValue;

        public T Value
        {
            get
            {
                if (!hasValue)
                    throw new InvalidOperationException("The setting has no value.");
                return value;
            }
        }

        public T GetValueOrDefault() => value;
        public T GetValueOrDefault(T defaultValue) => hasValue ? value : defaultValue;

        public T? ToNullable() => hasValue ? value : (T?)null;
        public static ImplicitNullable<T> FromNullable(T? value) => value.HasValue ? new ImplicitNullable<T>(value.Value) : default(ImplicitNullable<T>);

        public static implicit operator ImplicitNullable<T>(T value) => new ImplicitNullable<T>(value);
        public static implicit operator T(ImplicitNullable<T> nullable) => nullable.Value;

        public static bool operator ==(ImplicitNullable<T> a, ImplicitNullable<T> b) => a.Equals(b);
        public static bool operator !=(ImplicitNullable<T> a, ImplicitNullable<T> b) => !a.Equals(b);

        public bool Equals(ImplicitNullable<T> other) => hasValue == other.hasValue && (!hasValue || EqualityComparer<T>.Default.Equals(value, other.value));
        public override bool Equals(object obj) => obj is ImplicitNullable<T> other && Equals(other);
        public override int GetHashCode() => hasValue ? value.GetHashCode() : 0;
        public override string ToString() => hasValue ? value.ToString() : string.Empty;

        private static bool IsText => typeof(T).IsPrimitive || typeof(T).IsEnum || typeof(T) == typeof(decimal);

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            hasValue = false;
            value = default(T);
            if (reader.GetAttribute("nil", XmlSchema.InstanceNamespace) == "true")
            {
                reader.Skip();
                return;
            }
            if (typeof(IXmlSerializable).IsAssignableFrom(typeof(T)))
            {
                object boxed = default(T);
                ((IXmlSerializable)boxed).ReadXml(reader);
                value = (T)boxed;
                hasValue = true;
            }
            else if (IsText)
            {
                string text = reader.ReadElementContentAsString().Trim();
                if (text.Length == 0)
                    return;
                value = (T)FromText(text);
                hasValue = true;
            }
            else
            {
                if (reader.IsEmptyElement)
                {
                    reader.Skip();
                    return;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                value = (T)ValueSerializer.Deserialize(reader);
                hasValue = true;
                reader.MoveToContent();
                reader.ReadEndElement();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            if (!hasValue)
                writer.WriteAttributeString("xsi", "nil", XmlSchema.InstanceNamespace, "true");
            else if (value is IXmlSerializable serializable)
                serializable.WriteXml(writer);
            else if (IsText)
                writer.WriteString(ToText(value));
            else
                ValueSerializer.Serialize(writer, value, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
        }

        private static XmlSerializer ValueSerializer => valueSerializer ?? (valueSerializer = new XmlSerializer(typeof(T), new XmlRootAttribute("Value")));

        private static string ToText(object v)
        {
            switch (v)
            {
                case bool b: return XmlConvert.ToString(b);
                case float f: return XmlConvert.ToString(f);
                case double d: return XmlConvert.ToString(d);
                case Enum e: return e.ToString();
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        private static object FromText(string text)
        {
            Type type = typeof(T);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(bool))
                return XmlConvert.ToBoolean(text.ToLowerInvariant());
            if (type == typeof(float))
                return XmlConvert.ToSingle(text);
            if (type == typeof(double))
                return XmlConvert.ToDouble(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
