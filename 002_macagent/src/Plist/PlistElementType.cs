/*
 * Lists the kinds of element a property-list value can have.
 */
using System;

namespace MacAgent.Plist
{
	public enum PlistElementType
	{
		String,
		Integer,
		Real,
		Dict,
		Array,
		Plist,
		Bool,
		Data
	}
}
