/*
 * Declares an empty attribute under the exact namespace and name that the C# compiler uses to mark
 * extension methods.
 */
namespace System.Runtime.CompilerServices
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// It can only be applied to methods, and it carries no data.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Unicode)]
	internal class ExtensionAttribute : Attribute
	{
	}
}
