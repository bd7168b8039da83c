/*
 * Models a property list as a small class tree. A non-generic base reports its kind through
 * ElementType, a generic layer holds the typed Value, there is one concrete class per scalar or
 * container kind, and a root wrapper holds the top element. Callers get a typed element with
 * GetInstanceOf, which throws on a kind mismatch, or inside a dictionary with TryGetValue, which
 * returns false instead.
 */
using System;
using System.Collections.Generic;

namespace MacAgent.Plist
{
	public abstract class PlistElement
	{
		public abstract PlistElementType ElementType { get; }

		public T GetInstanceOf<T>() where T : PlistElement
		{
			// The as-cast yields null on a mismatch, so the message names the real kind and the
			// asked type, e.g. "Plist element is String, not IntegerPlistElement".
			var element = this as T;
			if (element == null)
				throw new InvalidCastException(string.Format("Plist element is {0}, not {1}", ElementType, typeof(T).Name));
			return element;
		}
	}

	public abstract class PlistElement<TValue> : PlistElement
	{
		public TValue Value { get; set; }
	}

	public class StringPlistElement : PlistElement<string>
	{
		public override PlistElementType ElementType { get { return PlistElementType.String; } }
	}

	public class IntegerPlistElement : PlistElement<long>
	{
		public override PlistElementType ElementType { get { return PlistElementType.Integer; } }
	}

	public class RealPlistElement : PlistElement<double>
	{
		public override PlistElementType ElementType { get { return PlistElementType.Real; } }
	}

	public class BoolPlistElement : PlistElement<bool>
	{
		public override PlistElementType ElementType { get { return PlistElementType.Bool; } }
	}

	public class DataPlistElement : PlistElement<byte[]>
	{
		public override PlistElementType ElementType { get { return PlistElementType.Data; } }
	}

	public class ArrayPlistElement : PlistElement<List<PlistElement>>
	{
		public override PlistElementType ElementType { get { return PlistElementType.Array; } }
	}

	public class DictPlistElement : PlistElement<Dictionary<string, PlistElement>>
	{
		public override PlistElementType ElementType { get { return PlistElementType.Dict; } }

		/// <summary>
		/// Gets the value under the key when it is there and of the asked element type.
		/// </summary>
		public bool TryGetValue<T>(string key, out T value) where T : PlistElement
		{
			PlistElement element;
			// A missing key and a present element of another kind both end as a null value and
			// false; Value must already be set, or this throws NullReferenceException.
			value = Value.TryGetValue(key, out element) ? element as T : null;
			return value != null;
		}
	}

	public class PlistPlistElement : PlistElement
	{
		public override PlistElementType ElementType { get { return PlistElementType.Plist; } }

		/// <summary>
		/// Null when the plist root has no child element.
		/// </summary>
		public PlistElement Content { get; set; }
	}
}
