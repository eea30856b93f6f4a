/*
 * Declares marker attributes for command methods and their CanExecute predicates, plus one that
 * records which property names a property or method depends on.
 */
using System;

namespace MVVM
{
	[AttributeUsage(AttributeTargets.Method)]
	public class CommandAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks Can&lt;Name&gt; as the CanExecute of the command &lt;Name&gt;.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class CommandPredicateAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
	public class DependsOnPropertyAttribute : Attribute
	{
		/// <summary>
		/// Holds the names as passed; with no arguments, params gives an empty array.
		/// </summary>
		public string[] PropertyNames { get; }

		public DependsOnPropertyAttribute(params string[] propertyNames)
		{
			PropertyNames = propertyNames;
		}
	}
}
