/*
 * Declares the option callback delegate and the three value requirements an option can have.
 */
using System.Security.Permissions;

namespace NDesk.Options
{
	public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);
}

namespace NDesk.Options
{
	public enum OptionValueType {
		None,
		Optional,
		Required,
	}
}
