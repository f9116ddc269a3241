/*
 * Exposes two fixed Guid constants through get-only static properties over readonly fields, so
 * callers always compare against the same values.
 */
using System;
namespace Ixvoria.Renbetra.Model.Repository
{
	public static class RelationshipPredicates
	{
		static readonly Guid resourceReference = new Guid("D6DD9773-4E6D-498D-ADB4-B7B28A82FB7C");
		static readonly Guid basedOnReference = new Guid("550BB603-D985-4B04-8B46-8BBEB746BBA9");

		public static Guid ResourceReference { get => resourceReference; }
		public static Guid BasedOnReference { get => basedOnReference; }
	}
}
