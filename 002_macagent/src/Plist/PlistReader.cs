/*
 * Parses XML property list text into the element tree. ReadPlist loads the document, checks that
 * the root is plist and hands its first child element to ReadElement. ReadElement recurses through
 * dict and array children and maps each tag to one element class, throwing FormatException on tags
 * it does not know.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace MacAgent.Plist
{
	/// <summary>
	/// Reads Apple XML property lists.
	/// </summary>
	public static class PlistReader
	{
		public static PlistPlistElement ReadPlist(string xml)
		{
			// Ignoring the DTD lets the DOCTYPE header that plists carry load without error, since
			// the default setting rejects a DTD; the null resolver keeps anything external from
			// being fetched.
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
			using (var reader = XmlReader.Create(new StringReader(xml), settings))
			{
				var root = XDocument.Load(reader).Root;
				if (root == null || root.Name.LocalName != "plist")
					throw new FormatException("The document is not a plist");
				var content = root.Elements().FirstOrDefault();
				return new PlistPlistElement { Content = content == null ? null : ReadElement(content) };
			}
		}

		private static PlistElement ReadElement(XElement element)
		{
			switch (element.Name.LocalName)
			{
				case "dict":
					var dict = new Dictionary<string, PlistElement>();
					// Keys and values alternate: each key element sets the key for the values
					// after it, and key is not reset. So two values in a row share a key and the
					// second wins, and a value before any key is stored under string.Empty.
					string key = null;
					foreach (var child in element.Elements())
					{
						if (child.Name.LocalName == "key")
							key = child.Value;
						else
							dict[key ?? string.Empty] = ReadElement(child);
					}
					return new DictPlistElement { Value = dict };
				case "array":
					return new ArrayPlistElement { Value = element.Elements().Select(ReadElement).ToList() };
				case "string":
				// Dates are kept as their raw text and not parsed.
				case "date":
					return new StringPlistElement { Value = element.Value };
				case "integer":
					// Trimming and invariant culture keep surrounding whitespace and the machine
					// locale from changing the result; malformed text throws FormatException, and
					// too large a number throws OverflowException.
					return new IntegerPlistElement { Value = long.Parse(element.Value.Trim(), CultureInfo.InvariantCulture) };
				case "real":
					return new RealPlistElement { Value = double.Parse(element.Value.Trim(), CultureInfo.InvariantCulture) };
				case "true":
					return new BoolPlistElement { Value = true };
				case "false":
					return new BoolPlistElement { Value = false };
				case "data":
					// Base64 in plists is often wrapped across lines, so all whitespace is
					// stripped before decoding.
					return new DataPlistElement { Value = Convert.FromBase64String(string.Concat(element.Value.Where(c => !char.IsWhiteSpace(c)))) };
				default:
					throw new FormatException("Unknown plist element " + element.Name.LocalName);
			}
		}
	}
}
