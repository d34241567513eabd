namespace Ixretix.CustomNode
{
	/// <summary>
	/// The condition GetProcessHelpersByProperty uses to compare property values.
	/// </summary>
	public enum PropertyComparator
	{
		Equals,
		NotEquals,
		Contains,
		GreaterThan,
		GreaterThanOrEqualTo,
		LessThan,
		LessThanOrEqualTo
	}
}
