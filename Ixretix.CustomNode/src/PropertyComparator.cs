/*
 * Comparisons for property lookups; the members from Equal on alias earlier ones and share their
 * values.
 */
namespace Ixretix.CustomNode
{
	public enum PropertyComparator
	{
		Equals,
		NotEquals,
		Contains,
		GreaterThan,
		GreaterThanOrEqualTo,
		LessThan,
		LessThanOrEqualTo,
		Regex,
		Equal = Equals,
		NotEqual = NotEquals,
		Greater = GreaterThan,
		GreaterOrEqual = GreaterThanOrEqualTo,
		Less = LessThan,
		LessOrEqual = LessThanOrEqualTo
	}
}
