/*
 * Module-only attribute, one per module, not inherited, holding the single integer version given
 * to its constructor.
 */
using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed class RefSafetyRulesAttribute : Attribute
	{
		public readonly int Version;

		public RefSafetyRulesAttribute(int version)
		{
			this.Version = version;
		}
	}
}
